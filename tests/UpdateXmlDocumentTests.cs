/*
 * Runs UpdateXmlDocumentRequest through the broker against a config file in urn:app, checking each
 * edit operation and its error handling. Document writes a fresh file into the scratch folder,
 * Edit sends document and operations elements as a single request, and each test reloads the file
 * to see what changed. Operations run in the order given, so an earlier insert shifts the
 * positions that later XPaths count.
 */
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace Installer.Tests
{
    public class UpdateXmlDocumentTests : TestEnvironment
    {
        /// <summary>
        /// Every element of the test document is in this namespace, yet the XPaths name elements
        /// without a prefix, and the assertions expect them to match.
        /// </summary>
        private static readonly XNamespace App = "urn:app";

        /// <summary>
        /// Scratch is a new folder for each test instance, so each call writes an untouched copy.
        /// </summary>
        private string Document()
        {
            string path = Path.Combine(Scratch, "app.config");
            new XElement(App + "config", new XElement(App + "settings", new XAttribute("mode", "slow"), new XAttribute("legacy", "1"),
                new XElement(App + "entry", "one")), new XElement(App + "plugins"), new XElement(App + "obsolete"), new XElement(App + "old")).Save(path);
            return path;
        }

        private RequestResult Edit(params XElement[] operations)
        {
            return Broker.Run(Broker.Client(new XAttribute("globalConfigFolder", Scratch)),
                new XElement("UpdateXmlDocument", new XAttribute("Name", "Edit"), new XAttribute("Library", "Installer"),
                    new XAttribute("Class", "Installer.InstallRequests.UpdateXmlDocumentRequest"), operations)).RequestResult;
        }

        private static XElement Operations(string path, params XElement[] operations)
        {
            return new XElement("document", new XAttribute("path", path), new XElement("operations", operations));
        }

        /// <summary>
        /// Content carries the operation's attributes (name, value, throwError, customNamespace)
        /// and any element to insert.
        /// </summary>
        private static XElement Op(string name, string xPath, params object[] content)
        {
            return new XElement(name, new XAttribute("xPath", xPath), content);
        }

        [Fact]
        public void EachOperationEditsTheDocumentInItsNamespace()
        {
            string path = Document();
            // The path placeholder resolves to Scratch/app.config. After insertBefore puts "zero"
            // first, entry[2] is "one", so "two" is added after it.
            RequestResult result = Edit(new XElement("document", new XAttribute("path", "@globalConfigFolder/@/app.config"), new XElement("operations",
                Op("setAttribute", "/config/settings[@mode='slow']", new XAttribute("name", "mode"), new XAttribute("value", "fast")),
                Op("removeAttribute", "/config/settings", new XAttribute("name", "legacy")),
                Op("insertBefore", "/config/settings/entry", new XElement("entry", "zero")),
                Op("insertAfter", "/config/settings/entry[2]", new XElement("entry", "two")),
                Op("addFirst", "/config/plugins", new XElement("plugin", "first")),
                Op("addLast", "/config/plugins", new XElement("plugin", "last")),
                Op("replace", "/config/obsolete", new XElement("current")),
                Op("remove", "/config/old"),
                Op("addLast", "/config/plugins", new XAttribute("customNamespace", "urn:custom"), new XElement("extension")))));

            Assert.Equal(RequestResultState.Successful, result.Result);
            // Inserted elements take urn:app and are written without their own xmlns, apart from
            // extension, which takes the namespace given in customNamespace; legacy is gone,
            // obsolete is replaced by current, and old is removed.
            Assert.Equal("<config xmlns=\"urn:app\"><settings mode=\"fast\"><entry>zero</entry><entry>one</entry><entry>two</entry></settings>" +
                         "<plugins><plugin>first</plugin><plugin>last</plugin><extension xmlns=\"urn:custom\"></extension></plugins><current></current></config>",
                XElement.Load(path).ToString(SaveOptions.DisableFormatting));
        }

        [Fact]
        public void MissingMatchFailsOnlyWhenAskedAndLaterOperationsStillRun()
        {
            string path = Document();
            // The first operation fails because nothing matches and throwError is true; the second
            // still runs, as the reloaded mode of "after" shows.
            RequestResult failed = Edit(Operations(path,
                Op("remove", "/config/nothing", new XAttribute("throwError", "true")),
                Op("setAttribute", "/config/settings", new XAttribute("name", "mode"), new XAttribute("value", "after"))));
            Assert.Equal(RequestResultState.Fail, failed.Result);
            Assert.Equal("after", XElement.Load(path).Element(App + "settings").Attribute("mode").Value);

            // With throwError false, no match is ignored, including an index beyond the two
            // entries, and the request succeeds.
            Assert.Equal(RequestResultState.Successful, Edit(Operations(path, Op("remove", "/config/nothing", new XAttribute("throwError", "false")),
                Op("remove", "/config/settings/entry[10]", new XAttribute("throwError", "false")))).Result);
            // An operation name outside the set used above fails the request.
            Assert.Equal(RequestResultState.Fail, Edit(Operations(path, Op("rename", "/config/settings"))).Result);
        }
    }
}
