/*
 * Checks report-server requests against registry entries and a server folder under Scratch. It
 * covers installing the chart DLL and its two config entries once, failing when a config file
 * can't be saved, skipping a remote server, and reading an instance's version from its setup key.
 * It also covers probing the server URL and the failures of database upgrade and backup when no
 * SQL server answers.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Installer.InstallTools;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    public class ReportingServicesTests : TestEnvironment
    {
        /// <summary>
        /// Values here map instance names to instance ids, and each id has its own Setup key
        /// holding SQLPath and Version.
        /// </summary>
        private const string InstanceNames = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\RS";

        /// <summary>
        /// Writes the name-to-id value and the id's Setup key in the given registry view, so the
        /// 64-bit case lands under Registry64.
        /// </summary>
        private void RegisterInstance(RegistryView view, string instance, string id, string sqlPath, string version)
        {
            using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                using (RegistryKey names = hive.CreateSubKey(InstanceNames))
                    names.SetValue(instance, id);
                using (RegistryKey setup = hive.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + id + @"\Setup"))
                {
                    setup.SetValue("SQLPath", sqlPath);
                    setup.SetValue("Version", version);
                }
            }
        }

        private static XElement DundasRequest()
        {
            return new XElement("ConfigureDundasRS", new XAttribute("Name", "Chart"), new XAttribute("Library", "Installer"),
                new XAttribute("Class", "Installer.InstallRequests.ConfigureDundasRSRequest"));
        }

        /// <summary>A local report server instance under Scratch and the client request that names it.</summary>
        private XElement ChartClient(bool x64, out string sqlPath)
        {
            string instance = x64 ? "CHART64" : "CHART32";
            // sqlPath ends with a slash and is the folder holding ReportServer, with its Bin
            // folder and both config files.
            sqlPath = Path.Combine(Scratch, "MSRS") + "/";
            RegisterInstance(x64 ? RegistryView.Registry64 : RegistryView.Default, instance, "MSRS10." + instance, sqlPath, "10.50.1600.1");
            Directory.CreateDirectory(Path.Combine(sqlPath, "ReportServer", "Bin"));
            // The server config starts with an empty Extensions element, and the policy has one
            // membership condition and no CodeGroup, so any CodeGroup found later was added by the
            // request.
            File.WriteAllText(Path.Combine(sqlPath, "ReportServer", "rsreportserver.config"), "<Configuration><Extensions></Extensions></Configuration>");
            File.WriteAllText(Path.Combine(sqlPath, "ReportServer", "rssrvpolicy.config"), "<PolicyLevel><IMembershipCondition class=\"ZoneMembershipCondition\" version=\"1\" Zone=\"MyComputer\" /></PolicyLevel>");
            Directory.CreateDirectory(Path.Combine(Scratch, "media", "SetupSupport"));
            // The DLL is placed under globalSRCDIR in SetupSupport. Its content, chart, lets the
            // copied file be told apart.
            File.WriteAllText(Path.Combine(Scratch, "media", "SetupSupport", "DundasRSChart.dll"), "chart");
            // globalReportServer names this machine and the instance, and globalRSMachineName is
            // localhost, so the request sees a local server.
            return Broker.Client(new XAttribute("globalReportServer", Environment.MachineName + "\\" + instance),
                new XAttribute("globalRSMachineName", "localhost"), new XAttribute("globalIsx64", x64 ? "true" : "false"),
                new XAttribute("globalSRCDIR", Path.Combine(Scratch, "media")));
        }

        /// <summary>
        /// Runs once per registry view: true registers the instance under Registry64 and sets
        /// globalIsx64.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ChartDllIsInstalledOnceIntoTheLocalReportServer(bool x64)
        {
            string sqlPath;
            XElement client = ChartClient(x64, out sqlPath);

            Assert.Equal(RequestResultState.Successful, Broker.Run(client, DundasRequest()).RequestResult.Result);
            Assert.Equal("chart", File.ReadAllText(Path.Combine(sqlPath, "ReportServer", "Bin", "DundasRSChart.dll")));
            string reportServerConfig = File.ReadAllText(Path.Combine(sqlPath, "ReportServer", "rsreportserver.config"));
            // The server config must gain the chart's ReportItem entry.
            Assert.Contains("<ReportItem Name=\"DundasChartControl\"", reportServerConfig);
            XElement policy = XElement.Parse(File.ReadAllText(Path.Combine(sqlPath, "ReportServer", "rssrvpolicy.config")));
            // Exactly one CodeGroup is expected in the policy, named after the chart control and
            // carrying a public key blob.
            XElement codeGroup = Assert.Single(policy.Elements("CodeGroup"));
            Assert.Equal("DundasChartControl", codeGroup.Attribute("Name").Value);
            Assert.StartsWith("0024000004800000", codeGroup.Element("IMembershipCondition").Attribute("PublicKeyBlob").Value);

            // A second run must succeed with a reason saying there is no need to install again,
            // leaving rsreportserver.config unchanged.
            RequestResult again = Broker.Run(client, DundasRequest()).RequestResult;
            Assert.Equal(RequestResultState.Successful, again.Result);
            Assert.Contains("no need to install again", again.Reason);
            Assert.Equal(reportServerConfig, File.ReadAllText(Path.Combine(sqlPath, "ReportServer", "rsreportserver.config")));
        }

        [Theory]
        [InlineData("rsreportserver.config")]
        [InlineData("rssrvpolicy.config")]
        public void ConfigFileThatCannotBeSavedFailsTheChartInstall(string lockedFile)
        {
            string sqlPath;
            XElement client = ChartClient(false, out sqlPath);
            // A read-only share on either config file keeps it from being saved, and each case on
            // its own must fail the request.
            using (new FileStream(Path.Combine(sqlPath, "ReportServer", lockedFile), FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.Equal(RequestResultState.Fail, Broker.Run(client, DundasRequest()).RequestResult.Result);
        }

        [Fact]
        public void RemoteReportServerIsNotConfiguredHere()
        {
            // REMOTE-RS names another machine, so the configure request is expected to succeed
            // with the reason Not applicable.
            Request request = Broker.Run(Broker.Client(new XAttribute("globalRSMachineName", "REMOTE-RS")),
                new XElement("ConfigureReportingServices", new XAttribute("Name", "RS"), new XAttribute("Library", "Installer"),
                    new XAttribute("Class", "Installer.InstallRequests.ConfigureReportingServicesRequest")));

            Assert.Equal(RequestResultState.Successful, request.RequestResult.Result);
            Assert.Equal("Not applicable", request.RequestResult.Reason);
        }

        [Fact]
        public void VersionComesFromTheInstanceSetupKey()
        {
            // Three instances with different Version values are registered under the default view.
            RegisterInstance(RegistryView.Default, "MSSQLSERVER", "MSRS10_50.MSSQLSERVER", "/", "10.50.1600.1");
            RegisterInstance(RegistryView.Default, "RS2005", "MSRS9.RS2005", "/", "9.00.1399.06");
            RegisterInstance(RegistryView.Default, "RS2016", "MSRS13.RS2016", "/", "13.0.1601.5");
            var config = new ReportingServConfig();

            // Expected mapping: version 10.50 gives v2008 and 9.00 gives v2005, while 13.0 and an
            // unregistered name give an empty string.
            Assert.Equal("v2008", config.GetRSVersion(""));
            Assert.Equal("v2005", config.GetRSVersion("RS2005"));
            Assert.Equal(string.Empty, config.GetRSVersion("RS2016"));
            Assert.Equal(string.Empty, config.GetRSVersion("NOSUCH"));
        }

        [Fact]
        public void ReportServerFunctionsWhenItsUrlAnswers()
        {
            var config = new ReportingServConfig();
            using (var server = new LocalHttpServer())
            {
                // Against the same running server, the MSSQLSERVER instance is expected to count
                // as functioning and NAMED not.
                Assert.True(config.IsReportServerFunctioning2008(server.HostAndPort, "MSSQLSERVER", 5000));
                Assert.False(config.IsReportServerFunctioning2008(server.HostAndPort, "NAMED", 5000));
            }
            // With no listener on the port, the probe must return false rather than throw.
            Assert.False(config.IsReportServerFunctioning2008(LocalHttpServer.ClosedHostAndPort(), "MSSQLSERVER", 5000));
        }

        private static XElement UpgradeRequest(params XElement[] settings)
        {
            return new XElement("ConfigureDBUpgradeRequest", new XAttribute("Name", "Upgrade"), new XAttribute("Library", "Installer"),
                new XAttribute("Class", "Installer.InstallRequests.ConfigureDBUpgradeRequest"), settings);
        }

        [Fact]
        public void DatabaseUpgradeFailsWithoutSettingsOrServer()
        {
            // With no settings elements and no connection string, the request must fail with
            // NullReferenceException in its reason.
            RequestResult missing = Broker.Run(Broker.Client(), UpgradeRequest()).RequestResult;
            Assert.Equal(RequestResultState.Fail, missing.Result);
            Assert.Contains("NullReferenceException", missing.Reason);

            // SqlClient data sources take host,port, so the colon becomes a comma. Nothing listens
            // there.
            string closed = LocalHttpServer.ClosedHostAndPort().Replace(':', ',');
            RequestResult unreachable = Broker.Run(
                Broker.Client(new XAttribute("globalConnectionString", "Data Source=" + closed + ";User ID=sa;Password=pw;Connect Timeout=5;")),
                UpgradeRequest(new XElement("progressQuerySource", "SELECT COUNT(*) FROM Source"), new XElement("progressQueryDest", "SELECT COUNT(*) FROM Dest"),
                    new XElement("sqlScriptPath", "@globalSRCDIR/@"), new XElement("sqlScriptFile", "upgrade.sql"), new XElement("dbName", "Plant"),
                    new XElement("resolvedInVersion", "6.1"), new XElement("sqlTimeout", "30"), new XElement("updateInterval", "100"))).RequestResult;
            Assert.Equal(RequestResultState.Fail, unreachable.Result);
            Assert.Contains("SqlException", unreachable.Reason);
            // The SqlException must appear both in the reason and in the log file.
            Assert.Contains("SqlException", File.ReadAllText(Installer.InstallerUtil.GlobalLog.GetLogFileName()));
        }

        [Fact]
        public void DatabaseBackupFailsWhenTheServerCannotBeReached()
        {
            // Uses the same unreachable host,port form as the upgrade test.
            string closed = LocalHttpServer.ClosedHostAndPort().Replace(':', ',');
            RequestResult result = Broker.Run(
                Broker.Client(new XAttribute("globalConnectionString", "Data Source=" + closed + ";User ID=sa;Password=pw;Connect Timeout=5;")),
                new XElement("BackupRestoreDatabaseRequest", new XAttribute("Name", "Backup"), new XAttribute("Library", "Installer"),
                    new XAttribute("Class", "Installer.InstallRequests.BackupRestoreDatabaseRequest"), new XElement("action", "backup"),
                    new XElement("sqlTimeout", "30"), new XElement("dbName", "Plant"),
                    new XElement("destinationPath", Path.Combine(Scratch, "backups", "Plant.bak")))).RequestResult;

            Assert.Equal(RequestResultState.Fail, result.Result);
            // The reason names the dbName value, and the backups folder from destinationPath is
            // expected to exist even though the backup failed.
            Assert.Equal("Unable to back up the database Plant.", result.Reason);
            Assert.True(Directory.Exists(Path.Combine(Scratch, "backups")));
        }
    }
}
