using System;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Installer.InstallTools;
using System.Threading;
using System.IO;

namespace Installer.InstallRequests
{
    /// <summary>
    /// This request implements RS 2005 and 2008 configuration for the different versions of products.
    /// </summary>
    public class ConfigureReportingServicesRequest: Request
    {
        private const string localHost = "localhost";
        private const string local = "(local)";
        /// <summary>
        /// Passed to the 2008 configuration as its encryption password, and also used as the login
        /// password when the login is "IONEEM".
        /// </summary>
        private const string encryptionPassword = "<encryption-password>";
        
        /// <summary>
        /// Constructor allows passing XML elements for external reference.
        /// </summary>
        /// <param name="xmlRequest">The XML request represented by key value pairs.</param>
        /// <param name="clientRequest">The client request.</param>
        /// <param name="sequenceId">The sequence index.</param>
        public ConfigureReportingServicesRequest(XElement xmlRequest, XElement clientRequest, int sequenceId) : base(xmlRequest, clientRequest, sequenceId) { }
        
        public override void DoJob()
        {
            // Need to do this for multi-thread use
            Thread.CurrentThread.CurrentCulture = this.Culture;
            Thread.CurrentThread.CurrentUICulture = this.UiCulture;

            this.InitReturnElement();
            
            if (this.IsCanceled)
            {
                this.SetReturnElementCancelled("Configuration cancelled by user");
                return;
            }

            TotalNumberOfProgressSteps = 100;
            FireProgressTotalChangeEvent();
            // A value of 1 advances the current step by one rather than setting it to 1.
            UpdateProgress(1);

            //// Attach to globals
            string machineName = GetGlobalProperty("globalRSMachineName", Environment.MachineName);
            string instanceName = GetGlobalProperty("globalRSInstanceName", "");
            string reportServerVersion = GetGlobalProperty("globalReportServerVersion", "");
            	
            // The report server is configured only when it is on this machine, given as its name,
            // "localhost" or "(local)", compared without regard to case.
            if(machineName.ToUpper() == Environment.MachineName.ToUpper() || machineName.ToUpper() == ConfigureReportingServicesRequest.localHost.ToUpper() || machineName.ToUpper() == ConfigureReportingServicesRequest.local.ToUpper())
            {
                ReportingServConfig rs_cfg = new ReportingServConfig();
                rs_cfg.ChangeServerName(machineName);
                rs_cfg.SetInstance(instanceName);

                UpdateProgress(5);
                // The version reported by the server replaces the one from the global property.
                reportServerVersion = rs_cfg.GetRSVersion(instanceName);

                string dbName = GetGlobalProperty("globalEEMDBName", Environment.MachineName);
                string eemSqlServerInstanceName = GetGlobalProperty("globalEEMSqlInstanceName", "");
                string eemDatabaseServer = GetGlobalProperty("globalConnectionString", "");
                string reportingserviceslogin = GetGlobalProperty("globalEEMDbLoginId", "");
                string reportingservicespassword = GetGlobalProperty("globalEEMDbLoginPassword", "");
                string progFileFolder = GetGlobalProperty("globalProgramFileFolder", @"C:\");

                // When no product login is given, the brand SQL user and password are used
                // instead.
                if (reportingserviceslogin == null || reportingserviceslogin == string.Empty)
                {
                    reportingserviceslogin = GetGlobalProperty("globalBrandSQLUser", "");
                    reportingservicespassword = GetGlobalProperty("globalBrandSQLPwd", "");
                }

                // Fixed passwords replace any given password for the "ION" and "IONEEM" logins.
                if (reportingserviceslogin.Equals("ION"))
                {
                    reportingservicespassword = "<ion-login-password>";
                }
                else if (reportingserviceslogin.Equals("IONEEM"))
                {
                    reportingservicespassword = encryptionPassword;
                }
                	
                bool force = System.Convert.ToBoolean(GetGlobalProperty("globalForceRSConfiguration", "false"));

                UpdateProgress(10);

                // A version other than 2005 or 2008 skips configuration and goes straight to
                // verification.
                if (reportServerVersion == ReportingServConfig.ReportServerVersion.v2005.ToString())
                {
                    // Perform RS 2005 configuration
                    rs_cfg.SimpleRSConfigure(dbName, machineName, eemSqlServerInstanceName, instanceName, eemDatabaseServer, reportingserviceslogin, reportingservicespassword, force);
                }
                else if (reportServerVersion == ReportingServConfig.ReportServerVersion.v2008.ToString())
                {
                    // Perform RS 2008 configuration
                    rs_cfg.ConfigureReportServer2008("Builtin\\LocalSystem", reportingserviceslogin, reportingservicespassword, dbName, eemSqlServerInstanceName, machineName, instanceName, eemDatabaseServer, force, ConfigureReportingServicesRequest.encryptionPassword, Path.Combine(progFileFolder, "diagnostic"));
                }
            
                UpdateProgress(80);

                // Verify RS 200X configuration
                if (rs_cfg.VerifyConfiguration(instanceName))
                {
                    UpdateProgress(85);

                    // Check to see if the report server util can connect
                    if (rs_cfg.IsReportServerFunctioning2008(machineName, instanceName, 200000))
                    {
                        string message;

                        message = LocalizationString.GetGeneralString("Success");

                        SetReturnElementSuccessful(message, null);
                    }
                    else
                    {
                        SetReturnElementFail(LocalizationString.GetGeneralString("ReportServFunctionProblem"), null);
                    }

                    UpdateProgress(90);
                }
                else
                {
                    SetReturnElementFail(LocalizationString.GetGeneralString("VerifyConfigProblem"), null);
                }
            }
            else
            {
                // A remote report server counts as success with a "not applicable" message.
                SetReturnElementSuccessful(LocalizationString.GetGeneralString("NotApplicable"), null);
            }

            UpdateProgress(100);
        }

        /// <summary>
        /// UpdateProgress increments the progress bar being displayed as the setups are interrogated.
        /// </summary>
        /// <param name="val">This is an optional parameter.  If referenced, the value will be used to increment the progress bar.
        /// If not referenced, the default value will be 1.</param>
        private void UpdateProgress(int val = 1)
        {
            if (val == 1)
            {
                // Default is to increment the progress step by 1 when called.
                CurrentProgressStep++;
            }
            else
            {
                // Only when referenced with a parameter will the progress value be set.
                CurrentProgressStep = val;
            }

            // Load the progress event with new values
            FireProgressChangeEvent();
        }
    }
}
