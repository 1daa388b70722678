using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using Microsoft.Win32;

namespace Installer.Extension
{
    public class CumulativeUpdatesExtension
    {
        public bool CheckForAllowedVersions(string versionsAllowed)
        {
            string[] versionsList = versionsAllowed.Split('|');
            // Parsing is deferred until Any runs, so a malformed entry throws only if it is
            // reached before a match. A single number such as "5" reads as "5.0", as the product
            // version does below.
            IEnumerable<Version> allowedVersions =
                from v in versionsList select Version.Parse(Regex.Replace(v, @"^(\d+)$", "$1.0", RegexOptions.Singleline));

            var p = new Interop.PMLProductInfo.ProductInfo();
            string productVersionString = p.ProductVersion;

            // Convert the version to something System.Version can parse
            productVersionString = Regex.Replace(productVersionString, @"^(\d+)$", "$1.0", RegexOptions.Singleline);

            // Ok now conver to a version object don't trust PML to behave
            Version productVersion;
            if (!Version.TryParse(productVersionString, out productVersion))
            {
                throw new InvalidDataException(string.Format("Could not parse product info version '{0}'", productVersionString));
            }

            return ContainsMajorMinorVersion(allowedVersions, productVersion);
        }

        public bool ContainsMajorMinorVersion(IEnumerable<Version> versionsToSearch, Version targetVersion)
        {
            // Build and revision are ignored, so an allowed "5.1" matches product 5.1.3.
            return versionsToSearch.Any(v => v.Major == targetVersion.Major && v.Minor == targetVersion.Minor);
        }

        public bool CheckForAllowedSetupTypes(string setupTypesAllowed, string currentSetupType)
        {
            string[] setupTypesList = setupTypesAllowed.Split('|');
            bool found = false;
            foreach (string b in setupTypesList)
            {
                found = b.Equals(currentSetupType, StringComparison.OrdinalIgnoreCase);

                if (found)
                {
                    // Leaving here keeps found true, because each pass overwrites it.
                    break;
                }
            }

            return found;
        }
        public bool ExtensionFailIfValueIsFalse(string value)
        {
            bool isSet;
            // A value TryParse cannot read (null, empty or any other text) leaves isSet false, so
            // this check fails. Matching ignores case, so "TRUE" passes.
            bool.TryParse(value, out isSet);
            return isSet;
        }

        public bool ExtensionFailIfValueIsTrue(string value)
        {
            bool isSet;
            // Unreadable text counts as false here, so this check passes unless the value reads as
            // true.
            bool.TryParse(value, out isSet);
            return !isSet;
        }

        public string ExtensionSetStringPropertyValue(string inValue)
        {
            // Variables that are not defined stay in the text unchanged.
            return Environment.ExpandEnvironmentVariables(inValue);
        }

    }
}
