/*
 * Removes installed products by their Windows Installer product codes and clears the leftover
 * registry entries. DoJob copies the globals into fields and runs UninstallConfig only when
 * globalAction is exactly "Uninstall"; any other action is logged and reported as success.
 * UninstallConfig gathers problem text in one string instead of stopping at the first error, and
 * DoJob treats an empty string as success and any text as failure. The restart manager policy
 * values are written before any msiexec run and deleted after all products are processed. Finally
 * the product's own Uninstall key is deleted.
 */
using System;                        
using System.Xml.Linq;
using System.Threading;
using System.Diagnostics;
using Installer.InstallerUtil;
using Microsoft.Win32;
using InstallTools.Utility;

namespace Installer.InstallRequests
{
	public class ConfigureUninstallRequest : Request
	{
        /// <summary>
        /// Installer restart manager location we need to clean up
        /// </summary>
        const string restartManagerLocation = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\Installer";
        /// <summary>
        /// Installer restart manager registry we need to delete
        /// </summary>
        const string restartManagerLocationToDelete = @"SOFTWARE\Policies\Microsoft\Windows\Installer";

        private string _installProductName;
        private string _globalProductGuid;
        private string _installDir;
        private string _uninstRegPath;
        
        public ConfigureUninstallRequest(XElement xmlRequest, XElement clientRequest, int sequenceId)
            : base(xmlRequest, clientRequest, sequenceId) {	}

        public override void DoJob()
        {
            // Need to do this for multi-thread use
            Thread.CurrentThread.CurrentCulture = this.Culture;
            Thread.CurrentThread.CurrentUICulture = this.UiCulture;

            this.InitReturnElement();
            
            /// First check to see if cancel is being requested due to errors
            if (this.IsCanceled)
            {
                this.SetReturnElementCancelled("Configuration cancelled by user");
                return;
            }

            // -------------------------------------------------
            // 1. Get product data from Globals
            // -------------------------------------------------
            string action = GetGlobalProperty("globalAction", "Uninstall");
            // The product name also sets the Uninstall registry path that step 4 of
            // UninstallConfig deletes.
            _installProductName = GetGlobalProperty("globalInstallProductName", "IONEEM");
            // An empty default splits into one empty entry, so the loop still runs once, with an
            // empty string.
            _globalProductGuid = GetGlobalProperty("globalWindowsInstallerGuids", String.Empty);
            _installDir = GetGlobalProperty("globalProgramFileFolder", @"C:\Program Files\Zallanex Electric\IONEEM");
            _uninstRegPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + _installProductName;
            // Execute the job
            string configResult;
            // The comparison is exact and case-sensitive, so "uninstall" takes the other branch.
            if( action == "Uninstall" )
            {
                configResult = UninstallConfig();
            }
            else
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, "Action is not Uninstall. If it is install, the install config has been handled in MsiLauncher. new value not supported, attach brokerElement", ClientRequestElement);
                // An empty result here makes a non-uninstall action end as success, with only the
                // log entry above.
                configResult = string.Empty;
            }

