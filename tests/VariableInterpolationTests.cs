/*
 * Covers placeholder interpolation: XmlVariableLookup takes the attributes of the broker's
 * InstallGlobal element as variables and replaces @name/@ placeholders, with backticks as escapes,
 * while ResourceStringInterpolator replaces #name/# with resource text. Also covers the change
 * events ObservableDictionary raises on Clear, LocalizationString lookups with their fallback, and
 * how BrokerRequestFactory reads request lists from a page element.
 */
using System.Collections.Generic;
using System.Resources;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Installer.InstallTools;
using InstallTools.Utility;
using Xunit;

namespace Installer.Tests
{
    public class VariableInterpolationTests : TestEnvironment
    {
        /// <summary>
        /// A fresh lookup whose only variable is product = Suite.
        /// </summary>
        private static XmlVariableLookup Lookup()
        {
            return new XmlVariableLookup(new XElement("Broker", new XElement("InstallGlobal", new XAttribute("product", "Suite"))));
        }

        [Fact]
        public void PlaceholderResolvesAndUnknownNameThrows()
        {
            Assert.Equal("Install Suite now", Lookup().ResolveVariable("Install @product/@ now"));
            // The exception carries both the bare name and the whole placeholder.
            var e = Assert.Throws<VariableInterpolationException>(() => Lookup().ResolveVariable("x @missing/@"));
            Assert.Equal("missing", e.VariableName);
            Assert.Equal("@missing/@", e.VariablePlaceholder);
        }

        /// <summary>
        /// Exposes the protected VariableLookup dictionary so the test can edit it.
        /// </summary>
        private class EditableLookup : XmlVariableLookup
        {
            public EditableLookup(XElement broker) : base(broker) { }
            public IDictionary<string, string> Variables => VariableLookup;
        }

        [Fact]
        public void RemovedVariableLeavesTheRequestAndClearIsAnnounced()
        {
            XElement broker = new XElement("Broker", new XElement("InstallGlobal", new XAttribute("product", "Suite")));
            var lookup = new EditableLookup(broker);
            // The dictionary writes through: removing the key also removes the attribute from the
            // broker XML.
            Assert.True(lookup.Variables.Remove("product"));
            Assert.False(lookup.Variables.ContainsKey("product"));
            Assert.Null(broker.Element("InstallGlobal").Attribute("product"));

            var dictionary = new ObservableDictionary<string, string> { { "a", "1" } };
            var raised = new List<string>();
            dictionary.CollectionChanged += (sender, args) => raised.Add(args.Action.ToString());
            dictionary.PropertyChanged += (sender, args) => raised.Add(args.PropertyName);
            // Clear raises one Reset, then PropertyChanged for Keys and then for Values, in that
            // order.
            dictionary.Clear();
            Assert.Equal(new[] { "Reset", "Keys", "Values" }, raised);
        }

        [Fact]
        public void EscapesAreHalvedAndEscapedDelimiterIsKept()
        {
            // "``" halves to "`"; "`@product/@" keeps the placeholder as literal text;
            // "``@product/@" gives "`" and then resolves to Suite.
            Assert.Equal("a`b @product/@ `Suite", Lookup().ResolveVariable("a``b `@product/@ ``@product/@"));
        }

        [Fact]
        public void ResourceNamesResolveToTheirTextAndUnknownNamesStay()
        {
            var resources = new ResourceManager("Installer.InstallTools.CommonStrings", typeof(CommonClass).Assembly);
            // #Success/# becomes its resource text, while the unknown #Missing/# comes out as
            // "#Missing".
            Assert.Equal("Step: Success. #Missing", new ResourceStringInterpolator(resources).Interpolate("Step: #Success/#. #Missing/#"));
        }

        [Fact]
        public void LocalizedStringOrMarkedId()
        {
            Assert.Equal("Success", LocalizationString.GetGeneralString("Success"));
            // The extra argument fills the placeholder in the string's text.
            Assert.Equal("Unable to restore the database Plant.", LocalizationString.GetGeneralString("Unabletorestoredatabase", "Plant"));
            // An unknown id is returned between ## marks.
            Assert.Equal("##NoSuchString##", LocalizationString.GetGeneralString("NoSuchString"));
        }

        [Fact]
        public void PresetRequestListFromWrapperOrLoneElement()
        {
            XElement settings = new XElement("Param", new XAttribute("Mode", "Silent"));
            // The settings element is copied into each BrokerRequest, and the requests are
            // returned inside a BrokerRequests wrapper.
            XElement list = BrokerRequestFactory.ReadPresetRequestList(settings, new XElement("Page",
                new XElement("BrokerRequests", new XElement("BrokerRequest", new XAttribute("Name", "A"), new XAttribute("FileName", "a.xml")),
                    new XElement("BrokerRequest", new XAttribute("Name", "B")))));
            Assert.Equal("<BrokerRequests><BrokerRequest Name=\"A\" FileName=\"a.xml\"><Param Mode=\"Silent\" /></BrokerRequest>" +
                         "<BrokerRequest Name=\"B\"><Param Mode=\"Silent\" /></BrokerRequest></BrokerRequests>", list.ToString(SaveOptions.DisableFormatting));

            // A lone BrokerRequest without a wrapper still yields a one-item list; a page with
            // neither gives null here but an empty list element from ReadPresetRequestList.
            Assert.Equal("C", Assert.Single(BrokerRequestFactory.GetBrokerRequestList(new XElement("Page", new XElement("BrokerRequest", new XAttribute("Name", "C"))))).RequestName);
            Assert.Null(BrokerRequestFactory.GetBrokerRequestList(new XElement("Page")));
            Assert.Empty(BrokerRequestFactory.ReadPresetRequestList(settings, new XElement("Page")).Elements());
        }
    }
}
