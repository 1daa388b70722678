using System;
using System.Text.RegularExpressions;

namespace Installer.InstallerUtil
{
    public static class XPathUtilities
    {
        private static readonly Regex XPathExpressionNamespaceRegex = new Regex(
            @"(?<prefix>/|\[|\(|,[^'""]) 
                      (?<axis>@|(ancestor|ancestor-or-self|attribute|child|descendant|descendant-or-self|following|following-sibling|namespace|parent|preceding|preceding-sibling|self)::)?
                      (?<name>(?>[\w\d-_][\w\d-_]+))(?![(:])",
            RegexOptions.ExplicitCapture |
            RegexOptions.IgnorePatternWhitespace
        );

        public static string InsertDefaultNamespacePrefix(string xPath, string prefix)
        {
            return XPathExpressionNamespaceRegex.Replace(xPath, string.Format("${{prefix}}${{axis}}{0}:${{name}}", prefix));
        }
    }
}
