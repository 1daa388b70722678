/*
 * Declares internal enums that name Windows Installer integer constants (assembly kind,
 * advertisement option, database state, condition result, database open mode, column info, custom
 * action flags, cost tree) and a two-part FILETIME struct; none of them carry logic.
 */
namespace Installer.Msi {
	/// <summary>
	/// Defines all the constants used in the Message-Fucntion.
	/// </summary>
	/// 
	
    internal enum MsiAssemblyInfo : uint
    {
        NetAssembly = 0x00000000,
        Win32Assembly = 0x00000001,

    }

    internal enum MsiAdvertisementOptions : uint
    {
        None = 0x00000000,//Reserved for future use
        Instance = 0x00000001
    }


    internal enum MsiDbState
    {
        Error = -1,
        Read,
        Write
    }

    internal enum MsiCondition
    {
        False,
        True,
        None,
        Error
    };

    internal enum MsiDbPersistMode
    {
        ReadOnly,
        Transact,
        Direct,
        Create,
        CreateDirect,
        // MsiOpenDatabaseA and MsiOpenDatabaseW both take 32 for a patch file.
        PatchFile = 32
    }

    internal enum MsiColInfoType
    {
        Names,
        Types
    }

    /// <summary>
    /// Values are bit flags combined by OR; Rollback and FirstSequence share 0x100 and Commit and
    /// OncePerProcess share 0x200, so a combined value alone cannot tell those names apart.
    /// </summary>
    internal enum MsiCustomActionType
    {
        BinaryData = 0x0,
        Dll = 0x1,
        Exe = 0x2,
        TextData = 0x3,
        JScript = 0x5,
        VBScript = 0x6,
        Install = 0x7,
        SourceFile = 0x10,
        Directory = 0x20,
        Property = 0x30,
        Continue = 0x40,
        Async = 0x80,
        FirstSequence = 0x100,
        OncePerProcess = 0x200,
        ClientRepeat = 0x300,
        InScript = 0x400,
        Rollback = 0x100,
        Commit = 0x200,
        NoImpersonate = 0x800,
        TSAware = 0x4000,
        Type64BitScript = 0x1000,
        HideTarget = 0x2000
    }

    internal enum MsiCostTree
    {
        SelfOnly,
        Children,
        Parents,
        Reserved
    }

    /// <summary>
    /// Holds one 64-bit value as its low and high 32-bit halves.
    /// </summary>
    internal struct FILETIME {
        public uint LowDateTime;
        public uint HighDateTime;
    }
}
