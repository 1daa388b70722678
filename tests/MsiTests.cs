/*
 * Drives the MSI launch, uninstall registration, uninstall and folder-removal requests against
 * HKLM and files under Scratch. Packages are small files that either start with
 * CompoundFileSignature or are all zeros. Tests watch the launcher through its static message,
 * progress and prompt events, and those that subscribe remove their handlers in finally because
 * the events outlive each request. Product names and GUIDs are random per run, so registry keys
 * left by one test don't match another's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Installer.InstallRequests;
using Installer.Msi;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    public class MsiTests : TestEnvironment
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private static readonly byte[] CompoundFileSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        /// <summary>
        /// Returns an upper-case GUID without braces; callers add the braces when they name
        /// uninstall keys.
        /// </summary>
        private static string NewGuid()
        {
            return Guid.NewGuid().ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Creates an uninstall key with a DisplayName, so the name counts as a registered product.
        /// </summary>
        private static void RegisterProduct(string keyName)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey + keyName))
                key.SetValue("DisplayName", keyName);
        }

        private static bool IsRegistered(string keyName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey + keyName))
                return key != null;
        }

        private string Package(string name, bool installerDatabase)
        {
            // Both kinds are 72 bytes: the signature followed by 64 zero bytes, or 72 zero bytes
            // without the signature.
            File.WriteAllBytes(Path.Combine(Scratch, name), installerDatabase ? CompoundFileSignature.Concat(new byte[64]).ToArray() : new byte[72]);
            return name;
        }

        private static XElement MsiFile(string guid, string name, params object[] content)
        {
            return new XElement("MsiFile", new XAttribute("ProductGUID", guid), new XAttribute("Name", name), content);
        }

        /// <summary>
        /// Sets the globals an install needs. Scratch is the source folder holding the packages,
        /// setup supplies the uninstall files, and program receives Uninst_ plus the product name.
        /// Product name, formal name and version fill the uninstall entry.
        /// </summary>
        private XElement Client(string product)
        {
            return Broker.Client(new XAttribute("globalAction", "Install"), new XAttribute("globalSRCDIR", Scratch),
                new XAttribute("globalSetupPath", Path.Combine(Scratch, "setup")), new XAttribute("globalInstallProductName", product),
                new XAttribute("globalBrandProductFormalName", product + " Suite"), new XAttribute("globalDisplayVersion", "7.2.0"),
                new XAttribute("globalProgramFileFolder", Path.Combine(Scratch, "program")), new XAttribute("globalEdition", "Full"));
        }

        private static Request RunAnsweringPrompts(XElement client, XElement request, List<string> prompts)
        {
            // Unlike Broker.Run, every query is treated as a message-box prompt: its messageString
            // is recorded and OK is clicked. The job runs without checking IsApplicable.
            Request created = Installer.InstallRequests.RequestFactory.Create(client, request, 1);
            created.QueryAndWaitChangeEvent += (sender, args) =>
            {
                prompts.Add(args.QueryRequest.xQuery.Element("messageString").Value);
                MsiLauncher.UserClickButtonInMessageBox(MsiLauncher.MsiMessageBoxEventArgs.MessageBoxResult.OK);
            };
            created.DoJobExceptionHandler();
            return created;
        }

        [Fact]
        public void InstallSkipsRegisteredAndExcludedPackagesAndRegistersForUninstall()
        {
            // The uninstall registration runs once per process, as the setup program runs once:
            // start this run as a new process would.
            foreach (string flag in new[] { "UninstRegKeyConfigured", "UninstFilesCopied" })
                typeof(LaunchMsiRequest).GetField(flag, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // registered already has an uninstall key, excluded will be ruled out by a condition,
            // and installed is the only package expected to start.
            string registered = NewGuid(), excluded = NewGuid(), installed = NewGuid(), product = "Product" + NewGuid().Substring(0, 8);
            RegisterProduct("{" + registered + "}");
            Directory.CreateDirectory(Path.Combine(Scratch, "setup", "Images"));
            File.WriteAllText(Path.Combine(Scratch, "setup", "UninstallLauncher.exe"), "launcher");
            File.WriteAllText(Path.Combine(Scratch, "setup", "Images", "logo.png"), "logo");
            // The first run with this product name creates the uninstall entry and the Uninst_
            // folder.
            XElement client = Client(product);
            var started = new List<string>();
            MsiLauncher.MessageReceivedHandler onMessage = (sender, args) => { if (args.content.StartsWith("Starting")) started.Add(args.content); };
            MsiLauncher.MessageReceived += onMessage;
            try
            {
                Request request = Broker.Run(client, new XElement("LaunchMsiRequest", new XAttribute("Name", "Install"),
                    new XAttribute("Library", "Installer"), new XAttribute("Class", "Installer.InstallRequests.LaunchMsiRequest"),
                    MsiFile(registered, Package("old.msi", true)),
                    MsiFile(excluded, Package("excluded.msi", true), new XElement("ConditionFalse", new XElement("globalEdition", "Demo|Full"))),
                    MsiFile(installed, Package("new.msi", true))));
                Assert.Equal(RequestResultState.Successful, request.RequestResult.Result);
            }
            finally
            {
                MsiLauncher.MessageReceived -= onMessage;
            }

            // Exactly one Starting message is expected, and it names new.msi.
            Assert.Single(started);
            Assert.Contains("new.msi", started[0]);
            using (RegistryKey entry = Registry.LocalMachine.OpenSubKey(UninstallKey + product))
            {
                Assert.Equal(product + " Suite", entry.GetValue("DisplayName"));
                Assert.Equal("7.2.0", entry.GetValue("DisplayVersion"));
                // Completed is written as the integer 1, and InstallDate as a string of digits
                // only.
                Assert.Equal(1, entry.GetValue("Completed"));
                Assert.Matches("^[0-9]+$", (string)entry.GetValue("InstallDate"));
            }
            string uninstallFolder = Path.Combine(Scratch, "program", "Uninst_" + product);
            Assert.True(File.Exists(Path.Combine(uninstallFolder, "UninstallLauncher.exe")));
            Assert.True(File.Exists(Path.Combine(uninstallFolder, "Images", "logo.png")));
            XElement info = XElement.Load(Path.Combine(uninstallFolder, "InstallInfo.xml"));
            // All three GUIDs are expected in package order, skipped ones included, without
            // braces.
            Assert.Equal(registered + ";" + excluded + ";" + installed, info.Element("InstallGlobal").Attribute("globalWindowsInstallerGuids").Value);

            // A second run lists its own packages first, then those recorded before.
            string another = NewGuid();
            XElement secondClient = Client(product);
            // installed is given in lower case, and new.msi still exists from the first run. The
            // merged list holds it once, in the new case, so the earlier upper-case entry is
            // matched regardless of case and dropped from the old part.
            Broker.Run(secondClient, new XElement("LaunchMsiRequest", new XAttribute("Name", "Install again"),
                new XAttribute("Library", "Installer"), new XAttribute("Class", "Installer.InstallRequests.LaunchMsiRequest"),
                MsiFile(another, Package("another.msi", true)), MsiFile(installed.ToLowerInvariant(), "new.msi")));
            info = XElement.Load(Path.Combine(uninstallFolder, "InstallInfo.xml"));
            Assert.Equal(another + ";" + installed.ToLowerInvariant() + ";" + registered + ";" + excluded,
                info.Element("InstallGlobal").Attribute("globalWindowsInstallerGuids").Value);
        }

        [Fact]
        public void PackageThatIsNoInstallerDatabasePromptsAndStopsTheInstall()
        {
            var started = new List<string>();
            var prompts = new List<string>();
            // A request that succeeded before keeps no handler on the launcher: the next prompt is raised once.
            RunAnsweringPrompts(Client("Broken"), new XElement("LaunchMsiRequest", new XAttribute("Name", "Install first"),
                new XAttribute("Library", "Installer"), new XAttribute("Class", "Installer.InstallRequests.LaunchMsiRequest"),
                MsiFile(NewGuid(), Package("first.msi", true))), prompts);
            MsiLauncher.MessageReceivedHandler onMessage = (sender, args) => { if (args.content.StartsWith("Starting")) started.Add(args.content); };
            MsiLauncher.MessageReceived += onMessage;
            Request request;
            try
            {
                request = RunAnsweringPrompts(Client("Broken"), new XElement("LaunchMsiRequest", new XAttribute("Name", "Install"),
                    new XAttribute("Library", "Installer"), new XAttribute("Class", "Installer.InstallRequests.LaunchMsiRequest"),
                    MsiFile(NewGuid(), Package("broken.msi", false)), MsiFile(NewGuid(), Package("later.msi", true))), prompts);
            }
            finally
            {
                MsiLauncher.MessageReceived -= onMessage;
            }

            Assert.Equal(RequestResultState.Fail, request.RequestResult.Result);
            // One prompt naming broken.msi is expected, and broken.msi is the only package with a
            // Starting message; later.msi gets none.
            Assert.Contains("broken.msi", Assert.Single(prompts));
            Assert.Contains("broken.msi", Assert.Single(started));
        }

        [Fact]
        public void ProgressRunsFromTheResetToTheTotal()
        {
            var reports = new List<string>();
            int completed = 0;
            MsiLauncher.ProgressReportEventHandler onProgress = (sender, args) => reports.Add(args.progress + "/" + args.totalTicks);
            MsiLauncher.ProgressBarCompleteEventHandler onComplete = (sender, args) => completed++;
            MsiLauncher.progressReportEvent += onProgress;
            MsiLauncher.ProgressBarCompleteEvent += onComplete;
            try
            {
                Broker.Run(Client("Progress"), new XElement("LaunchMsiRequest", new XAttribute("Name", "Install"),
                    new XAttribute("Library", "Installer"), new XAttribute("Class", "Installer.InstallRequests.LaunchMsiRequest"),
                    MsiFile(NewGuid(), Package("progress.msi", true))));
            }
            finally
            {
                MsiLauncher.progressReportEvent -= onProgress;
                MsiLauncher.ProgressBarCompleteEvent -= onComplete;
            }

            // For one package, the expected reports climb in steps of 10 out of 100 up to 90, then
            // end with 0/0, and exactly one completion event fires.
            Assert.Equal(new[] { "0/100", "10/100", "20/100", "30/100", "40/100", "50/100", "60/100", "70/100", "80/100", "90/100", "0/0" }, reports);
            Assert.Equal(1, completed);
        }

        [Fact]
        public void UninstallRemovesRegisteredProductsAndTheProductEntry()
        {
            // unknown is listed but never registered, and other is registered but not listed.
            string registered = NewGuid(), unknown = NewGuid(), other = NewGuid(), product = "Product" + NewGuid().Substring(0, 8);
            RegisterProduct("{" + registered + "}");
            RegisterProduct(product + "-legacy");
            RegisterProduct("{" + other + "}");
            RegisterProduct(product);

            // globalWindowsInstallerGuids mixes braceless GUIDs with a plain key name. The
            // registered GUID must go from its braced key and the name from its own key, while the
            // unregistered GUID must not fail the request.
            Request request = Broker.Run(Broker.Client(new XAttribute("globalAction", "Uninstall"),
                    new XAttribute("globalWindowsInstallerGuids", registered + ";" + unknown + ";" + product + "-legacy"),
                    new XAttribute("globalInstallProductName", product)),
                new XElement("ConfigureUninstallRequest", new XAttribute("Name", "Uninstall"),
                    new XAttribute("Library", "Installer"), new XAttribute("Class", "Installer.InstallRequests.ConfigureUninstallRequest")));

            Assert.Equal(RequestResultState.Successful, request.RequestResult.Result);
            Assert.False(IsRegistered("{" + registered + "}"));
            Assert.False(IsRegistered(product + "-legacy"));
            // The product's own entry, keyed by globalInstallProductName, is removed too, while
            // the unlisted other product stays.
            Assert.False(IsRegistered(product));
            Assert.True(IsRegistered("{" + other + "}"));
            using (RegistryKey policies = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\Installer"))
            {
                // The Windows Installer policy values Logging and
                // DisableAutomaticApplicationShutdown are expected to be absent after the
                // uninstall.
                Assert.Null(policies.GetValue("Logging"));
                Assert.Null(policies.GetValue("DisableAutomaticApplicationShutdown"));
            }
        }

        [Fact]
        public void UninstallFolderIsDeletedWithItsReadOnlyFiles()
        {
            string folder = Path.Combine(Scratch, "Uninst_Product");
            Directory.CreateDirectory(Path.Combine(folder, "Images"));
            File.WriteAllText(Path.Combine(folder, "Images", "logo.png"), "logo");
            // A read-only file in a subfolder must not keep the folder from being deleted.
            File.SetAttributes(Path.Combine(folder, "Images", "logo.png"), FileAttributes.ReadOnly);
            // The folder removed is globalProgramFileFolder joined with Uninst_ and
            // globalInstallProductName.
            XElement client = Broker.Client(new XAttribute("globalInstallProductName", "Product"), new XAttribute("globalProgramFileFolder", Scratch));
            XElement request = new XElement("RunUninstallRequest", new XAttribute("Name", "Remove folder"),
                new XAttribute("Library", "Installer"), new XAttribute("Class", "Installer.InstallRequests.RunUninstallRequest"));

            Assert.Equal(RequestResultState.Successful, Broker.Run(client, request).RequestResult.Result);
            Assert.False(Directory.Exists(folder));
            // A second run, with the folder already gone, must also succeed.
            Assert.Equal(RequestResultState.Successful, Broker.Run(client, new XElement(request)).RequestResult.Result);
        }
    }
}
