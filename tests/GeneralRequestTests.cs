/*
 * Runs Methods requests whose steps name extension methods by library and class. It checks how a
 * step's result passes, fails or warns the request, how results reach VariableStore and later
 * steps through global properties, how a failed library load is handled, and that a logged error
 * affects only its own request. LegacyStep is a method class loaded from this test assembly to
 * write an error through the legacy log.
 */
using System.Xml.Linq;
using Installer.InstallerUtil;
using InstallTools;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    public class GeneralRequestTests : TestEnvironment
    {
        /// <summary>
        /// Every step targets the same extension class; content supplies the step's extra
        /// attributes and its argument elements.
        /// </summary>
        private static XElement ExtensionMethod(string name, params object[] content)
        {
            return new XElement(name, new XAttribute("Library", "InstallerExtension"),
                new XAttribute("Class", "Installer.Extension.CumulativeUpdatesExtension"), content);
        }

        private static Request RunMethods(XElement client, params XElement[] methods)
        {
            return RunMethods(client, null, methods);
        }

        /// <summary>
        /// All steps go into a single Method element inside one Request named Methods, so they run
        /// in order within one request.
        /// </summary>
        private static Request RunMethods(XElement client, System.Action<Request> beforeRun, params XElement[] methods)
        {
            return Broker.Run(client, new XElement("Request", new XAttribute("Name", "Methods"), new XElement("Method", methods)), beforeRun);
        }

        /// <summary>
        /// Writes ProductVersion under the product-info key that CheckForAllowedVersions is
        /// expected to read, creating the key if needed.
        /// </summary>
        private static void RegisterProductVersion(string version)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Interop.PMLProductInfo.ProductInfo.RegistryKey))
                key.SetValue("ProductVersion", version);
        }

        [Fact]
        public void AllowedVersionsCheckPassesOrFailsTheRequest()
        {
            RegisterProductVersion("6");
            XElement check = ExtensionMethod("CheckForAllowedVersions", new XAttribute("UIMessageOnFail", "Version not allowed"),
                new XElement("versionsAllowed", "5.1|6.0"));
            // A copy is passed because check itself is edited and reused for the next runs.
            Assert.Equal(RequestResultState.Successful, RunMethods(Broker.Client(), new XElement(check)).RequestResult.Result);
            // The registered 6 is expected to match both 6.0 in the first list and 6 in this one,
            // so the comparison is not a plain string match.
            check.Element("versionsAllowed").Value = "5|6";
            Assert.Equal(RequestResultState.Successful, RunMethods(Broker.Client(), new XElement(check)).RequestResult.Result);

            // 7.2.1 is in neither list, so the request must fail with the UIMessageOnFail text as
            // its reason.
            RegisterProductVersion("7.2.1");
            RequestResult failed = RunMethods(Broker.Client(), new XElement(check)).RequestResult;
            Assert.Equal(RequestResultState.Fail, failed.Result);
            Assert.Equal("Version not allowed", failed.Reason);

            check.SetAttributeValue("TreatFailAsWarning", "yes");
            // With TreatFailAsWarning set to yes, the same failing check is expected to leave the
            // request at Warning instead of Fail.
            Assert.Equal(RequestResultState.Warning, RunMethods(Broker.Client(), check).RequestResult.Result);
        }

        [Fact]
        public void ResultsReachVariableStoreAndTheNextMethod()
        {
            XElement client = Broker.Client(new XAttribute("globalSetupType", "Upgrade"));
            var progress = new System.Collections.Generic.List<string>();
            // Each progress event is recorded as current step over total, read from the request at
            // the moment the event fires.
            Request request = RunMethods(client, created => created.ProgressChangeEvent += (sender, args) =>
                    progress.Add(created.CurrentProgressStep + "/" + created.TotalNumberOfProgressSteps),
                ExtensionMethod("CheckForAllowedSetupTypes", new XAttribute("SetVariable", "setupTypeAllowed"),
                    new XElement("setupTypesAllowed", "Install|Upgrade"), new XElement("currentSetupType", "@globalSetupType/@")),
                ExtensionMethod("ExtensionSetStringPropertyValue", new XAttribute("SetReturnProperty", "globalHome"),
                    new XElement("inValue", "%HOME%/@globalSetupType/@")),
                ExtensionMethod("ExtensionFailIfValueIsFalse", new XElement("value", "TRUE")),
                ExtensionMethod("ExtensionFailIfValueIsTrue", new XElement("value", "@globalHome/@")));

            Assert.Equal("True", VariableStore.Instance["setupTypeAllowed"]);
            string home = System.Environment.GetEnvironmentVariable("HOME") + "/Upgrade";
            Assert.Equal(home, client.Element("InstallGlobal").Attribute("globalHome").Value);
            Assert.Equal(RequestResultState.Successful, request.RequestResult.Result);
            // For four steps, the expected sequence is 0 through 4 one step at a time, then a
            // final 100, while the total stays 4.
            Assert.Equal(new[] { "0/4", "1/4", "2/4", "3/4", "4/4", "100/4" }, progress);
        }

        [Fact]
        public void FailedLoadIsTriedAgainNotServedByTheEarlierClass()
        {
            // MethodHandler is used directly, without a request, so ExecuteMethod's raw return
            // value can be checked.
            var handler = new MethodHandler(Broker.Client());
            XElement check = ExtensionMethod("CheckForAllowedSetupTypes", new XElement("setupTypesAllowed", "Install"), new XElement("currentSetupType", "Install"));
            Assert.Equal(true, handler.ExecuteMethod(check));
            check.SetAttributeValue("Library", "NoSuchLibrary");
            // After Library is switched to one that does not exist, the call is expected to return
            // null instead of reusing the class loaded by the first call, and to return null again
            // when repeated.
            Assert.Null(handler.ExecuteMethod(check));
            Assert.Null(handler.ExecuteMethod(check));
        }

        [Fact]
        public void LoggedErrorFailsThisRequestOnly()
        {
            // Library Installer.Tests loads LegacyStep from this test assembly, and msg becomes
            // LogError's argument.
            XElement legacyLog = new XElement("LogError", new XAttribute("Library", "Installer.Tests"),
                new XAttribute("Class", typeof(LegacyStep).FullName), new XAttribute("UIMessageOnFail", "Setup step failed"),
                new XElement("msg", "broken"));
            RequestResult failed = RunMethods(Broker.Client(), legacyLog).RequestResult;
            Assert.Equal(RequestResultState.Fail, failed.Result);
            Assert.Equal("Setup step failed", failed.Reason);

            // A fresh request run after the failure is Successful, so the error logged earlier
            // must not carry over.
            RequestResult next = RunMethods(Broker.Client(), ExtensionMethod("CheckForAllowedSetupTypes",
                new XElement("setupTypesAllowed", "Install"), new XElement("currentSetupType", "Install"))).RequestResult;
            Assert.Equal(RequestResultState.Successful, next.Result);
        }
    }

    /// <summary>
    /// Its LogError writes msg to the legacy setup log with the flag set to true and still returns
    /// true, so any failure of the request comes from the logged error alone.
    /// </summary>
    public class LegacyStep
    {
        public bool LogError(string msg)
        {
            GlobalLog.LegacySetupLog(msg, true);
            return true;
        }
    }
}
