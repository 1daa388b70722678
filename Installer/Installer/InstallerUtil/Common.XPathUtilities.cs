using System;
using System.Text.RegularExpressions;

namespace Installer.InstallerUtil
{
    /// <summary>
    /// Element names get the prefix; attribute names (which take no default namespace) and
    /// numbers such as the 10 of [10] do not.
    /// </summary>
    public static class XPathUtilities
    {
        private static readonly Regex XPathExpressionNamespaceRegex = new Regex(
            @"(?<prefix>/|\[|\(|,[^'""]) 
                      (?<axis>(ancestor|ancestor-or-self|child|descendant|descendant-or-self|following|following-sibling|namespace|parent|preceding|preceding-sibling|self)::)?
                      (?<name>(?!\d)(?>[\w\d-_][\w\d-_]+))(?![(:])",
            RegexOptions.ExplicitCapture |
            RegexOptions.IgnorePatternWhitespace
        );

        public static string InsertDefaultNamespacePrefix(string xPath, string prefix)
        {
            return XPathExpressionNamespaceRegex.Replace(xPath, string.Format("${{prefix}}${{axis}}{0}:${{name}}", prefix));
        }
    }
}
