using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Installer;
using Installer.InstallRequests;
using Installer.Msi;

namespace Example
{
    /// <summary>
    /// Does the setup program's part: reads a broker request file, creates its requests, answers
    /// their queries, runs the applicable ones and prints their results. The setup media (the
    /// "media" folder beside the file) is copied to a new folder, which becomes globalSRCDIR and
    /// holds the install folder, so a run changes nothing beside the file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example.exe <broker request file>");
                return 2;
            }
            string brokerFile = Path.GetFullPath(args[0]);
            // Mono starts a bare "Msiexec.exe" only from the current directory: the stand-in is built
            // beside this program.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            XElement broker = XElement.Load(brokerFile);
            XElement installGlobal = broker.Element("InstallGlobal");

            string setupFolder = Path.Combine(Path.GetTempPath(), "installer-example-" + Guid.NewGuid().ToString("N"));
            CopyFolder(Path.Combine(Path.GetDirectoryName(brokerFile), "media"), setupFolder);
            installGlobal.SetAttributeValue("globalSRCDIR", setupFolder);
            installGlobal.SetAttributeValue("globalSetupPath", setupFolder);
            installGlobal.SetAttributeValue("globalProgramFileFolder", Path.Combine(setupFolder, "Program Files"));
            Console.WriteLine("Setup folder: " + setupFolder);

            int sequenceId = 0;
            foreach (XElement requestElement in broker.Elements("Request").ToList())
            {
                Request request = RequestFactory.Create(broker, requestElement, ++sequenceId);
                if (request == null)
                {
                    Console.WriteLine("Could not create request " + requestElement.Attribute("Name"));
                    continue;
                }
                if (!request.IsApplicable)
                {
                    Console.WriteLine("Skipped: {0} ({1}) not applicable: {2}", request.Name, sequenceId, request.ReasonForNotApplicable);
                    continue;
                }
                request.QueryAndWaitChangeEvent += (sender, query) => Answer(installGlobal, query.QueryRequest.xQuery);
                request.DoJobExceptionHandler();
                Console.WriteLine(request.RequestResult);
                if (request.RequestResult.ReturnData != null)
                    Console.WriteLine("  " + request.RequestResult.ReturnData.ToString(SaveOptions.DisableFormatting));
            }
            return 0;
        }

        private static void Answer(XElement installGlobal, XElement query)
        {
            if (query.Name == "SetGlobalProp")
            {
                foreach (XAttribute property in query.Attributes())
                    installGlobal.SetAttributeValue(property.Name, property.Value);
            }
            else if (query.Name == "QueryFromMsiLauncherRequest")
            {
                Console.WriteLine("Installer prompt ({0}): {1} -> OK", query.Element("messageBoxLevel").Value, query.Element("messageString").Value);
                MsiLauncher.UserClickButtonInMessageBox(MsiLauncher.MsiMessageBoxEventArgs.MessageBoxResult.OK);
            }
        }

        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(source))
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
        }
    }
}
