/*
 * Configures a Reporting Services instance through WMI. It resolves the instance's ID and major
 * version from the registry, picks the v9 (2005) or RS_<id>\v10 (2008) admin namespace, finds the
 * MSReportServer_ConfigurationSetting object whose InstanceName matches and calls its methods
 * through InvokeMethod, which throws on a non-zero HRESULT. Both configure methods first set up
 * the database through ConfigureDatabase (create it when needed, grant the login, connect) and
 * only then change the services, so a failure stops later steps while earlier ones stay applied.
 * VerifyConfiguration and IsReportServerFunctioning2008 check the result and turn every error into
 * false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using Installer.InstallerUtil;
using InstallTools.Utility;
using Microsoft.Win32;

namespace Installer.InstallTools
{
    /// <summary>
    /// Reads a Reporting Services instance from the registry and configures it through the
    /// MSReportServer_ConfigurationSetting class of its WMI provider.
    /// </summary>
    public class ReportingServConfig
    {
        public enum ReportServerVersion
        {
            v2005,
            v2008
        }

        private const string InstanceNamesKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\RS";
        private const string ConfigurationClass = "MSReportServer_ConfigurationSetting";
        private const int SqlServerCredentials = 1;

        /// <summary>
        /// Maps a key's Name, such as HKEY_LOCAL_MACHINE, to the hive that RegistryKey.OpenBaseKey
        /// needs; a hive outside these four makes readRegistryValueX64 throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, RegistryHive> Hives = new Dictionary<string, RegistryHive>
        {
            { Registry.LocalMachine.Name, RegistryHive.LocalMachine },
            { Registry.CurrentUser.Name, RegistryHive.CurrentUser },
            { Registry.ClassesRoot.Name, RegistryHive.ClassesRoot },
            { Registry.Users.Name, RegistryHive.Users }
        };

        /// <summary>
        /// Only VerifyConfiguration reads this; the other methods take the machine name as an
        /// argument.
        /// </summary>
        private string serverName = Environment.MachineName;
        private string instance = string.Empty;

        public void ChangeServerName(string newServerName)
        {
            serverName = newServerName;
        }

        public void SetInstance(string instanceName)
        {
            instance = instanceName;
        }

        /// <summary>
        /// The string value, or null when the key or the value is missing.
        /// </summary>
        public void readRegistryValue(RegistryKey hive, string path, string name, out string value)
        {
            using (RegistryKey key = hive.OpenSubKey(path))
            {
                // A value of another type, such as a DWORD, also gives null through the as cast.
                // OpenSubKey uses the process's own registry view, so a 32-bit process sees the
                // redirected 32-bit keys.
                value = key == null ? null : key.GetValue(name) as string;
            }
        }

        /// <summary>
        /// As readRegistryValue, in the 64-bit view of the registry.
        /// </summary>
        public void readRegistryValueX64(RegistryKey hive, string path, string name, out string value)
        {
            // Opening the base key with Registry64 bypasses that redirection, even in a 32-bit
            // process.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(Hives[hive.Name], RegistryView.Registry64))
            {
                readRegistryValue(baseKey, path, name, out value);
            }
        }

        /// <summary>
        /// "v2005" or "v2008" from the Setup version of the instance; empty for any other version.
        /// </summary>
        public string GetRSVersion(string instanceName)
        {
            string instanceId;
            // Instance Names\RS maps the instance name to its instance ID, which names the Setup
            // key read next; an empty name looks up MSSQLSERVER.
            readRegistryValue(Registry.LocalMachine, InstanceNamesKey, InstanceId(instanceName), out instanceId);
            if (instanceId == null)
                return string.Empty;
            string version;
            readRegistryValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server\" + instanceId + @"\Setup", "Version", out version);
            Version parsed;
            if (version == null || !Version.TryParse(version, out parsed))
                return string.Empty;
            // E.g. "10.50.1600.1" parses to Major 10 and gives "v2008", and "9.00.1399.06" gives
            // "v2005"; any other major number gives empty.
            switch (parsed.Major)
            {
                case 9: return ReportServerVersion.v2005.ToString();
                case 10: return ReportServerVersion.v2008.ToString();
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Reporting Services 2005: creates the database when needed, grants the login and connects
        /// the report server to the database with it.
        /// </summary>
        public void SimpleRSConfigure(string dbName, string machineName, string sqlServerInstanceName, string instanceName,
            string connectionString, string login, string password, bool force)
        {
            // The v9 namespace path holds no instance name, so the instance is picked only by
            // GetConfigurationSetting's filter.
            ManagementObject setting = GetConfigurationSetting(AdminScope(machineName, instanceName, true), instanceName);
            ConfigureDatabase(setting, dbName, sqlServerInstanceName, connectionString, login, password, force,
                "DatabaseName", dbName, "Lcid", CultureInfo.CurrentCulture.LCID);
            // This runs after the database connection is set, so the services are enabled only
            // once ConfigureDatabase has succeeded.
            InvokeMethod(setting, "SetServiceState", "EnableWindowsService", true, "EnableWebService", true);
        }

        /// <summary>
        /// Reporting Services 2008: as SimpleRSConfigure, then sets the web service's virtual
        /// directory and URL, enables the service under the built-in serviceAccount and backs the
        /// encryption key up into backupFolder.
        /// </summary>
        public void ConfigureReportServer2008(string serviceAccount, string login, string password, string dbName, string sqlServerInstanceName,
            string machineName, string instanceName, string connectionString, bool force, string encryptionPassword, string backupFolder)
        {
            ManagementObject setting = GetConfigurationSetting(AdminScope(machineName, instanceName, false), instanceName);
            int lcid = CultureInfo.CurrentCulture.LCID;
            ConfigureDatabase(setting, dbName, sqlServerInstanceName, connectionString, login, password, force,
                "DatabaseName", dbName, "Lcid", lcid, "IsSharePointMode", false);
            // The virtual directory, e.g. ReportServer for the default instance or
            // ReportServer_SQL2008 for an instance named SQL2008, is the same path
            // IsReportServerFunctioning2008 later requests.
            InvokeMethod(setting, "SetVirtualDirectory", "Application", "ReportServerWebService", "VirtualDirectory", VirtualDirectory(instanceName), "Lcid", lcid);
            InvokeMethod(setting, "ReserveURL", "Application", "ReportServerWebService", "UrlString", "http://+:80", "Lcid", lcid);
            InvokeMethod(setting, "SetServiceState", "EnableWindowsService", true, "EnableWebService", true, "EnableReportManager", true);
            // With UseBuiltInAccount true the service runs as the built-in account named in
            // serviceAccount, so no password is passed.
            InvokeMethod(setting, "SetWindowsServiceIdentity", "UseBuiltInAccount", true, "Account", serviceAccount, "Password", string.Empty);

            // The key backup comes last, after every earlier step has succeeded; its KeyFile
            // output holds the key bytes encrypted with encryptionPassword.
            ManagementBaseObject backup = InvokeMethod(setting, "BackupEncryptionKey", "Password", encryptionPassword);
            Directory.CreateDirectory(backupFolder);
            // CreateDirectory does nothing when the folder exists, and WriteAllBytes replaces an
            // earlier file of the same name; an empty instanceName gives _EncryptionKey.snk.
            File.WriteAllBytes(Path.Combine(backupFolder, instanceName + "_EncryptionKey.snk"), (byte[])backup["KeyFile"]);
        }

        /// <summary>
        /// True when WMI reports the instance initialized and connected to its database.
        /// </summary>
        public bool VerifyConfiguration(string instanceName)
        {
            try
            {
                // Any result other than v2005, empty included, selects the 2008 namespace.
                bool is2005 = GetRSVersion(instanceName) == ReportServerVersion.v2005.ToString();
                ManagementObject setting = GetConfigurationSetting(AdminScope(serverName, instanceName, is2005), instanceName);
                // A missing or non-boolean IsInitialized makes the cast throw, and the catch below
                // turns that into false like any other failure.
                return (bool)setting["IsInitialized"] && !string.IsNullOrEmpty(setting["DatabaseName"] as string);
            }
            catch (Exception e)
            {
                GlobalLog.LogError(e, "VerifyConfiguration could not read the configuration of {0}", instanceName);
                return false;
            }
        }

        /// <summary>
        /// True when the instance's report server URL on that machine answers within the timeout
        /// (milliseconds).
        /// </summary>
        public bool IsReportServerFunctioning2008(string machineName, string instanceName, int timeout)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + machineName + "/" + VirtualDirectory(instanceName));
                request.Timeout = timeout;
                request.UseDefaultCredentials = true;
                // GetResponse throws WebException for error statuses and on timeout, so those also
                // end in the catch and give false.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception e)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Warning, "Report server is not functioning: " + e.Message);
                return false;
            }
        }

        private void ConfigureDatabase(ManagementObject setting, string dbName, string sqlServerInstanceName, string connectionString,
            string login, string password, bool force, params object[] creationArguments)
        {
            ConfigureSQL sql = new ConfigureSQL();
            sql.SetConnectionString(connectionString);
            // The creation script runs only when forced or when DB_ID finds no database of that
            // name; both checks use the caller's connection string, not the login being
            // configured.
            if (force || !sql.databaseExists(dbName))
            {
                ManagementBaseObject creation = InvokeMethod(setting, "GenerateDatabaseCreationScript", creationArguments);
                // The generated scripts run in master, and executeScript splits them at GO lines.
                sql.executeScript((string)creation["Script"], "master");
            }
            // Only the machine part decides IsRemote: "SQLBOX\INST" gives "SQLBOX", and ".",
            // "(local)", "localhost" or this machine's name count as local.
            string sqlMachine = sqlServerInstanceName.Split('\\')[0];
            ManagementBaseObject rights = InvokeMethod(setting, "GenerateDatabaseRightsScript", "UserName", login, "DatabaseName", dbName,
                "IsRemote", !TargetSystemInfomation.IsSelectedSqlLocal(sqlMachine), "IsWindowsUser", false);
            // The rights script runs every time, even when no database was created, so the login
            // is granted on each configuration.
            sql.executeScript((string)rights["Script"], "master");
            // CredentialsType 1, together with IsWindowsUser false above, makes the report server
            // connect with the SQL Server login and password given.
            InvokeMethod(setting, "SetDatabaseConnection", "Server", sqlServerInstanceName, "DatabaseName", dbName,
                "CredentialsType", SqlServerCredentials, "UserName", login, "Password", password);
        }

        private static ManagementObject GetConfigurationSetting(string scope, string instanceName)
        {
            using (ManagementClass settings = new ManagementClass(new ManagementScope(scope), new ManagementPath(ConfigurationClass), null))
            {
                // InstanceName is compared case-insensitively with InstanceId, so an empty name
                // matches MSSQLSERVER.
                ManagementObject setting = settings.GetInstances().Cast<ManagementObject>()
                    .FirstOrDefault(o => string.Equals(o["InstanceName"] as string, InstanceId(instanceName), StringComparison.OrdinalIgnoreCase));
                if (setting == null)
                    throw new InvalidOperationException(string.Format("No {0} for the instance {1} in {2}", ConfigurationClass, instanceName, scope));
                return setting;
            }
        }

        /// <summary>
        /// Calls a method with its parameters given as name, value, name, value...; a non-zero
        /// HRESULT throws.
        /// </summary>
        private static ManagementBaseObject InvokeMethod(ManagementObject setting, string methodName, params object[] namesAndValues)
        {
            ManagementBaseObject parameters = setting.GetMethodParameters(methodName);
            // namesAndValues must hold an even number of items, alternating name and value; an odd
            // count makes index + 1 run past the end and throw.
            for (int index = 0; index < namesAndValues.Length; index += 2)
            {
                parameters[(string)namesAndValues[index]] = namesAndValues[index + 1];
            }
            ManagementBaseObject result = setting.InvokeMethod(methodName, parameters, null);
            // A result without an HRESULT converts to 0 and counts as success.
            int hresult = Convert.ToInt32(result["HRESULT"]);
            if (hresult != 0)
                throw new InvalidOperationException(string.Format("{0} returned HRESULT {1}: {2}", methodName, hresult, result["Error"]));
            return result;
        }

        /// <summary>
        /// The WMI namespace of the report server's configuration on that machine.
        /// </summary>
        private static string AdminScope(string machineName, string instanceName, bool is2005)
        {
            // E.g. machine RSHOST with an empty instance gives
            // \\RSHOST\root\Microsoft\SqlServer\ReportServer\RS_MSSQLSERVER\v10\Admin for 2008,
            // and the same machine gives ...\ReportServer\v9\Admin for 2005, whatever the
            // instance.
            return is2005
                ? @"\\" + machineName + @"\root\Microsoft\SqlServer\ReportServer\v9\Admin"
                : string.Format(@"\\{0}\root\Microsoft\SqlServer\ReportServer\RS_{1}\v10\Admin", machineName, InstanceId(instanceName));
        }

        private static string InstanceId(string instanceName)
        {
            // Null or empty means the default instance, whose name is MSSQLSERVER.
            return string.IsNullOrEmpty(instanceName) ? "MSSQLSERVER" : instanceName;
        }

        private static string VirtualDirectory(string instanceName)
        {
            // The comparison is case-sensitive and the suffix uses instanceName as given, so
            // "mssqlserver" gives ReportServer_mssqlserver.
            return InstanceId(instanceName) == "MSSQLSERVER" ? "ReportServer" : "ReportServer_" + instanceName;
        }
    }
}
