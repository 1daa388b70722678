/*
 * Compares installer strings and version numbers, and reads values from the local machine
 * registry. CompareVersionParts compares version strings part by part, turning each dot-separated
 * part into a number with CastStringToDouble. The public wrappers first reject null or blank input
 * through AreStringsComparable and then test the sign of the result. CheckForNewerDisplayVersion
 * combines two registry reads under a product's Uninstall key. A missing key or value reads as an
 * empty string rather than failing.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Installer.InstallerUtil
{
    public class Compare
    {
        // Returns true if targetString matches one of the pipe separated values, ignoring case.
        public static bool IsTargetStringInPipeSeparatedString(string pipeSeparatedString, string targetString)
        {
            bool equal = false;
            // The loop does not stop at a match, and both sides are lower-cased and compared
            // ignoring case. Example: Dev|Prod with prod gives true. An empty list splits into one
            // empty value, so it matches only an empty target.
            string[] splitValues = pipeSeparatedString.Split('|');
            foreach (string value in splitValues)
            {
                if (value.ToLowerInvariant().Equals(targetString.ToLowerInvariant(), System.StringComparison.OrdinalIgnoreCase))
                    equal = true;
            }
            return (equal);
        }
        /// <summary>
        /// Null or blank input on either side returns false, even when both sides are equal, such
        /// as two empty strings.
        /// </summary>
        public bool IsStringEqualWithInvariantCultureIgnoreCase(string FirstString, string SecondString)
        {
            return IsStringEqual(FirstString, SecondString, System.StringComparison.InvariantCultureIgnoreCase);
        }
        public bool IsStringEqualWithOrdinalIgnoreCase(string FirstString, string SecondString)
        {
            return IsStringEqual(FirstString, SecondString, System.StringComparison.OrdinalIgnoreCase);
        }
        // return true if SourceComparisonValue > TargetComparisonValue
        public bool IsValueGreaterAsDoubles(string SourceComparisonValue, string TargetComparisonValue)
        {
            bool isValueGreater = false;
            // Despite the name, the values are compared as dotted versions: 1.10 against 1.9 gives
            // 1, so the result is true. Null or blank on either side gives false.
            if (AreStringsComparable(SourceComparisonValue, TargetComparisonValue))
            {
                isValueGreater = IsGreater(CompareVersionParts(SourceComparisonValue, TargetComparisonValue), 0);
            }
            return isValueGreater;
        }

        // returns true if SourceComparisonValue >= TargetComparisonValue
        public bool IsValueGreaterOrEqualAsDoubles(string SourceComparisonValue, string TargetComparisonValue)
        {
            bool isValueGreaterOrEqual = false;
            if (AreStringsComparable(SourceComparisonValue, TargetComparisonValue))
            {
                isValueGreaterOrEqual = IsGreaterOrEqual(CompareVersionParts(SourceComparisonValue, TargetComparisonValue), 0);
            }
            return isValueGreaterOrEqual;
        }

        /// <summary>
        /// True when the earlier install is marked complete and its DisplayVersion is equal to or
        /// above the current one, so equal versions count too. Example: Completed 1 and 2.1 against
        /// 2.1 gives true. A missing product key gives false, because Completed then reads as
        /// empty.
        /// </summary>
        public bool CheckForNewerDisplayVersion(string installProductName, string currentDisplayVersion)
        {
            bool newVersionFound = false;
            string uninstallRegistryPath = string.Format("{0}{1}", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\", installProductName);
            bool priorInstallComplete = IsPriorInstallComplete(uninstallRegistryPath);
            bool priorDisplayVersionGreaterOrEqualToCurrentDisplayVersion = IsDisplayVersionGreaterThanCurrent(uninstallRegistryPath, currentDisplayVersion);
            if (priorInstallComplete && priorDisplayVersionGreaterOrEqualToCurrentDisplayVersion)
                newVersionFound = true;
            return newVersionFound;
        }
        public bool IsRegistryKeyValueSet(string keyPath,string keyName, string expectedValue)
        {
            // Will check expectedValue (trimmed, case insensitive) against the current key value in the registry.
            // If keypath = null, keyname = null or expectedValue = null will return FALSE.
            bool keyMatch = false;
            try 
            {
                if (keyPath != null && keyName != null && expectedValue != null)
                {
                    string keyValue = GetValueFromHKEYLocalMachine(keyPath.Trim(), keyName.Trim());
                    // Both the registry value and the expected value are trimmed and upper-cased,
                    // so " abc " matches "ABC". A blank registry value never matches, not even a
                    // blank expected value.
                    if (!string.IsNullOrWhiteSpace(keyValue))
                    {
                        keyMatch = keyValue.Trim().ToUpper() == expectedValue.Trim().ToUpper();
                    }            
                }
            }
            catch (System.Exception ex)
            {
                // Registry read failures, such as denied access, are logged and give false instead
                // of throwing.
                GlobalLog.Log(GlobalLog.LogLevel.Error, string.Format("Error found in verifying registry key value.  Path {0}, Name {1}, Expected Value: {2}.  Message: {3}", keyPath, keyName, expectedValue, ex.Message));
                keyMatch = false;
            }

            return keyMatch;
        }
 
        private bool IsDisplayVersionGreaterThanCurrent(string UninstRegPath, string currentDisplayVersion)
        {
            string priorDisplayVersion = GetValueFromHKEYLocalMachine(UninstRegPath, "DisplayVersion");
            // A missing DisplayVersion reads as empty and counts as 0, so it is below any current
            // version that has a non-zero part.
            bool priorDisplayVersionGreater = IsGreaterOrEqual(CompareVersionParts(priorDisplayVersion, currentDisplayVersion), 0);
            return priorDisplayVersionGreater;
        }
        private bool IsPriorInstallComplete(string UninstRegPath)
        {
            int priorInstallStatus;
            string priorCompletedValue = GetValueFromHKEYLocalMachine(UninstRegPath, "Completed");
            // A missing or non-numeric Completed value leaves TryParse at 0, and only the exact
            // value 1 counts as complete.
            int.TryParse(priorCompletedValue, out priorInstallStatus);
            bool priorInstallComplete = true;
            if (priorInstallStatus !=1)
                priorInstallComplete = false;
            return priorInstallComplete;
        }

        /// <summary>
        /// Returns an empty string when the key or value is absent. The value name must match a
        /// stored name exactly, case included, because Contains compares ordinally. The key is
        /// closed before returning.
        /// </summary>
        private string GetValueFromHKEYLocalMachine(string keyPath, string KeyName)
        {
            string registryValue = string.Empty;
            Microsoft.Win32.RegistryKey registryKeyValue = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
            if (registryKeyValue != null)
            {
                if (registryKeyValue.GetValueNames().Contains(KeyName))
                    registryValue = registryKeyValue.GetValue(KeyName).ToString();
                registryKeyValue.Close();
                registryKeyValue.Dispose();
            }
            return registryValue;
        }

        // Compares the dot-separated parts one by one as numbers, so 1.10.0 is above 1.9.0; a
        // missing part counts as 0. Returns 1, 0 or -1.
        private int CompareVersionParts(string firstVersion, string secondVersion)
        {
            string[] firstParts = (firstVersion ?? string.Empty).Split('.');
            string[] secondParts = (secondVersion ?? string.Empty).Split('.');
            // The loop runs to the longer list, treating the shorter one's missing parts as 0. For
            // 2.0 against 2, it compares 2 with 2, then 0 with 0, and returns 0. For 1.2.1 against
            // 1.2, it returns 1 at the third part.
            for (int i = 0; i < firstParts.Length || i < secondParts.Length; i++)
            {
                double firstPart = i < firstParts.Length ? CastStringToDouble(firstParts[i]) : 0;
                double secondPart = i < secondParts.Length ? CastStringToDouble(secondParts[i]) : 0;
                if (firstPart != secondPart)
                    return IsGreater(firstPart, secondPart) ? 1 : -1;
            }
            return 0;
        }

        private double CastStringToDouble(string valueToCast)
        {
            double doubleProductVersionString = 0;
            // A part with no leading digits, such as beta, gives an empty match. double.Parse then
            // throws, and the catch logs it and counts the part as 0.
            try
            {
                if (!string.IsNullOrEmpty(valueToCast))
                {
                    // Only the leading digits of a part count, so the "-beta" of "0-beta" is
                    // ignored.
                    doubleProductVersionString = double.Parse(Regex.Match(valueToCast, @"^\s*\d+").Value, CultureInfo.InvariantCulture);
                }
                else
                    doubleProductVersionString = 0;
            }
            catch (System.Exception e)
            {
                GlobalLog.Log(GlobalLog.LogLevel.Error, string.Format(" in {0}: \r\n{1} \rn {2}", "CastStringToDouble", e.Message, e.StackTrace));
                doubleProductVersionString = 0;
            }
            return doubleProductVersionString;
        }

        private bool IsGreater(double sourceComparisonValue, double targetComparisonValue)
        {
            if (sourceComparisonValue <= targetComparisonValue)
                return false;
            return true;        
        }
        private bool IsGreaterOrEqual(double sourceComparisonValue, double targetComparisonValue)
        {
            if (sourceComparisonValue < targetComparisonValue)
                return false;
            return true;
        }
        private bool IsStringEqual(string firstString, string secondString, System.StringComparison comparisonType)
        {
            bool isStringEqual = false;
            if (AreStringsComparable(firstString, secondString))
            {
                isStringEqual = firstString.Equals(secondString, comparisonType);
            }
            return isStringEqual;
        }
        /// <summary>
        /// Guards every string comparison here: null, empty or whitespace-only input on either side
        /// means not comparable.
        /// </summary>
        private bool AreStringsComparable(string firstString, string secondString)
        {
            if (CheckForWhiteSpaceOrNulls(firstString) || CheckForWhiteSpaceOrNulls(secondString))
                return false;
            return true;            
        }
        private bool CheckForWhiteSpaceOrNulls(string valueToCheck)
        {
            if (string.IsNullOrWhiteSpace(valueToCheck))
                return true;
            return false;
        }
    }


}
