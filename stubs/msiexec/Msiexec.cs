// Stand-in for Windows Installer's Msiexec.exe (a host program this machine lacks). For
// "/X {GUID} ..." it does what uninstalling a product does to its registration: it removes
// HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{GUID} and exits 0, or
// exits 1605 when no such product is registered. Other options are not interpreted.
using System;
using Microsoft.Win32;

namespace Msiexec
{
    public static class Program
    {
        private const int UnknownProduct = 1605;
        private const int InvalidCommandLine = 1639;

        public static int Main(string[] args)
        {
            int uninstall = Array.FindIndex(args, arg => string.Equals(arg, "/X", StringComparison.OrdinalIgnoreCase));
            if (uninstall < 0 || uninstall + 1 >= args.Length)
                return InvalidCommandLine;

            string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + args[uninstall + 1];
            using (RegistryKey product = Registry.LocalMachine.OpenSubKey(uninstallKey))
            {
                if (product == null)
                    return UnknownProduct;
            }
            Registry.LocalMachine.DeleteSubKeyTree(uninstallKey);
            return 0;
        }
    }
}
