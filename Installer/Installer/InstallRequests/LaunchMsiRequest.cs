/*
 * Installs a list of Windows Installer packages one after another, then registers the product for
 * uninstall. DoJob walks the request's MsiFile elements and skips packages that are already
 * installed or rejected by their ConditionFalse/ConditionTrue rules. For each remaining package it
 * builds a property command line and starts MsiLauncher asynchronously, blocking on waitHandle
 * until InstallCompletedEventHandler records the outcome and signals. The launcher's static events
 * are subscribed for the whole job and removed in a finally block. ConfigUninstallInformation
 * writes an uninstall registry key and copies support files, each at most once per process through
 * static flags, and merges the package GUIDs into InstallInfo.xml.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Win32;
using Installer.InstallerUtil;
using Installer.Msi;
using InstallTools.Utility;

namespace Installer.InstallRequests
{
    public class LaunchMsiRequest : Request
    {
        /// <summary>
        /// Set by ResetProgressBarEventHandler: true after a "please wait" reset, and while true
        /// ProgressReportEventHandler drops step updates.
        /// </summary>
        public bool IsDeterminate { get; private set; }
        /// <summary>
        /// Written by InstallCompletedEventHandler before it signals waitHandle, and read by DoJob
        /// right after WaitOne returns, so it always holds the result of the package just launched.
        /// </summary>
        private bool IsInstallSuccess;
        /// <summary>
        /// AutoReset handle: each Set releases one WaitOne and then resets itself. DoJob waits on
        /// it once per launched package, and the completion handler sets it once per finished
        /// install.
        /// </summary>
        public EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// Semicolon-separated product GUIDs seen in this job, in request order, e.g. "A;B". It
        /// includes packages skipped as installed or by condition, and is later merged into
        /// InstallInfo.xml.
        /// </summary>
        private StringBuilder newMSIGuids = new StringBuilder();
        /// <summary>
        /// Progress payload read by listeners of FireProgressInfoTextChangedEvent. It is
        /// HowManyTotalMsiFiles at the start, InstallWhichMsiFile per package, and AllDone when the
        /// list is exhausted.
        /// </summary>
        public XElement xInformation { get; set; }

        /// <summary>
        /// Static, so it is shared by every request in the process. It is set only when
        /// CopyUninstFilesAndFolders creates the Uninst_ folder, and read afterwards to place
        /// InstallInfo.xml and to reset attributes.
        /// </summary>
        private static DirectoryInfo UninstDir;
        /// <summary>
        /// Static once-per-process flag: once the uninstall registry key has been written, later
        /// calls of ConfigUninstallInformation skip rewriting it.
        /// </summary>
        private static bool UninstRegKeyConfigured;
        /// <summary>
        /// Static once-per-process flag: after a full copy, CopyUninstFilesAndFolders returns
        /// immediately on later calls.
        /// </summary>
        private static bool UninstFilesCopied;

        /// <summary>
        /// Property name looked up case-insensitively in the command line, and appended with a
        /// value when absent.
        /// </summary>
        private const string MSIFASTINSTALL = "MSIFASTINSTALL";

        public LaunchMsiRequest(XElement xmlRequest, XElement clientRequest, int sequenceId)
            : base(xmlRequest, clientRequest, sequenceId)
        {
        }

        /// <summary>
        /// Bit flags for the MSIFASTINSTALL property; the value is their sum, e.g. 1 | 4 = 5.
        /// </summary>
        [Flags]
        private enum MsiFastInstallControls
        {
            /// <summary>
            /// Windows Installer skips creating a system restore point.
            /// </summary>
            NoRestorePoint = 0x0001,
            /// <summary>
            /// Windows Installer does only file costing and skips other costing;
            /// SetPerformanceParameter does not set this bit.
            /// </summary>
            OnlyFileCosting = 0x0002,
            /// <summary>
            /// Windows Installer sends progress messages less often.
            /// </summary>
            ReducedFrequencyOfProgressMessages = 0x0004,
        }

        /// <summary>
        /// Runs the whole job on the calling thread and ends by setting exactly one of a successful
        /// or failed return element. Every exception inside the try, including a missing MsiFile
        /// list or a missing globalSRCDIR, ends up as a failure.
        /// </summary>
        public override void DoJob()
        {
            // Applies the request's culture first, so the localized strings fetched by the event
            // handlers during install match the request.
            Thread.CurrentThread.CurrentCulture = this.Culture;
            Thread.CurrentThread.CurrentUICulture = this.UiCulture;

            // Turned false by a command-line build error, a failed install or any exception; it
            // alone decides the final return element.
            bool jobSuccess = true;

            InitReturnElement();

            // Cancellation is checked only here, before any package starts; a cancel inside an
            // install arrives as InstallUserExit in the completion event.
            if (IsCanceled)
            {
                SetReturnElementCancelled("Configuration cancelled by user");
                return;
            }

            // Defaults to empty so the ToLowerInvariant comparison after the loop never runs on
            // null when InstallGlobal or its attribute is missing.
            string uninstallAction = string.Empty;
            XElement xInstallGlobal = ClientRequestElement.Element("InstallGlobal");
            if (xInstallGlobal != null)
            {
                uninstallAction = (string)xInstallGlobal.Attribute("globalAction") ?? string.Empty;
            }
            
            // Subscribes before the first launch so no launcher event of the first package is
            // missed; the finally block removes the handlers however the try exits.
            SetEventHandler();
            try
            {
                Installer.Msi.MsiLauncher msiLauncher = new Msi.MsiLauncher();

                // Lazy query: Count here and the later enumeration both walk the request element
                // again.
                IEnumerable<XElement> listof_xMsiFile = RequestElement.Elements("MsiFile");
                if (listof_xMsiFile.Count() < 1)
                {
                    throw new Exception("Format in request has error. Is should at least contains one <MsiFile> tag");
                }

                // Working queue; packages are taken from the front, so they install in document
                // order.
                List<XElement> ListOfXMsiFiles = listof_xMsiFile.ToList();

                #region SetXInformation

                // Adding elements that already have a parent copies them in LINQ to XML, so the
                // request element itself is left unchanged.
                XElement xTotalMsiFiles = new XElement("HowManyTotalMsiFiles");
                foreach (XElement each in listof_xMsiFile)
                {
                    xTotalMsiFiles.Add(each);
                }
                this.xInformation = xTotalMsiFiles;                
                FireProgressInfoTextChangedEvent();
                #endregion

                //Anything installed, this function need to run
                int nMsiInstalled = 0;
                // Becomes true only after at least one package installs successfully; packages
                // skipped as already installed do not set it.
                bool doConfigUninstallInformation = false;

                // Every path out of this loop is either the AllDone break, a failed command-line
                // build or a failed install; a package whose install fails stops the remaining
                // ones from being tried.
                while (true)
                {
                    //12.21
                    #region SetXInformation
                    //if count is 0, it means all MSI has been done installing, empty information
                    //this is to indicate all msi has been installed. this will not show on UI
                    if (ListOfXMsiFiles.Count() == 0)
                    {
                        // AllDone is sent only when the queue empties, not when the loop breaks on
                        // a failure.
                        XElement xAllDone = new XElement("AllDone");
                        this.xInformation = xAllDone;
                        this.FireProgressInfoTextChangedEvent();                        
                        break;
                    }
                    #endregion

                    XElement xEnableRerun = null;
                    bool enableRerun = false;


                    // Dequeue the next package; it is removed before any check, so a skip via
                    // continue never revisits it.
                    XElement xMsiFile = ListOfXMsiFiles.First();
                    ListOfXMsiFiles.RemoveAt(0);

                    string productGuid;

                    try
                    {
                        // A missing ProductGUID makes .Value throw NullReferenceException, which
                        // the catch below turns into a logged skip. That package's GUID is then
                        // never recorded.
                        productGuid = xMsiFile.Attribute("ProductGUID").Value;
                        xEnableRerun = xMsiFile.Element("EnableRerun");
                        if (xEnableRerun != null)
                        {
                            string rerunValue = xEnableRerun.Value;
                            if (!string.IsNullOrWhiteSpace(rerunValue))
                            {
                                // TryParse leaves enableRerun false on text that is not
                                // "true"/"false" (case-insensitive), so bad values mean no rerun.
                                Boolean.TryParse(rerunValue, out enableRerun);
                            }
                        }
                    }
                    catch (NullReferenceException)
                    {
                        GlobalLog.Log(this, GlobalLog.LogLevel.Error, @"xMsiFile has no ProductGUID attribute. Format error", xMsiFile);
                        continue;
                    }

                    // Joins GUIDs with ';' and no leading separator: after "A" and then "B" the
                    // text is "A;B". The GUID is recorded before the installed and condition
                    // checks, so skipped packages appear too.
                    if (newMSIGuids.Length < 1)
                    {
                        newMSIGuids.Append(productGuid);
                    }
                    else
                    {
                        newMSIGuids.Append(';');
                        newMSIGuids.Append(productGuid);
                    }


                    // Already-installed packages are installed again only when EnableRerun is
                    // true; otherwise they are skipped.
                    if (RegistryUtility.IsMsiInstalled(productGuid))
                    {
                        if (enableRerun == true)
                        {
                            GlobalLog.Log(this, GlobalLog.LogLevel.Info, @"This MSI (productGuid is "
                                + productGuid + ") has been installed, but EnableRerun is set to True", xMsiFile);
                        }
                        else
                        {
                            GlobalLog.Log(this, GlobalLog.LogLevel.Info, @"This MSI (productGuid is "
                                + productGuid + ") has been installed, no need to install again. Skipping.", xMsiFile);
                            // Even a skipped package triggers uninstall registration; the registry
                            // key and file copy run at most once per process, but InstallInfo.xml
                            // is rewritten on each call.
                            this.ConfigUninstallInformation();
                            continue;
                        }

                    }

                    #region decide whether to install this msi
                    // ConditionFalse vetoes the package if any of its conditions hold;
                    // ConditionTrue then requires all of its conditions to hold.
                    bool isMatched = true;
                    XElement xFalse = xMsiFile.Element("ConditionFalse");

                    if (xFalse != null && xFalse.HasElements)
                    {
                        // Expression-form conditions are evaluated as a whole by
                        // ProcessConditionExpression; otherwise each child element is read as a
                        // global property name with its expected value as text.
                        if (ExpressionBuilder.IsExpression(xFalse))
                        {
                            if (this.ProcessConditionExpression(xFalse) == true)
                            {
                                isMatched = false;
                            }
                        }
                        else
                        {
                            // Example: <ConditionFalse><globalX>1</globalX></ConditionFalse> skips
                            // the package when global property globalX equals "1".
                            foreach (XElement each_condition in xFalse.Elements())
                            {
                                string globalPropName = each_condition.Name.ToString();
                                string expectedValue = each_condition.Value;

                                if (this.CheckGlobalProp(globalPropName, expectedValue) == true)
                                {
                                    isMatched = false;
                                }

                            }
                        }                 
                    }

                    if(isMatched == false)
                    {
                        GlobalLog.Log(this, GlobalLog.LogLevel.Info, @"This MSI (productGuid is "
                                + productGuid + ") has conditions to prevent install", xMsiFile);                        
                        continue;
                    }

                    //XML will make sure only one condition exist
                    XElement xIfTrue = xMsiFile.Element("ConditionTrue");

                    // Reached only when ConditionFalse did not veto, so isMatched starts true
                    // here.
                    if (xIfTrue != null && xIfTrue.HasElements)
                    {
                        if (ExpressionBuilder.IsExpression(xIfTrue))
                        {
                            // For an expression, its result alone decides isMatched.
                            isMatched = ProcessConditionExpression(xIfTrue);
                        }
                        else
                        {
                            // Any single child whose global property differs from its expected
                            // text rejects the package; the loop does not stop early, but the
                            // result is the same.
                            foreach (XElement each_condition in xIfTrue.Elements())
                            {
                                string globalPropName = each_condition.Name.ToString();
                                string expectedValue = each_condition.Value;

                                if (this.CheckGlobalProp(globalPropName, expectedValue) == false)
                                {
                                    isMatched = false;
                                }
                            }
                        }                        
                    }

                    if (isMatched == false)
                    {
                        GlobalLog.Log(this, GlobalLog.LogLevel.Info, @"This MSI (productGuid is "
                                + productGuid + ") has conditions to prevent install", xMsiFile);
                        continue;
                    }
                    #endregion
                    // The source directory is required for every package, so its absence aborts
                    // the whole job through the outer catch rather than skipping one package.
                    string broker_src_dir = GetGlobalProperty("globalSRCDIR", string.Empty);

                    if (broker_src_dir == string.Empty)
                    {   //This should not happen,
                        GlobalLog.Log(this, GlobalLog.LogLevel.Error, "Cannot find globalSRCDIR from global", this.ClientRequestElement);
                        throw new Exception("Cannot find globalSRCDIR from brokerElement");
                    }

                    // 9.10: Setting a variable for the full path of the MSI so we could log it
                    string msiName = string.Empty;
                    string msiFullPath = string.Empty;
                    // Name is required; a missing attribute throws NullReferenceException here,
                    // which fails the job through the outer catch.
                    msiName = xMsiFile.Attribute("Name").Value;
                    if (xMsiFile.Attribute("Path") != null)
                    {
                        // With Path="sub" and Name="a.msi" the relative name becomes "sub\a.msi";
                        // it is later combined with globalSRCDIR.
                        msiName = Path.Combine(xMsiFile.Attribute("Path").Value, msiName);
                    }


                    //12.21
                    #region SetXinformation
                    //set information of which msi is installing
                    XElement XElementWhichMsiFileInstalling = new XElement("InstallWhichMsiFile",
                           new XAttribute("Index", nMsiInstalled.ToString()), msiName);
                    // Index is the count of packages launched so far, so the first package
                    // launched reports Index 0, even if earlier packages were skipped.
                    this.xInformation = XElementWhichMsiFileInstalling;
                    this.FireProgressInfoTextChangedEvent();
                    #endregion

                    // The command line holds only PROPERTY="value" pairs; the package path is
                    // passed to the launcher separately.
                    string msiCommand = string.Empty;
                    // If building the command line fails, the error is logged and the job stops
                    // there as after a failed install, so the package is not installed without its
                    // properties.
                    try
                    {
                        //expand some environment variable
                        msiCommand = Environment.ExpandEnvironmentVariables(GetCommandLine(xMsiFile));
                    }
                    catch (Exception e)
                    {
                        GlobalLog.Log(this, GlobalLog.LogLevel.Error,
                            string.Format("Exception found in GetCommandLine(xMsiFile), the Exception is {0}, attached xMsiFile", e),
                            xMsiFile);
                        // Any exception from GetCommandLine, such as a Condition missing its
                        // GlobalProp or Value attribute, fails the job and skips the remaining
                        // packages.
                        jobSuccess = false;
                        break;
                    }

                    // 9.9: using a parameter from MSI 3.0, not used in 8.1 
                    msiCommand = SetPerformanceParameter(msiCommand);

                    // Path.Combine returns msiName unchanged if it is rooted: with globalSRCDIR
                    // "D:\src" and msiName "sub\a.msi" the result is "D:\src\sub\a.msi", but
                    // "E:\a.msi" stays "E:\a.msi".
                    msiFullPath = Path.Combine(broker_src_dir, msiName);

                    GlobalLog.Log(GlobalLog.LogLevel.Fine, "MsiFullPath is " + msiFullPath + ", MsiCommand is " + msiCommand);

                    
                    // Starts the install without blocking; completion is reported only through
                    // InstallCompletedEvent, whose handler sets IsInstallSuccess and then signals
                    // waitHandle.
                    msiLauncher.DoInstallAsync(msiFullPath, msiCommand);
                    // Blocks this thread until the completion handler signals; without a
                    // completion event this wait never returns.
                    waitHandle.WaitOne();
                    // Counts every launched package, whether or not its install succeeded.
                    ++nMsiInstalled;

                    // A failed install stops the loop; packages already installed in this job stay
                    // installed and registration below still runs if any succeeded.
                    if (this.IsInstallSuccess == false)
                    {
                        jobSuccess = false;
                        break;
                    }
                    doConfigUninstallInformation = true;                   
                }

                // Registers for uninstall when at least one package installed successfully, or
                // when the global action is "modify". A missing globalAction attribute on
                // InstallGlobal reads as no action.
                if ((doConfigUninstallInformation == true) || (uninstallAction.ToLowerInvariant() == "modify"))
                {
                    //at least one successful MSI install, we need to configure uninstall key or reg key
                    string result = ConfigUninstallInformation();

                    if (!(String.IsNullOrEmpty(result)))
                    {
                        GlobalLog.Log(this, GlobalLog.LogLevel.Error, @"ConfigUninstallInformation failed, the return string is " + result);
                    }

                    // Clears read-only, hidden and system attributes on the whole Uninst_ folder
                    // after it has been filled.
                    SetDirectoryNormalAttributes(UninstDir);
                }
            }
            catch (Exception e)
            {
                // Records the exception detail; the SetReturnElementFail("Fail") call after the
                // finally then sets the final failed return element.
                SetReturnElementFail("Exception in DoJob(), Exception is " + e.ToString(), this.RequestElement);
                jobSuccess = false;
            }
            finally
            {
                // The launcher events are static, so handlers left attached would keep this
                // request alive and react to later installs.
                ClearEventHandler();
                // Signals once more after the job, whichever way it ended; with AutoReset the
                // handle stays signaled until one WaitOne consumes it.
                waitHandle.Set();
            }

            if (jobSuccess == true)
            {
                this.SetReturnElementSuccessful("Success", null);
            }
            else
            {
                this.SetReturnElementFail("Fail", null);
            }
        }

        /// <summary>
        /// Example: " A=\"1\"" becomes " A=\"1\" MSIFASTINSTALL=\"5\"" (1 | 4). A command line that
        /// already mentions MSIFASTINSTALL in any letter case is returned unchanged, so an explicit
        /// value wins.
        /// </summary>
        private static string SetPerformanceParameter(string commandLine)
        {

            if (commandLine.IndexOf(MSIFASTINSTALL, StringComparison.OrdinalIgnoreCase) < 0)
            {
                MsiFastInstallControls flags = MsiFastInstallControls.NoRestorePoint | MsiFastInstallControls.ReducedFrequencyOfProgressMessages;
                commandLine += string.Format(" {0}=\"{1}\"", MSIFASTINSTALL, (int)flags);
            }

            return commandLine;
        }

        /// <summary>Initially, when installer copies files into an install directory, the files are ReadOnly and the directory has Hidden, System attributes.
        ///  After the install completes, this function is called to set the attrs of the dir and its files back to normal.</summary>
        /// <param name="fileSystemInfo">DirectoryInfo of dir or FileInfo of file</param>
        static void SetDirectoryNormalAttributes(FileSystemInfo fileSystemInfo)
        {
            // Each recursion level has its own try, so a failure on one item is logged and its
            // siblings are still processed; a failure listing a directory skips only that
            // directory's contents.
            try
            {
                //important to set the dir itself back to normal after its contents!
                fileSystemInfo.Attributes = FileAttributes.Normal;

                // The same method serves both files and directories; only directories recurse.
                DirectoryInfo directory = fileSystemInfo as DirectoryInfo;
                if (directory == null)
                {
                    //it was a file, not a dir
                    return;
                }

                FileSystemInfo[] containedItems = directory.GetFileSystemInfos();//get the dir contents
                foreach (FileSystemInfo item in containedItems)
                {
                    //recursively ensure each file/subdir is set back to Normal
                    SetDirectoryNormalAttributes(item);
                }
            }
            catch (Exception exception)
            {
                GlobalLog.LogError(exception, @"SetDirectoryNormalAttributes encountered a problem");
            }
        }


        /// <summary>
        /// Registers the product for uninstall and returns an empty string on success or an error
        /// text. The registry key and file copy are guarded by static flags, while InstallInfo.xml
        /// is rewritten on every call so GUIDs from each job are merged in.
        /// </summary>
        private string ConfigUninstallInformation()
        {
            string InstallProductName;
            string InstallDisplayProductName;
            string UninstallrDirName;
            // Defaults kept when the global property or version text cannot be parsed.
            int estimatedSizeInKB = 1000000;
            int MajorApplicationVersion = 1;
            int MinorApplicationVersion = 1;
            int buildNumber;
            string CopySetupFile;
            bool copySetupFile;
            bool copyUninstallFile;
            // The request's own InstallGlobal element; it gains attributes below and is also what
            // ends up written into InstallInfo.xml.
            XElement xInstallGlobal = ClientRequestElement.Element("InstallGlobal");

            //9.63 TFS 19324 enhance product displayed name for EEM/NLA
            //9.62 10/8/2010 only change default value of productFullName to IONEEM
            //9.61 7/1/2010 only change defalt value of "InstallDisplayProductName" to ION EEM
            InstallProductName = GetGlobalProperty("globalInstallProductName", "IONEEM");
            // Each value comes from a global property, with a fixed fallback used when the
            // property is absent.
            InstallDisplayProductName = GetGlobalProperty("globalBrandProductFormalName", "ION EEM");
            UninstallrDirName = GetGlobalProperty("globalProgramFileFolder", @"C:\Program Files\Zallanex Electric\IONEEM");
            string installPublisherName = GetGlobalProperty("globalPublisher", "Zallanex Electric");
            string installURLInfoAbout = GetGlobalProperty("globalURLInfoAbout", "http://www.vendor.example");
            string installDisplayVersion = GetGlobalProperty("globalDisplayVersion", "3.96.0000");

            // A single try covers size and version parsing: a bad globalEstimatedSize throws
            // before the version split, so the version also keeps its defaults 1.1.
            try{
               estimatedSizeInKB = Convert.ToInt32(GetGlobalProperty("globalEstimatedSize", "1000000"));
               // Example: "3.96.0000" splits into Major 3 and Minor 96; a text without any dot,
               // e.g. "7", leaves both at 1.
               string[] version = installDisplayVersion.Split(new Char[]{'.'});
               if (version.Length > 1)
               {
                  MajorApplicationVersion = Convert.ToInt32(version[0]);
                  MinorApplicationVersion = Convert.ToInt32(version[1]);
               }
            } catch (Exception e){
               GlobalLog.Log(this, GlobalLog.LogLevel.Fine, "Invalid Major Minor version detected, using defaults. " + e.Message);
            }

            //9.44 TFS10528, Always create setup.exe and link to this executable, 
            //but decide whether we should create a modify key
            //for full version, set globalUninstGenerateChange to true
            //for demo version, don't generate change call. set globalUninstGenerateChange to false
            CopySetupFile = GetGlobalProperty("globalCopySetupFile", "false");
            string CopyUninstallFileStr = GetGlobalProperty("globalCopyUninstallFile", "true");
            // TryParse leaves the flag false on unparseable text, so a bad value disables the
            // copy.
            bool.TryParse(CopySetupFile, out copySetupFile);
            bool.TryParse(CopyUninstallFileStr, out copyUninstallFile);
            //9.45 TFS10528, relax the control of uninstall

            buildNumber = Assembly.GetExecutingAssembly().GetName().Version.Build;

            //reg key
            string MainRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + InstallProductName;

            // Any exception from registry writing or file copying is returned as text rather than
            // thrown; failures inside the InstallInfo.xml block are logged there and do not reach
            // this catch.
            try
            {
                // Leading backslash lets it be appended directly to the program folder, e.g.
                // "D:\App" + "\Uninst_P" gives "D:\App\Uninst_P".
                String uninstFolder = @"\Uninst_" + InstallProductName;

                if (UninstRegKeyConfigured == false)
                {
                    // With folder "D:\App" and product "P" this yields
                    // "\"D:\App\Uninst_P\UninstallLauncher.exe\" P": quoted path, product name as
                    // argument.
                    string UninstallString = string.Format(@"""{0}\{1}"" {2}", UninstallrDirName + uninstFolder, @"UninstallLauncher.exe", InstallProductName);

                    //9.44 TFS10528, Always build modify String
                    string ModifyString = string.Format(@"{0}\{1} {2}", UninstallrDirName, @"UninstallLauncher.exe", InstallProductName);
                    
                  //create modify key when it's full version
                  string modifyPath = String.Format(@"""{0}\{1}""", UninstallrDirName + uninstFolder, "Setup.exe");
                    
                // Builds a yyyyMMdd text from today's date, zero-padding month and day to two
                // digits.
                string InstallData = string.Format(@"{0}{1:00}{2:00}", DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);

                // Creates or opens the key under HKEY_LOCAL_MACHINE, so the process needs write
                // access there; an existing key's values are overwritten.
                RegistryKey UninstHandle = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(MainRegKey);
                // The error text is returned before UninstRegKeyConfigured is set, so a later call
                // tries again.
                if (UninstHandle == null)
                {
                    return String.Format("Cannot create reg key: {0}", MainRegKey);
                }

                UninstHandle.SetValue("DisplayVersion", installDisplayVersion);
                UninstHandle.SetValue("InstallDate", InstallData);
                UninstHandle.SetValue("InstallLocation", UninstallrDirName);
                UninstHandle.SetValue("DisplayIcon", UninstallrDirName + uninstFolder + "\\" + "Uninst.ico");
                // NoRepair 1 hides the Repair option in the Windows programs list.
                UninstHandle.SetValue("NoRepair", 1);
                UninstHandle.SetValue("Publisher", installPublisherName);
                UninstHandle.SetValue("URLInfoAbout", installURLInfoAbout);
                UninstHandle.SetValue("URLUpdateInfo", "");
                UninstHandle.SetValue("VersionMajor", MajorApplicationVersion);
                UninstHandle.SetValue("VersionMinor", MinorApplicationVersion);
                // WindowsInstaller 0 marks the entry as not owned by Windows Installer, so removal
                // runs through UninstallString.
                UninstHandle.SetValue("WindowsInstaller", 0);
                UninstHandle.SetValue("DisplayName", InstallDisplayProductName);
                UninstHandle.SetValue("Language", 1033);
                UninstHandle.SetValue("UninstallString", UninstallString);
                // Written as DWORDs explicitly; the other integers are stored as DWORD by
                // SetValue's type inference.
                UninstHandle.SetValue("Completed", 1, RegistryValueKind.DWord);
                UninstHandle.SetValue("Build", buildNumber);
                // EstimatedSize is read by Windows in kilobytes.
                UninstHandle.SetValue("EstimatedSize", estimatedSizeInKB, RegistryValueKind.DWord);

                // With the setup copy, Modify points at the copied Setup.exe and is enabled;
                // otherwise ModifyPath points at the launcher in the program folder and NoModify 1
                // hides the Modify option.
                if (copySetupFile == true)
                {

                    UninstHandle.SetValue("ModifyPath", modifyPath);
                    UninstHandle.SetValue("NoModify", 0);
                }
                else
                {
                    UninstHandle.SetValue("ModifyPath", ModifyString);
                    UninstHandle.SetValue("NoModify", 1);
                }
                UninstHandle.Close();
                // Set only after all values are written, so an exception part way through leaves
                // the flag false and the next call rewrites the key.
                UninstRegKeyConfigured = true;                   
            }

            // Runs on every call, but after one full copy it returns at once through
            // UninstFilesCopied.
            CopyUninstFilesAndFolders(uninstFolder, copySetupFile, copyUninstallFile );

            //9.44 TFS10528, Always create InstallInfo.xml

            string installInfoFile = "NotDefined";
            //TFS2635: logs information to standard location every time you have install (over)
            installInfoFile = Path.Combine(UninstDir.FullName, "InstallInfo.xml");

            // Errors here are logged only, so the method can still return success with
            // InstallInfo.xml not updated.
            try
            {
                // An existing file means an earlier install job: its InstallGlobal is merged with
                // this request's, with this request's values taking precedence.
                if (File.Exists(installInfoFile))
                {
                    GlobalLog.Log(this, GlobalLog.LogLevel.Fine,
                       "Updating existing InstallInfo file");
                    // Loaded with InstallInfo as the root, so InstallGlobal is a direct child.
                    XElement xDoc = XElement.Load(installInfoFile);

                    XElement tempBrokerFromPreviousXML = xDoc.Element("InstallGlobal");

                    XElement xParent = tempBrokerFromPreviousXML.Parent;

                    //9.65 10/19/2010 TFS21127
                    //update the appearance of global variables

                    //fetch new data
                    string[] newMSIGUIDsArray = this.newMSIGuids.ToString().Split(';');

                    //fetch old data                    
                    string previousMSIGUIDsEntry = tempBrokerFromPreviousXML.Attribute("globalWindowsInstallerGuids").Value;
                    // Previous GUIDs are appended after this job's GUIDs, each only if not already
                    // present, compared case-insensitively.
                    string[] previousMSIGUIDsArray = previousMSIGUIDsEntry.Split(';');

                    // Starts from this job's GUIDs, so new GUIDs keep their order and come first.
                    StringBuilder sb = new StringBuilder();
                    sb.Append(this.newMSIGuids);

                    //add all unique previous MSI GUIDS 
                    foreach (string eachPreviousMSIGUID in previousMSIGUIDsArray)
                    {
                        // Empty entries, e.g. from a trailing ';', are not carried over.
                        if (string.IsNullOrWhiteSpace(eachPreviousMSIGUID))
                        {
                            continue;
                        }

                        // A previous GUID is appended only on reaching the last new entry without
                        // a match. Example: new "A;B", previous "b;C": "b" matches "B" and is
                        // dropped, "C" matches nothing, so the result is "A;B;C".
                        for (int indx = 0; indx < newMSIGUIDsArray.Count(); indx++)
                        {
                            string eachInSessionMSI = newMSIGUIDsArray[indx];

                            if (string.IsNullOrWhiteSpace(eachInSessionMSI))
                            {
                                continue;
                            }

                            if ((eachPreviousMSIGUID.ToLowerInvariant() != eachInSessionMSI.ToLowerInvariant())
                                && (indx == newMSIGUIDsArray.Count() - 1))
                            {
                                 sb.Append(';');
                                 sb.Append(eachPreviousMSIGUID);
                            }
                            else if (eachPreviousMSIGUID.ToLowerInvariant() == eachInSessionMSI.ToLowerInvariant())
                            {
                                break;
                            }
                        }
                    }

                    //update the attribute with value obtained above
                    if (xInstallGlobal.Attribute("globalWindowsInstallerGuids") == null)
                    {
                        
                        // The merged list replaces any GUID attribute already on the request's
                        // InstallGlobal element.
                        xInstallGlobal.Add(new XAttribute("globalWindowsInstallerGuids", sb.ToString()));                       
                    }
                    else
                    {
                        xInstallGlobal.Attribute("globalWindowsInstallerGuids").SetValue(sb.ToString());
                    }
               
                    var attributes = xInstallGlobal.Attributes();
                    var attributes2 = tempBrokerFromPreviousXML.Attributes();

                    if ( attributes2 != null && attributes != null)
                    {
                        // Carries over settings recorded by earlier installs that this request
                        // does not set; attributes this request already has keep its values.
                        foreach (XAttribute attrINSide in attributes2)
                        {
                            if (xInstallGlobal.Attribute(attrINSide.Name) == null)
                            {
                                xInstallGlobal.Add(new XAttribute(attrINSide.Name, attrINSide.Value));
                            }
                        }
                    }

                    // Removes every old InstallGlobal, so the saved file ends up with exactly one.
                    xParent.Descendants("InstallGlobal").Remove();
                    // The file is deleted before saving the rebuilt document; Save below writes it
                    // again.
                    File.Delete(installInfoFile);
                    // xInstallGlobal already belongs to the client request, so Add stores a copy
                    // under InstallInfo and the request keeps its element.
                    xParent.Add(xInstallGlobal);

                    xDoc.Save(installInfoFile);
                }
                else
                {
                    // First install in this folder: this job's GUIDs become the whole list.
                    XAttribute windowsInstallerGuid = new XAttribute("globalWindowsInstallerGuids", this.newMSIGuids.ToString());
                    
                    xInstallGlobal.Add(windowsInstallerGuid);

                    //9.44 TFS10528, follow other logging format and write the installinfo to a XElement first.
                    XElement xInstallInfo = new XElement("InstallInfo",xInstallGlobal);
                    // Creates InstallInfo.xml with root InstallInfo holding a copy of
                    // InstallGlobal plus the GUID attribute.
                    xInstallInfo.Save(installInfoFile);

                    GlobalLog.Log(this, GlobalLog.LogLevel.Fine,
                    "In ConfigUninstallInformation()");
                }
            }
            catch (Exception e)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error,
                    string.Format("Writing InstallInfoFile {0} has exception: {1}.", installInfoFile, e));
            }



            }
            catch (Exception e)
            {
                // Errors come back as text; DoJob logs a non-empty result and carries on.
                return String.Format("Exception is {0}", e);
            }
            // Empty string is the success value that DoJob tests with IsNullOrEmpty.
            return String.Empty;
        }

        /// <summary>
        /// copy file and folder into progam file folder, 
        /// </summary>
        /// <returns></returns>
        private string CopyUninstFilesAndFolders( string uninstFolder,  bool copySetupFile, bool copyUninstallFile )
        {
            // Once-per-process guard; after a full copy every later call is a no-op.
            if (UninstFilesCopied == true)
                return String.Empty;

            // Source of the support files; the folders below are resolved relative to it.
            string broker_setup_path = GetGlobalProperty("globalSetupPath", "");
            string UninstallrDirName = GetGlobalProperty("globalProgramFileFolder", @"C:\Program Files\Zallanex Electric\IONEEM");
            string appLanguage = GetGlobalProperty("globalApplicationLanguage", "en-US");

            DirectoryInfo ImageDir;
            DirectoryInfo WebResourceDir;
            DirectoryInfo LocalizationResourceDir = null;
            DirectoryInfo HelpFileDir;

            //1, create directory 
            try
            {
                UninstDir = Directory.CreateDirectory(UninstallrDirName + uninstFolder);
                ImageDir = Directory.CreateDirectory(UninstallrDirName + uninstFolder + "\\Images");
                WebResourceDir = Directory.CreateDirectory(UninstallrDirName + uninstFolder + "\\BrokerFragments");
                // An unknown culture name throws here and ends the method with the folder-creation
                // error text, before any file is copied.
                CultureInfo ci = new CultureInfo(appLanguage);
                appLanguage=ci.Name;
                // Picks the localized folder: with "fr-CA" and no "fr-CA" folder in the setup
                // path, the language falls back to "fr". A neutral culture keeps its own name.
                if (!Directory.Exists(broker_setup_path + "\\" + appLanguage) && !ci.IsNeutralCulture)
                {
                   appLanguage=ci.TwoLetterISOLanguageName;
                }
                if (Directory.Exists(broker_setup_path + "\\" +appLanguage ))
                {
                   // The localized target folder is created only when the matching source folder
                   // exists; otherwise no localized files are copied.
                   LocalizationResourceDir = Directory.CreateDirectory(UninstallrDirName + uninstFolder +"\\" +appLanguage);
                }
                HelpFileDir = Directory.CreateDirectory(UninstallrDirName+uninstFolder + @"\Help");
            }
            catch (Exception e)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error,
                    @"Cannot create Uninst Folder, Exception is " + e);

                // UninstFilesCopied stays false, so a later call retries the whole copy.
                return "Cannot create Uninst Folder, check log";
            }
   
            //2, copy commonly used dll, exe and xml
            DirectoryInfo setupPath = new DirectoryInfo(broker_setup_path);
            // Source folders mirror the target subfolders created above: Images, BrokerFragments,
            // the language folder and Help.
            DirectoryInfo Imageres = new DirectoryInfo(broker_setup_path + "\\" + "Images");
            DirectoryInfo BrokerRes = new DirectoryInfo(broker_setup_path + "\\" + "BrokerFragments");
            DirectoryInfo LocalizationRes = new DirectoryInfo(broker_setup_path + "\\" + appLanguage);
            DirectoryInfo HelpFile= new DirectoryInfo(broker_setup_path + "\\Help");

            GlobalLog.Log(this, GlobalLog.LogLevel.Fine, @"Copying uninstall files and directories");
            // Each pattern is copied independently; a missing file or folder is logged as a
            // warning and the rest still copy.
            CopyFiles(setupPath, UninstDir, @"*.dll");
            CopyFiles(setupPath, UninstDir, @"UninstallLauncher.exe");
            CopyFiles(setupPath, UninstDir, @"*.xml");


            // Setup.exe and its help page are copied only when the setup copy is enabled, matching
            // the ModifyPath choice in the registry.
            if (copySetupFile == true)
            {
                CopyFiles(setupPath, UninstDir, @"Setup.exe");
                CopyFiles(HelpFile, HelpFileDir, @"default.htm");
            }
            if (copyUninstallFile == true )
            {
                CopyFiles(setupPath, UninstDir, @"Uninstall.exe");
            }

            // 9.2.12 - copy LogViewer
            CopyFiles(setupPath, UninstDir, @"LogViewer.exe");

            CopyFiles(setupPath, UninstDir, @"Uninst.ico");
            CopyFiles(Imageres, ImageDir, @"*.*");
            CopyFiles(BrokerRes, WebResourceDir, @"*.*"); //TFS17907

            // Null when no localized source folder was found during folder creation.
            if (LocalizationResourceDir != null)
            {
                CopyFiles(LocalizationRes, LocalizationResourceDir, @"*.*"); //TFS21780 9.73 2/6/2011
            }
            CopyFiles(setupPath, UninstDir, @"UIStyle.xaml");

            // Set even if individual files failed to copy, since those failures were only logged.
            UninstFilesCopied = true;
            return String.Empty;
        }

        /// <summary>Copies one or more files from the wifs version of the dir to the local dir</summary>
        /// <param name="setupDirectory">where the files will be copied from</param>
        /// <param name="uninstDirectory">where the files will be copied to</param>
        /// <param name="filePattern">a pattern matching wildcard such as "*.jpg"</param>
        static void CopyFiles(DirectoryInfo setupDirectory, DirectoryInfo uninstDirectory, string filePattern)
        {
            // A missing source folder is a warning, not an error, and nothing is copied.
            if (!setupDirectory.Exists)
            {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, "LaunchMsiRequest.CopyFiles: Directory [{0}] does not exist",setupDirectory.FullName);
                return;
            }

            // GetFilesFromDirectory never returns null, so an error there simply copies nothing.
            foreach (FileInfo file in GetFilesFromDirectory(setupDirectory, filePattern))
            {
                //copy each file found
                CopySingleFile(uninstDirectory, file);
            }
        }

        /// <summary>Finds all files in a directory that match the supplied pattern</summary>
        /// <param name="directoryInfo">a directory containing zero or more files</param>
        /// <param name="filePattern">a pattern matching wildcard such as "*.jpg"</param>
        /// <returns>the files which matched</returns>
        static FileInfo[] GetFilesFromDirectory(DirectoryInfo directoryInfo, string filePattern)
        {
            try
            {
                // Searches only the top level of the folder; subfolders are not copied.
                FileInfo[] files = directoryInfo.GetFiles(filePattern);

                // Zero matches is logged but still returns the empty array.
                if (!files.Any())
                {
                    GlobalLog.Log(GlobalLog.LogLevel.Warning,
                        @"LaunchMsiRequest.GetFilesFromDirectory: Cannot find any file matching {0} in directory {1}", 
                        filePattern, directoryInfo.FullName);
                }

                return files;
            }
            catch(Exception exception)
            {
                GlobalLog.LogError(exception, @"LaunchMsiRequest.GetFilesFromDirectory encountered a problem while looking for files matching {0} in directory {1}", filePattern, directoryInfo.FullName);
                // Errors are logged and turned into an empty array so callers need no null check.
                return new FileInfo[0];
            }
        }

        /// <summary>copies a single file to the destination directory</summary>
        /// <param name="targetDirectory">the file will be copied to this dir, including when an old copy of the file exists there</param>
        /// <param name="file">the file to be copied</param>
        static void CopySingleFile(DirectoryInfo targetDirectory, FileInfo file)
        {
            // A failure is logged and swallowed, so one locked or missing file does not stop the
            // other copies.
            try
            {
                //copy method will ensure old file is replaced
                string targetFilePath = Path.Combine(targetDirectory.FullName, file.Name);

                //ensure we the file does not have read only attribute in target folder
                if (File.Exists(targetFilePath))
                    File.SetAttributes(targetFilePath, FileAttributes.Normal);

                // Overwrite is allowed; the read-only attribute is cleared first because CopyTo
                // with overwrite fails on a read-only target.
                file.CopyTo(targetFilePath, true);
            }
            catch (Exception exception)
            {
                GlobalLog.LogError(exception,
                    @"LaunchMsiRequest.CopySingleFile encountered a problem while coping {0} to {1}",
                     file.FullName, targetDirectory.FullName);
            }
        }


        /// <summary>
        /// Builds a text of PROPERTY="value" pairs, each with a leading space, e.g. "
        /// INSTALLDIR=\"D:\App\" LANG=\"fr\"". An empty string means no CommandLine element.
        /// </summary>
        private string GetCommandLine(XElement xMsiFile)
        {
            // A non-empty OverrideCommand is returned verbatim, bypassing conditions and
            // placeholder replacement.
            if ((xMsiFile.Element("OverrideCommand") != null) && (xMsiFile.Element("OverrideCommand").Value != string.Empty))
            {
                //This is dangerous
                string OverrideMsiCommand = xMsiFile.Element("OverrideCommand").Value;

                GlobalLog.Log(GlobalLog.LogLevel.Warning, "Warning: OverrideCommand is used. Attach the xMsiFile", xMsiFile);
                return OverrideMsiCommand;
            }
            string msiCommand = string.Empty;
            XElement xCommandLine = xMsiFile.Element("CommandLine");

            if (xCommandLine == null)
            {
                return msiCommand;
            }

            // Resolves placeholders in parameter values against the client request.
            XmlVariableLookup xv = new XmlVariableLookup(this.ClientRequestElement);

            // Each child element's name is the property name and the element itself describes its
            // value.
            foreach (XElement each_parameter in xCommandLine.Elements())
            {
                // Each Condition whose global property equals its Value attribute contributes its
                // text, so several matching Conditions append the same property several times.
                foreach (XElement each_condition in each_parameter.Elements("Condition"))
                {
                    // A missing GlobalProp or Value attribute throws here; DoJob then stops the
                    // job.
                    string matchProperty = each_condition.Attribute("GlobalProp").Value;
                    string matchValue = each_condition.Attribute("Value").Value;

                    // Compared case-sensitively; an unset global property reads as empty.
                    if (GetGlobalProperty(matchProperty, string.Empty) == matchValue)
                    {
                        string replacedParameterValue = each_condition.Value.Trim();
                        // A parameter is added only when placeholder replacement succeeds;
                        // otherwise it is left out of the command.
                        if (xv.ReplacePlaceHolders(ref replacedParameterValue))
                        {
                            msiCommand += string.Format(" {0}=\"{1}\"", each_parameter.Name, replacedParameterValue);
                        }
                    }
                }

                // Parameters with any Condition child are handled only by the loop above, never as
                // plain values.
                if (each_parameter.Elements("Condition").Count() == 0 && each_parameter.Value != null)
                {
                    //just a normal parameter
                    string replacedParameterValue = each_parameter.Value.Trim();
                    // Example: <LANG>fr</LANG> adds " LANG=\"fr\"".
                    if (xv.ReplacePlaceHolders(ref replacedParameterValue))
                    {
                        msiCommand += string.Format(" {0}=\"{1}\"", each_parameter.Name, replacedParameterValue);
                    }
                }

            }

            return msiCommand;
        }

        /// <summary>
        /// start to listen events from Msi Launcher 
        /// </summary>
        private void SetEventHandler()
        {
            // The events are static on MsiLauncher, so the handlers receive events from any
            // launcher instance while subscribed.
            MsiLauncher.UnhandledMessageReceived += new Installer.Msi.MsiLauncher.UnhandledMessageReceivedHandler(UnhandledMessageReceivedHandler);
            MsiLauncher.MessageReceived += new Installer.Msi.MsiLauncher.MessageReceivedHandler(MessageReceivedHandler);
            MsiLauncher.actionEvent += new Installer.Msi.MsiLauncher.ActionMessageEventHandler(ActionMessageEventHandler);
            MsiLauncher.actionStartEvent += new Installer.Msi.MsiLauncher.ActionStartEventHandler(ActionStartEventHandler);
            MsiLauncher.resetProgressBarEvent += new Installer.Msi.MsiLauncher.ResetProgressBarEventHandler(ResetProgressBarEventHandler);
            MsiLauncher.progressReportEvent += new Installer.Msi.MsiLauncher.ProgressReportEventHandler(ProgressReportEventHandler);
            MsiLauncher.ProgressDotEvent += new Installer.Msi.MsiLauncher.ProgressDotEventHandler(ProgressDotEventHandler);
            MsiLauncher.ProgressBarCompleteEvent += new Installer.Msi.MsiLauncher.ProgressBarCompleteEventHandler(ProgressBarCompleteEventHandler);
            MsiLauncher.InstallCompletedEvent += new Installer.Msi.MsiLauncher.InstallCompletedEventHandler(InstallCompletedEventHandler);
            MsiLauncher.MsiMessageBoxEvent += new Installer.Msi.MsiLauncher.MsiMessageBoxEventHandler(MsiLauncher_MsiMessageBoxEvent);
            MsiLauncher.InstallInitializeEvent += new Installer.Msi.MsiLauncher.InstallInitializeEventHandler(MsiLauncher_InstallInitializeEvent);
            MsiLauncher.InstallTerminiateEvent += new Installer.Msi.MsiLauncher.InstallTerminateEventHandler(MsiLauncher_InstallTerminiateEvent);
        }

        /// <summary>
        /// Stop the listen events
        /// </summary>
        private void ClearEventHandler()
        {
            // Removing a freshly created delegate works because delegates compare equal by target
            // object and method.
            MsiLauncher.UnhandledMessageReceived -= new Installer.Msi.MsiLauncher.UnhandledMessageReceivedHandler(UnhandledMessageReceivedHandler);
            MsiLauncher.MessageReceived -= new Installer.Msi.MsiLauncher.MessageReceivedHandler(MessageReceivedHandler);
            MsiLauncher.actionEvent -= new Installer.Msi.MsiLauncher.ActionMessageEventHandler(ActionMessageEventHandler);
            MsiLauncher.actionStartEvent -= new Installer.Msi.MsiLauncher.ActionStartEventHandler(ActionStartEventHandler);
            MsiLauncher.resetProgressBarEvent -= new Installer.Msi.MsiLauncher.ResetProgressBarEventHandler(ResetProgressBarEventHandler);
            MsiLauncher.progressReportEvent -= new Installer.Msi.MsiLauncher.ProgressReportEventHandler(ProgressReportEventHandler);
            MsiLauncher.ProgressDotEvent -= new Installer.Msi.MsiLauncher.ProgressDotEventHandler(ProgressDotEventHandler);
            MsiLauncher.ProgressBarCompleteEvent -= new Installer.Msi.MsiLauncher.ProgressBarCompleteEventHandler(ProgressBarCompleteEventHandler);
            MsiLauncher.InstallCompletedEvent -= new Installer.Msi.MsiLauncher.InstallCompletedEventHandler(InstallCompletedEventHandler);
            MsiLauncher.MsiMessageBoxEvent -= new Installer.Msi.MsiLauncher.MsiMessageBoxEventHandler(MsiLauncher_MsiMessageBoxEvent);
            MsiLauncher.InstallInitializeEvent -= new Installer.Msi.MsiLauncher.InstallInitializeEventHandler(MsiLauncher_InstallInitializeEvent);
            MsiLauncher.InstallTerminiateEvent -= new Installer.Msi.MsiLauncher.InstallTerminateEventHandler(MsiLauncher_InstallTerminiateEvent);

        }

        delegate void UpdateStatusTextDelegate(string message);

        #region EventHandler
        /// <summary>
        /// Unhandled launcher messages are only logged at debug level.
        /// </summary>
        private void UnhandledMessageReceivedHandler(object sender, Installer.Msi.MsiLauncher.EventMessageArgs args)
        {
            GlobalLog.Log(GlobalLog.LogLevel.Debug, @"Warning! Unhandled MSI message: {0}", args.content);
        }

        private void MessageReceivedHandler(object sender, Installer.Msi.MsiLauncher.EventMessageArgs args)
        {
        }

        private void ActionMessageEventHandler(object sender, Installer.Msi.MsiLauncher.EventMessageArgs args)
        {
        }

        private void ActionStartEventHandler(object sender, Installer.Msi.MsiLauncher.EventMessageArgs args)
        {
            // The text of the starting install action becomes the progress text.
            this.ProgressInfoText = args.content;
            FireProgressInfoTextChangedEvent();
        }

        private void ResetProgressBarEventHandler(object sender, Installer.Msi.MsiLauncher.ResetProgressBarEventArgs args)
        {
            // A forward reset starts the count at 0, a backward one at totalTicks, e.g. backward
            // with 200 ticks starts at 200.
            int currentProgress = (args.direction == Installer.Msi.MsiLauncher.ResetProgressBarEventArgs.Direction.directionForward) ? 0 : args.totalTicks;
            // The "please wait" form leaves the step counters as they are, and IsDeterminate makes
            // later progress reports be dropped until a reset of the other form.
            if (args.displayInfo == Installer.Msi.MsiLauncher.ResetProgressBarEventArgs.DisplayInfo.displayPleaseWait)
            {
                IsDeterminate = true;
                FireProgressTotalChangeEvent();
            }
            else
            {
                // Other resets restart the step count and enable progress reports.
                IsDeterminate = false;
                CurrentProgressStep = currentProgress;
                TotalNumberOfProgressSteps = args.totalTicks;
                FireProgressTotalChangeEvent();                
            }

        }

        /// <summary>
        /// Forwards the launcher's step and tick total unless a "please wait" reset is active.
        /// </summary>
        private void ProgressReportEventHandler(object sender, Installer.Msi.MsiLauncher.ProgressReportEventArgs args)
        {
            if (this.IsDeterminate)
                return;

            CurrentProgressStep = args.progress;
            TotalNumberOfProgressSteps = args.totalTicks;
            FireProgressChangeEvent();
        }

        private void ProgressTextInfoEventHandler(object sender, Installer.Msi.MsiLauncher.ProgressTextInfoEventArgs args)
        {
        }

        private void ProgressDotEventHandler(object sender, EventArgs args)
        {
        }

        private void ProgressBarCompleteEventHandler(object sender, EventArgs args)
        {
        }

        /// <summary>
        /// Completion handler for each launched package; it must set IsInstallSuccess before
        /// signaling, since DoJob reads the flag as soon as WaitOne returns.
        /// </summary>
        private void InstallCompletedEventHandler(object sender, Installer.Msi.MsiLauncher.InstallCompletedEventArgs args)
        {
            //9.61 if install is completed, set to 100
            CurrentProgressStep = 100;
            TotalNumberOfProgressSteps = 100;

            // Success and success-with-reboot-required both count as success; any other code fails
            // the job.
            if (args.err != Msi.MsiError.Success && args.err != Msi.MsiError.SucessRebootRequired)
            {
                // A user exit gets the cancelled text; other failures show the error name after
                // the localized prefix.
                if (args.err == Msi.MsiError.InstallUserExit)
                {
                    ProgressInfoText = LocalizationString.GetGeneralString("FileInstallCancelled");                    
                }
                else
                {
                    ProgressInfoText = LocalizationString.GetGeneralString("InstallCompletedWith")+ args.err.ToString();
                }
                IsInstallSuccess=false;
            }
            else
            {
                IsInstallSuccess=true;
                ProgressInfoText = LocalizationString.GetGeneralString("FileCopyStepCompletedSuccessfully");
            }
            FireProgressInfoTextChangedEvent();
            FireProgressChangeEvent();
            // Releases DoJob's WaitOne for this package.
            waitHandle.Set();

        }

        /// <summary>
        /// Turns an installer message box into a query element and blocks this event thread until
        /// QueryAndWait returns; the reply is not used here.
        /// </summary>
        private void MsiLauncher_MsiMessageBoxEvent(object sender, Installer.Msi.MsiLauncher.MsiMessageBoxEventArgs args)
        {
            var qrFromMsiLauncher =
             new XElement("QueryFromMsiLauncherRequest",
                 new XElement("buttons", args.buttons.ToString()),
                 new XElement("icon", args.icon.ToString()),
                 new XElement("messageBoxLevel", args.messageBoxLevel.ToString()),
                 new XElement("messageString", args.messageString));

            QueryAndWait(qrFromMsiLauncher);  //Returns the answer

        }

        /// <summary>
        /// Shows the localized initializing text when the launcher reports its initialize event.
        /// </summary>
        private void MsiLauncher_InstallInitializeEvent(object sender, EventArgs args)
        {
            //18260 9.62
            ProgressInfoText = LocalizationString.GetGeneralString("FileCopyInitializing");
            FireProgressInfoTextChangedEvent();
        }

        /// <summary>
        /// Shows the localized completing text when the launcher reports its terminate event.
        /// </summary>
        private void MsiLauncher_InstallTerminiateEvent(object sender, EventArgs args)
        {
            //18260 9.62
            ProgressInfoText = LocalizationString.GetGeneralString("FileCopyStepCompleting");
            FireProgressInfoTextChangedEvent();
        }
        #endregion

    }

}
