/*
 * Checks when a request built from XML applies, judged by its ConditionTrue and ConditionFalse
 * sections against a client element whose attributes act as global properties. Plain sections list
 * child elements whose names are global properties or VariableStore keys and whose text holds the
 * accepted values. Expression sections nest and/or trees of globalProperty leaves under a
 * conditions element. A request applies only when its ConditionTrue holds and its ConditionFalse
 * does not.
 */
using System.Xml.Linq;
using InstallTools;
using InstallTools.Utility;
using Xunit;

namespace Installer.Tests
{
    public class RequestConditionTests : TestEnvironment
    {
        /// <summary>
        /// Wraps the given sections in a Request named "Conditional" with an empty Method child and
        /// passes it to the factory with 1 as the third argument.
        /// </summary>
        private static Request Create(XElement client, params XElement[] conditions)
        {
            return Installer.InstallRequests.RequestFactory.Create(client,
                new XElement("Request", new XAttribute("Name", "Conditional"), conditions, new XElement("Method")), 1);
        }

        /// <summary>
        /// Builds the globalProperty leaf of an expression tree; Value may hold several
        /// pipe-separated choices.
        /// </summary>
        private static XElement Property(string name, string value)
        {
            return new XElement("globalProperty", new XAttribute("Name", name), new XAttribute("Value", value));
        }

        [Fact]
        public void PlainConditionsReadGlobalPropertiesAndVariableStore()
        {
            // The client's globalArch value has spaces around its pipe, yet "ARM|x86" matches it
            // below.
            XElement client = Broker.Client(new XAttribute("globalEdition", "Full"), new XAttribute("globalArch", "x64 | arm"));
            // VariableStore.Instance is process-wide, so sqlFound stays set for any later test
            // that reads it.
            VariableStore.Instance["sqlFound"] = "yes";

            // Every entry holds: "demo|FULL" meets Full regardless of case, ARM meets " arm", and
            // sqlFound is read from the store.
            Assert.True(Create(client, new XElement("ConditionTrue", new XElement("globalEdition", "demo|FULL"), new XElement("globalArch", "ARM|x86"), new XElement("sqlFound", "yes"))).IsApplicable);
            Request notApplicable = Create(client, new XElement("ConditionTrue", new XElement("globalEdition", "Full"), new XElement("sqlFound", "no")));
            Assert.False(notApplicable.IsApplicable);
            // The assertion compares the whole reason text, so any change to that message's
            // wording fails it.
            Assert.Equal("In VariableStore, the property sqlFound is not found inno", notApplicable.ReasonForNotApplicable);
            // A matching ConditionFalse entry overrides a ConditionTrue that holds.
            Assert.False(Create(client, new XElement("ConditionTrue", new XElement("globalEdition", "Full")), new XElement("ConditionFalse", new XElement("sqlFound", "yes"))).IsApplicable);
            // A ConditionFalse entry for a property the client lacks does not match, so the
            // request still applies.
            Assert.True(Create(client, new XElement("ConditionFalse", new XElement("globalMissing", "x"))).IsApplicable);
        }

        [Fact]
        public void ExpressionConditionsCombineAndOrAndValueLists()
        {
            XElement client = Broker.Client(new XAttribute("globalEdition", "Full"), new XAttribute("globalMode", "Upgrade"));
            // Puts the root node inside a conditions element within the named section.
            XElement Expression(string section, XElement root) => new XElement(section, new XElement("conditions", root));

            // "full" meets Full without regard to case, and "Install|Upgrade" meets Upgrade
            // through one of its choices.
            Assert.True(Create(client, Expression("ConditionTrue", new XElement("and", Property("globalEdition", "full"), Property("globalMode", "Install|Upgrade")))).IsApplicable);
            Assert.False(Create(client, Expression("ConditionTrue", new XElement("and", Property("globalEdition", "Full"), Property("globalMode", "Install")))).IsApplicable);
            Assert.True(Create(client, Expression("ConditionTrue", new XElement("or", Property("globalEdition", "Demo"), Property("globalMode", "Upgrade")))).IsApplicable);
            // ConditionFalse inverts the or: the or is true here, so the request does not apply.
            Assert.False(Create(client, Expression("ConditionFalse", new XElement("or", Property("globalEdition", "Demo"), Property("globalMode", "Upgrade")))).IsApplicable);
            // The test expects this or to fail even though globalEdition matches, so the missing
            // property decides the result instead of being skipped.
            Assert.False(Create(client, Expression("ConditionTrue", new XElement("or", Property("globalEdition", "Full"), Property("globalMissing", "x")))).IsApplicable);
            // A section without a conditions child is not read as an expression.
            Assert.False(ExpressionBuilder.IsExpression(new XElement("ConditionTrue")));
        }
    }
}