            // -------------------------------------------------
            // 2. Process result
            // -------------------------------------------------
            if (configResult == String.Empty)
            {
                this.SetReturnElementSuccessful("Success", null);
            }
            else
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, String.Format("Uninstall Config failed. Error string is {0}, attach ClientRequestElement", configResult), this.ClientRequestElement);
                this.SetReturnElementFail("ConfigureUninstall failed, check log please", null);
            }
        }

        /// <summary>
        /// Returns an empty string when every step worked, or the collected problem text otherwise.
        /// The text is built from product codes still registered after msiexec, msiexec launch
        /// errors, an Uninstall key that could not be deleted and any unexpected exception.
        /// </summary>
        private string UninstallConfig()
        {
            string retOpMsg = string.Empty;

            try
            {
                // 1. Disable the WI automatic application restart manager
                // #1. Splite Guids
                string[] globalProductGuid = _globalProductGuid.Split(';');

                // #2. setup restart manager
                Registry.SetValue(restartManagerLocation, "Logging", "voicewarmupx");
                Registry.SetValue(restartManagerLocation, "DisableAutomaticApplicationShutdown", 1, RegistryValueKind.DWord);
 
                // #3. let each guid uninstall itself
                foreach (var guid in globalProductGuid)
                {
                    if (RegistryUtility.IsMsiInstalled(guid))
                    {
                        try
                        {
                            Guid guidObj;
                            // Codes that do not parse as a GUID are never passed to msiexec; only
                            // their uninstall registry entry is removed.
                            if (Guid.TryParse(guid, out guidObj))
                            {
                                try
                                {
                                    // invoke msiexec to uninstall the msi
                                    using (var procMsiExec = Process.Start("Msiexec.exe", "/X {" + guid + "} /qn"))
                                    {
                                        procMsiExec.WaitForExit();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    retOpMsg = retOpMsg + string.Format("Uninstall MSI {0} failed. It has exception: {1}. ", guid, ex);
                                    // continue skips the post-check below, so a failed launch is
                                    // recorded only once.
                                    continue;
                                }
                            }
                            else
                            {
                                RegistryUtility.RemoveMsiUninstallRegistry(guid);
                            }
                        }
                        catch (Exception ex)
                        {
                            GlobalLog.Log(GlobalLog.LogLevel.Error, "Error parsing {0} as a GUID: {1}", guid, ex);
                        }
                    }
                    else
                    {
                        GlobalLog.Log(this, GlobalLog.LogLevel.Alert, String.Format("The Product is trying to be uninstalled, but the ProductGUID {0} is not found in Registry, that means it has been uninstalled by some other uninstaller. That's not correct. Uninstall continue", guid), null);
                    }

                    // Runs for every entry, including ones that were never installed. A code still
                    // registered adds failure text; otherwise its leftover uninstall entry is
                    // removed.
                    if (RegistryUtility.IsMsiInstalled(guid))
                    {
                        retOpMsg = retOpMsg + string.Format("After MSIEXEC /X, the ProductGUID {0} is still in Windows Uninstall Registry. ", guid);
                    }
                    else
                    {
                        RegistryUtility.RemoveMsiUninstallRegistry(guid);
                    }
                }

                // 2. Clean up Restart manager registry keys
                using (RegistryKey restartLoggingKey = Registry.LocalMachine.OpenSubKey(restartManagerLocationToDelete, true))
                {
                    if (restartLoggingKey != null)
                    {
                        restartLoggingKey.DeleteValue("Logging");
                    }
                    else
                    {
                        Console.ReadLine();
                    }
                }

                // 3. Disable Restart manager log
                using (RegistryKey restartDisableRestartKey = Registry.LocalMachine.OpenSubKey(restartManagerLocationToDelete, true))
                {
                    if (restartDisableRestartKey != null)
                    {
                        restartDisableRestartKey.DeleteValue("DisableAutomaticApplicationShutdown");
                    }
                    else
                    {
                        Console.ReadLine();
                    }
                }

                // 4. Try to delete subkey in Uninstall registry 
                try
                {
                    // With false as the second argument, a missing key is not an error; any other
                    // failure returns the text collected so far plus the exception.
                    Registry.LocalMachine.DeleteSubKey(_uninstRegPath, false);
                }
                catch( Exception ex )
                {
                    return retOpMsg + string.Format("DeleteSubKey{0} has exception: {1}", _uninstRegPath, ex);
                }
               
                // Empty unless an earlier step added text; DoJob maps empty to success.
                return retOpMsg;
            }
            catch (Exception e)
            {
                GlobalLog.LogError(e, "UninstallConfig encountered a problem");
                // only when this exception catched, return fail
                return retOpMsg + string.Format("Exception is {0}", e);
            }
        }
	}
}
