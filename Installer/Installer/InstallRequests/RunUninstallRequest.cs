/*
 * Removes the product's uninstall folder. It builds the folder path from two global properties,
 * resets the attributes on every file and folder beneath it, then deletes the whole tree. Any
 * failure is logged as a warning and the request still reports success.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Installer.InstallerUtil;

namespace Installer.InstallRequests {
    public class RunUninstallRequest : Request {

        private string _installProductName;
        private string _installDir;

        public RunUninstallRequest(XElement xmlRequest, XElement clientRequest, int sequenceId)
            : base(xmlRequest, clientRequest, sequenceId) {
        }


        public override void DoJob() {
            try {
                _installProductName = GetGlobalProperty("globalInstallProductName", "IONEEM");
                _installDir = GetGlobalProperty("globalProgramFileFolder", @"C:\Program Files\Zallanex Electric\IONEEM");
                // Example with the default values: C:\Program Files\Zallanex
                // Electric\IONEEM\Uninst_IONEEM.
                var uninstallFolderPath = _installDir + @"\Uninst_" + _installProductName;
                var diInfo = new DirectoryInfo(uninstallFolderPath);
                // A recursive Directory.Delete fails on read-only entries, so their attributes are
                // reset first.
                SetDirectoryNormalAttributes(diInfo);
                Directory.Delete(uninstallFolderPath, true);
            }
            catch (Exception e) {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, e, "UninstallConfig - Delete Uninst folder has encountered a problem");
            }
            // This line is outside the try, so success is reported even when the folder is missing
            // or could not be deleted.
            SetReturnElementSuccessful("Success");
        }

        private static void SetDirectoryNormalAttributes(FileSystemInfo fileSystemInfo) {

            try {
                // A failure here is logged and skips only this entry's subtree; the parent's loop
                // still visits its siblings.
                fileSystemInfo.Attributes = FileAttributes.Normal;
                DirectoryInfo di = fileSystemInfo as DirectoryInfo;
                if (di == null)
                    return;
                foreach (FileSystemInfo fsi in di.GetFileSystemInfos())
                    SetDirectoryNormalAttributes(fsi);
            }
            catch (Exception e) {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, e, "SetDirectoryNormalAttributes encountered a problem");
            }
        }
    }
}
