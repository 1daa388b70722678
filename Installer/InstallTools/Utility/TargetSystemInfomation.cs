/*
 * Answers questions about the local machine for setup checks: bitness, DNS name, whether a SQL
 * Server name points here, and the Windows edition, version and service pack. Each call reads its
 * source afresh; registry reads go through ReadCurrentVersionValue, which opens the CurrentVersion
 * key every time and gives null for a missing key or value.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace InstallTools.Utility
{
    /// <summary>
    /// Facts about the machine setup runs on, read from Environment, DNS and the registry's
    /// SOFTWARE\Microsoft\Windows NT\CurrentVersion key.
    /// </summary>
    public static class TargetSystemInfomation
    {
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public static bool GetIs64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// The host name that DNS gives for this machine; the plain machine name when DNS has none.
        /// </summary>
        public static string GetMachineFullyQualifiedDomainName()
        {
            try
            {
                // Any lookup failure, such as a name DNS cannot resolve, falls back to the NetBIOS
                // machine name.
                return Dns.GetHostEntry(Environment.MachineName).HostName;
            }
            catch (Exception)
            {
                return Environment.MachineName;
            }
        }

        public static bool IsSelectedSqlLocal(string serverName)
        {
            if (serverName == null)
                return false;
            // The whole string is compared, so "MYPC\SQLEXPRESS", a fully qualified name or an IP
            // address of this machine is not local; the machine part must be split off first.
            foreach (string localName in new[] { Environment.MachineName, "localhost", ".", "(local)" })
            {
                if (string.Equals(serverName, localName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static string GetOperatingSystemEdition()
        {
            // A missing or non-string EditionID gives an empty string.
            return ReadCurrentVersionValue("EditionID") as string ?? string.Empty;
        }

        public static OSType GetOperatingSystemType()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return OSType.NotValid;

            // Windows 8.1 and later report 6.2 through Environment unless the program says it
            // supports them, so the registry's numbers are used.
            object major = ReadCurrentVersionValue("CurrentMajorVersionNumber");
            object minor = ReadCurrentVersionValue("CurrentMinorVersionNumber");
            // The DWORD values are joined as text, e.g. 10 and 0 give "10.0"; older systems lack
            // them, so CurrentVersion, e.g. "6.1", is read instead.
            string version = major != null && minor != null
                ? major + "." + minor
                : ReadCurrentVersionValue("CurrentVersion") as string;
            // A server edition is told apart only by "Server" in ProductName, since client and
            // server versions share version numbers.
            bool isServer = (ReadCurrentVersionValue("ProductName") as string ?? string.Empty)
                .IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0;

            switch (version)
            {
                case "5.1": return OSType.WindowsXP;
                case "5.2": return isServer ? OSType.WindowsServer2003 : OSType.WindowsXP;
                case "6.0": return isServer ? OSType.WindowsServer2008 : OSType.WindowsVista;
                case "6.1": return isServer ? OSType.WindowsServer2008R2 : OSType.Windows7;
                case "6.2": return isServer ? OSType.WindowsServer2012 : OSType.Windows8;
                case "6.3": return isServer ? OSType.WindowsServer2012R2 : OSType.Windows8_1;
                case "10.0": return isServer ? OSType.WindowsServer2016 : OSType.Windows10;
                // Any version not listed, such as a future major number, gives NotValid.
                default: return OSType.NotValid;
            }
        }

        /// <summary>
        /// The number in "Service Pack 2"; 0 without a service pack.
        /// </summary>
        public static uint GetOsServicePack()
        {
            Match number = Regex.Match(Environment.OSVersion.ServicePack ?? string.Empty, @"\d+");
            // Only the first run of digits counts: "Service Pack 2" gives 2, and an empty string
            // gives 0.
            return number.Success ? uint.Parse(number.Value) : 0;
        }

        private static object ReadCurrentVersionValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey))
            {
                return key == null ? null : key.GetValue(name);
            }
        }
    }
}
