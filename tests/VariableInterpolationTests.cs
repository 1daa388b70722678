using System.Xml.Linq;
using InstallTools.Utility;
using Xunit;

namespace Installer.Tests
{
    public class VariableInterpolationTests : TestEnvironment
    {
        private static XmlVariableLookup Lookup()
        {
            return new XmlVariableLookup(new XElement("Broker", new XElement("InstallGlobal", new XAttribute("product", "Suite"))));
        }

        [Fact]
        public void PlaceholderResolvesAndUnknownNameThrows()
        {
            Assert.Equal("Install Suite now", Lookup().ResolveVariable("Install @product/@ now"));
            var e = Assert.Throws<VariableInterpolationException>(() => Lookup().ResolveVariable("x @missing/@"));
            Assert.Equal("missing", e.VariableName);
            Assert.Equal("@missing/@", e.VariablePlaceholder);
        }

        [Fact]
        public void EscapesAreHalvedAndEscapedDelimiterIsKept()
        {
            Assert.Equal("a`b @product/@ `Suite", Lookup().ResolveVariable("a``b `@product/@ ``@product/@"));
        }
    }
}
