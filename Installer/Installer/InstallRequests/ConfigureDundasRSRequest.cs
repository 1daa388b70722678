/*
 * Copies a chart assembly into the local Reporting Services installation and registers it in two
 * report server configuration files. The report server name and machine name come from the
 * InstallGlobal attributes. A remote report server ends the step as successful, and the instance
 * name is the text after the last backslash, or MSSQLSERVER when there is none. The instance ID
 * and the SQLPath folder are looked up in the registry, in the 32-bit or 64-bit view chosen by
 * globalIsx64. If the assembly is already in ReportServer\Bin the step succeeds at once; otherwise
 * it is copied from globalSRCDIR\SetupSupport and the config files are edited. The policy file is
 * changed in three read-insert-write passes, and each pass finds the text that the previous pass
 * saved.
 */
using System;                        
using System.Xml.Linq;
using System.Management;
using System.IO;
using Microsoft.Win32;
using System.Security.Permissions;
using System.Security;
using Installer.InstallTools;
using Installer.InstallerUtil;

namespace Installer.InstallRequests
{
    public class ConfigureDundasRSRequest : Request
    {
        public ConfigureDundasRSRequest(XElement xmlRequest, XElement clientRequest, int sequenceId)
            : base(xmlRequest, clientRequest, sequenceId)
        {
        }
        public override void DoJob()
        {
            try
            {
                InitReturnElement();

                if (this.IsCanceled)
                {
                    this.SetReturnElementCancelled("Configuration cancelled by user");
                    return;
                }

                string destFile;
                string installDir;
                string instanceName = null;
                try
                {
                    //----get report server instance name
                    string globalReportServer = this.ClientRequestElement.Element("InstallGlobal").Attribute("globalReportServer").Value;
                    string globalRSMachineName = this.ClientRequestElement.Element("InstallGlobal").Attribute("globalRSMachineName").Value;

                    //Workaround:Cannot locate report server name using REMOTE SQL SEVER
                    if (globalRSMachineName.ToUpper() != Environment.MachineName.ToUpper() && globalRSMachineName.ToUpper() != "LOCALHOST")
                    {
                        this.SetReturnElementSuccessful("Success", null);
                        return;
                    }
                    // Example: "HOST\INST" gives a position of 4, so the instance is "INST";
                    // "HOST" has no backslash, so the default instance name is used.
                    int pos = globalReportServer.LastIndexOf("\\");
                    if (pos == -1)
                    {
                        instanceName = "MSSQLSERVER";
                    }
                    else
                    {
                        instanceName = globalReportServer.Substring(pos + 1, globalReportServer.Length - pos - 1);
                    }
                }
                catch
                {
                    GlobalLog.Log(this.Name, GlobalLog.LogLevel.Error, "Cannot get globalReportServer value from brokerElement", this.ClientRequestElement);
                    this.SetReturnElementFail("Cannot find RS instance name", this.ClientRequestElement);
                    return;
                }

                //----find report server instance name for ((SQL SERVER + VERSION) in registry
                if (instanceName == null || instanceName == string.Empty)
                {
                    this.SetReturnElementFail(String.Format("EEMDatabaseServer is not define. Attach brokerElement.InstallGlobal", new object[] { }), this.ClientRequestElement.Element("InstallGlobal"));
                    return;
                }
                ReportingServConfig rsConfig = new ReportingServConfig();

                string instanceIDValue = string.Empty;
                // bool.Parse accepts only "true" or "false", ignoring case. Any other value
                // throws, and the outer catch logs and rethrows the exception.
                string isx64 = GetGlobalProperty("globalIsx64", "false");
                if (!bool.Parse(isx64))
                {
                    rsConfig.readRegistryValue(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\RS\\", instanceName, out instanceIDValue);
                }
                else
                {
                    rsConfig.readRegistryValueX64(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\RS\\", instanceName, out instanceIDValue);
                }

                // A null out value is treated as the instance name being absent from the RS
                // instance list.
                if (instanceIDValue == null)
                {
                    SetReturnElementFail(String.Format("Cannot find {0} at registry {1}", instanceName, "SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\RS\\"), this.ClientRequestElement.Element("InstallGlobal"));
                    return;
                }

                //----find installed directory in registry
                string regPath = "SOFTWARE\\Microsoft\\Microsoft SQL Server\\" + instanceIDValue + "\\Setup";
                try
                {
                    if (!bool.Parse(isx64))
                    {
                        rsConfig.readRegistryValue(Registry.LocalMachine, regPath, "SQLPath", out installDir);
                    }
                    else
                    {
                        rsConfig.readRegistryValueX64(Registry.LocalMachine, regPath, "SQLPath", out installDir);
                    }
                    
                    if (installDir == null)
                    {
                        throw new Exception("SQLPath cannot be found in registry");
                    }
                    // The folders are joined by plain concatenation, so SQLPath must end with a
                    // backslash for the path to be correct.
                    string binPath = installDir + "ReportServer\\Bin\\DundasRSChart.dll";
                    if (File.Exists(binPath))
                    {
                        // This return comes before any config edit, so when the assembly is
                        // already present the config files are left unchanged.
                        this.SetReturnElementSuccessful("DundasRSChart.dll has been installed, no need to install again", null);
                        return;
                    }
                    // Every other path through this try block returns, so destFile is always
                    // assigned when the copy below runs.
                    destFile = binPath;
                }
                catch (SecurityException se)
                {
                    SetReturnElementFail(String.Format("Trying to open resitryKey {0}, SecurityException:{1}", regPath, se), null);
                    return;
                }
                catch( Exception e )
                {
                    GlobalLog.Log(Name, GlobalLog.LogLevel.Error, "Exception: " + e, ClientRequestElement);
                    SetReturnElementFail(String.Format("ConfigureDundasRSReport fail, see log for more information. Exception:{0}", e.Message), null);
                    return;
                }

                //----find file in common file location
                string globalSRCDIR = null;
                globalSRCDIR = GetGlobalProperty("globalSRCDIR", string.Empty);
                if (String.IsNullOrEmpty(globalSRCDIR))
                {
                    GlobalLog.Log(this, GlobalLog.LogLevel.Error, "GlobalSRC has no value", null);
                    SetReturnElementFail(String.Format("Cannot locate running setup.exe folder.", new object[] { }), null);
                    return;
                }
                // The source path starts with a backslash, so globalSRCDIR is expected without a
                // trailing one.
                string srcFile = @"\SetupSupport\DundasRSChart.dll";
                string fullsrcFile = globalSRCDIR + srcFile;
                if (!File.Exists(fullsrcFile))
                {
                    SetReturnElementFail(String.Format("Cannot find the source file DundasRSChart.dll at {0} ", fullsrcFile), null);
                    return;
                }

                //----copy source file to destFile
                try
                {
                    // File.Copy without overwrite throws if the target now exists. The catch turns
                    // that, like any other copy error, into a failed step.
                    File.Copy(fullsrcFile, destFile);
                }
                catch (Exception ex)
                {
                    GlobalLog.Log(this, GlobalLog.LogLevel.Error, String.Format("Copy Dundas DLL has exception, {0}", ex.Message), null);
                    SetReturnElementFail(String.Format("Copy Dundas DLL has exception, {0}", ex.Message), null);
                    return;
                }

                GlobalLog.Log(this, GlobalLog.LogLevel.Info, "Now start to config", null);

                string binFolder = installDir + "ReportServer\\";
                //modify rsreportserver.config
                string fileToModify = binFolder + @"rsreportserver.config";
                string file;
                try
                {
                    // Only this first read has its own catch. The later reads of the policy file
                    // are caught by the outer handler, which logs and rethrows.
                    file = CommonClass.TryReadFile(fileToModify);
                }
                catch (Exception ex)
                {
                    GlobalLog.Log(this, GlobalLog.LogLevel.Error, String.Format("Modify config file has exception, {0}", ex.Message), null);
                    SetReturnElementFail(String.Format("Modify config file has exception, {0}", ex.Message), null);
                    return;
                }
                // If rsreportserver.config already contains this text, both files are skipped. A
                // run after a successful edit therefore changes nothing.
                if (file.IndexOf("Dundas") == -1)
                {
                    {
                        string stringToFind = "</Extensions>";
                        string stringToInsert = "    <ReportItems>\r\n        <ReportItem Name=\"DundasChartControl\" Type=\"Dundas.ReportingServices.DundasChart,DundasRSChart\" />\r\n    </ReportItems>";
                        // IndexOf finds the first closing Extensions tag, and the ReportItems
                        // element is inserted just before it, so it becomes the last child of
                        // Extensions.
                        int pos = file.IndexOf(stringToFind);
                        if (pos != -1)
                        {
                            file = file.Insert(pos, stringToInsert);
                            try
                            {
                                // A failed save fails the step.
                                File.WriteAllText(fileToModify, file);
                            }
                            catch
                            {
                                GlobalLog.Log(this, GlobalLog.LogLevel.Error, String.Format("Modify Dundas config file. Cannot save this file {0}", fileToModify), null);
                                SetReturnElementFail(String.Format("Modify Dundas config file. Cannot save this file {0}", fileToModify), null);
                                return;
                            }
                        }
                        else
                        {
                            // A missing anchor is only logged; the step goes on to the policy file
                            // and can still end as successful.
                            GlobalLog.Log(this, GlobalLog.LogLevel.Critical, String.Format("Modify Dundas config file. Cannot find this string {0}", stringToFind), null);
                        }
                    }

                    //modify rssrvpolicy.config
                    fileToModify = binFolder + @"rssrvpolicy.config";
                    file = CommonClass.TryReadFile(fileToModify);
                    // A copy of the policy text taken before any of the three policy edits; the
                    // later passes write it back when they cannot save.
                    string policyBeforeEdits = file;
                    {
                        string stringToFind = @"Zone=""MyComputer"" />";
                        string stringToInsert = "\r\n\t\t\t\t\t<CodeGroup class=\"UnionCodeGroup\" version=\"1\" PermissionSetName=\"FullTrust\" Name=\"DundasChartControl\" Description=\"This code group grants FullTrust to DundasChartControl assemblies.\">";
                        int pos = file.IndexOf(stringToFind);
                        if (pos != -1)
                        {
                            // The opening CodeGroup tag goes directly after the first element that
                            // ends with the MyComputer zone attribute. It is left unclosed until
                            // the last pass adds its membership condition and closing tag, so the
                            // saved file is incomplete XML between passes.
                            file = file.Insert(pos + stringToFind.Length, stringToInsert);
                            try
                            {
                                File.WriteAllText(fileToModify, file);
                            }
                            catch
                            {
                                GlobalLog.Log(this, GlobalLog.LogLevel.Error, String.Format("Modify Dundas config file. Cannot save this file {0}", fileToModify), null);
                                SetReturnElementFail(String.Format("Modify Dundas config file. Cannot save this file {0}", fileToModify), null);
                                return;
                            }
                        }
                        else
                        {
                            GlobalLog.Log(this, GlobalLog.LogLevel.Critical, String.Format("Modify Dundas config file. Cannot find this string {0}", stringToFind), null);
                        }
                    }

                    fileToModify = binFolder + @"rssrvpolicy.config";
                    // Each pass reads the file again from disk, so it works on the text saved by
                    // the previous pass rather than on the copy held in memory.
                    file = CommonClass.TryReadFile(fileToModify);
                    {
                        string stringToFind = @"<CodeGroup class=""UnionCodeGroup"" version=""1"" PermissionSetName=""FullTrust"" Name=""DundasChartControl"" Description=""This code group grants FullTrust to DundasChartControl assemblies."">";
                        // The membership condition's key attribute is split across this insert and
                        // the next. This pass writes the opening part, and the next pass finds
                        // that part and appends the rest.
                        string stringToInsert = "\r\n\t\t\t\t\t\t<IMembershipCondition class=\"StrongNameMembershipCondition\" version=\"1\" PublicKeyBlob=\"0024000004800000940000000602000000240000525341310004000001000100d16006505277d0860ce7d429331480cb3b9711481cd51213259cf3b106e30156f5ef48262e0154e862fa05374e6c7";
                        // This edit finds the code group opened by the previous edit, which has
                        // been saved, since a failed save ends the step.
                        int pos = file.IndexOf(stringToFind);
                        // If the code group from the previous pass is not found, for example
                        // because its anchor was missing, this edit and the next are only logged.
                        if (pos != -1)
                        {
                            file = file.Insert(pos + stringToFind.Length, stringToInsert);
                            try
                            {
                                File.WriteAllText(fileToModify, file);
                            }
                            catch
                            {
                                GlobalLog.Log(this, GlobalLog.LogLevel.Error, String.Format("Modify Dundas config file. Cannot save this file {0}", fileToModify), null);
                                // The policy goes back to its text before the first edit, so no
                                // half-written code group is left in it.
                                File.WriteAllText(fileToModify, policyBeforeEdits);
                                SetReturnElementFail(String.Format("Modify Dundas config file. Cannot save this file {0}", fileToModify), null);
                                return;
                            }
                        }
                        else
                        {
                            GlobalLog.Log(this, GlobalLog.LogLevel.Critical, String.Format("Modify Dundas config file. Cannot find this string {0}", stringToFind), null);
                        }
                    }

                    fileToModify = binFolder + @"rssrvpolicy.config";
                    file = CommonClass.TryReadFile(fileToModify);
                    {
                        string stringToFind = @"<IMembershipCondition class=""StrongNameMembershipCondition"" version=""1"" PublicKeyBlob=""0024000004800000940000000602000000240000525341310004000001000100d16006505277d0860ce7d429331480cb3b9711481cd51213259cf3b106e30156f5ef48262e0154e862fa05374e6c7";
                        // The search text matches what the previous pass inserted. This insert
                        // completes the attribute and closes both the membership element and the
                        // code group.
                        string stringToInsert = "cef5c4daa95b2272a73e503f0e5077c6b71a24176e67eadbff8e8765742f022e317194571de05d0ac9a4fca62fd355854ebe5a38969a831030018edad7d7405dd23d0710c9faf95acf16a4a14003bada5be\" />\r\n\t\t\t\t\t</CodeGroup>";
                        int pos = file.IndexOf(stringToFind);
                        if (pos != -1)
                        {
                            file = file.Insert(pos + stringToFind.Length, stringToInsert);
                            try
                            {
                                File.WriteAllText(fileToModify, file);
                            }
                            catch
                            {
                                GlobalLog.Log(this, GlobalLog.LogLevel.Error, String.Format("Modify Dundas config file. Cannot save this file {0}", fileToModify), null);
                                // The policy goes back to its text before the first edit, so no
                                // half-written code group is left in it.
                                File.WriteAllText(fileToModify, policyBeforeEdits);
                                SetReturnElementFail(String.Format("Modify Dundas config file. Cannot save this file {0}", fileToModify), null);
                                return;
                            }
                        }
                        else
                        {
                            GlobalLog.Log(this, GlobalLog.LogLevel.Critical, String.Format("Modify Dundas config file. Cannot find this string {0}", stringToFind), null);
                        }
                    }
                }
                // Also reached when the edits were skipped or an anchor was not found, since those
                // cases are only logged.
                this.SetReturnElementSuccessful("Success", null);
            }
            catch (Exception e)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, String.Format("Catch an exception:{0}", e), null);
                // Rethrows the exception, so the caller receives it instead of a failed return
                // element.
                throw e;
            }
        }
    }
}
