using System;
using System.Runtime.InteropServices;

namespace Installer.Msi
{
    /// <summary>
    /// The Windows Installer calls that MsiLauncher makes. CharSet.Auto marshals strings as UTF-16
    /// (the W entry points) on Windows and as the platform's own strings under Mono.
    /// </summary>
    internal static class MsiInterop
    {
        private const string MsiDll = "msi.dll";

        [DllImport(MsiDll, CharSet = CharSet.Auto)]
        internal static extern MsiInstallUILevel MsiSetInternalUI(MsiInstallUILevel dwUILevel, ref IntPtr phWnd);

        [DllImport(MsiDll, CharSet = CharSet.Auto)]
        internal static extern MsiInstallUIHandler MsiSetExternalUI(MsiInstallUIHandler puiHandler, MsiInstallLogMode dwMessageFilter, IntPtr pvContext);

        [DllImport(MsiDll, CharSet = CharSet.Auto)]
        internal static extern MsiError MsiInstallProduct(string szPackagePath, string szCommandLine);
    }

    /// <summary>
    /// INSTALLUI_HANDLER: Windows Installer's external UI callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Auto)]
    internal delegate int MsiInstallUIHandler(IntPtr context, uint messageType, string message);

    /// <summary>
    /// INSTALLUILEVEL (msi.h).
    /// </summary>
    [Flags]
    internal enum MsiInstallUILevel : uint
    {
        None = 2,
        Basic = 3,
        SourceResOnly = 0x100
    }

    /// <summary>
    /// INSTALLLOGMODE (msi.h): one flag for each message type, 1 shifted by the type's top byte.
    /// </summary>
    [Flags]
    internal enum MsiInstallLogMode : uint
    {
        None = 0,
        ExternalUI = 0x7FFF
    }

    /// <summary>
    /// INSTALLMESSAGE (msi.h): the message type in the top byte of the callback's messageType.
    /// </summary>
    internal enum MsiInstallMessage : uint
    {
        Fatalexit = 0x00000000,
        Error = 0x01000000,
        Warning = 0x02000000,
        User = 0x03000000,
        Info = 0x04000000,
        FilesInUse = 0x05000000,
        ResolveSource = 0x06000000,
        OutOfDiskSpace = 0x07000000,
        ActionStart = 0x08000000,
        ActionData = 0x09000000,
        Progress = 0x0A000000,
        CommonData = 0x0B000000,
        Initialize = 0x0C000000,
        Terminate = 0x0D000000,
        ShowDialog = 0x0E000000
    }

    /// <summary>
    /// The Windows Installer results (winerror.h) that the callers test.
    /// </summary>
    public enum MsiError : uint
    {
        NoError = 0,
        Success = 0,
        InstallUserExit = 1602,
        SucessRebootRequired = 3010
    }
}
