using System.Globalization;
using System.Linq;

namespace Installer.InstallerUtil
{
    public class Compare
    {
        // Returns true if targetString matches one of the pipe separated values, ignoring case.
        public static bool IsTargetStringInPipeSeparatedString(string pipeSeparatedString, string targetString)
        {
            bool equal = false;
            string[] splitValues = pipeSeparatedString.Split('|');
            foreach (string value in splitValues)
            {
                if (value.ToLowerInvariant().Equals(targetString.ToLowerInvariant(), System.StringComparison.OrdinalIgnoreCase))
                    equal = true;
            }
            return (equal);
        }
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
            if (AreStringsComparable(SourceComparisonValue, TargetComparisonValue))
            {
                double sourceComparitorAsDouble = CastStringToDouble(SourceComparisonValue);
                double targetComparitorAsDouble = CastStringToDouble(TargetComparisonValue);
                isValueGreater = IsGreater(sourceComparitorAsDouble, targetComparitorAsDouble);
            }
            return isValueGreater;
        }

        // returns true if SourceComparisonValue >= TargetComparisonValue
        public bool IsValueGreaterOrEqualAsDoubles(string SourceComparisonValue, string TargetComparisonValue)
        {
            bool isValueGreaterOrEqual = false;
            if (AreStringsComparable(SourceComparisonValue, TargetComparisonValue))
            {
                double sourceComparitorAsDouble = CastStringToDouble(SourceComparisonValue);
                double targetComparitorAsDouble = CastStringToDouble(TargetComparisonValue);
                isValueGreaterOrEqual = IsGreaterOrEqual(sourceComparitorAsDouble, targetComparitorAsDouble);
            }
            return isValueGreaterOrEqual;
        }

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
                    if (!string.IsNullOrWhiteSpace(keyValue))
                    {
                        keyMatch = keyValue.Trim().ToUpper() == expectedValue.Trim().ToUpper();
                    }            
                }
            }
            catch (System.Exception ex)
            {
                GlobalLog.Log(GlobalLog.LogLevel.Error, string.Format("Error found in verifying registry key value.  Path {0}, Name {1}, Expected Value: {2}.  Message: {3}", keyPath, keyName, expectedValue, ex.Message));
                keyMatch = false;
            }

            return keyMatch;
        }
 
        private bool IsDisplayVersionGreaterThanCurrent(string UninstRegPath, string currentDisplayVersion)
        {
            string priorDisplayVersion = GetValueFromHKEYLocalMachine(UninstRegPath, "DisplayVersion");
            double priorDisplayVersionAsDouble = CastStringToDouble(priorDisplayVersion);
            double currentDisplayVersionAsDouble = CastStringToDouble(currentDisplayVersion);
            bool priorDisplayVersionGreater = IsGreaterOrEqual(priorDisplayVersionAsDouble, currentDisplayVersionAsDouble); 
            return priorDisplayVersionGreater;
        }
        private bool IsPriorInstallComplete(string UninstRegPath)
        {
            int priorInstallStatus;
            string priorCompletedValue = GetValueFromHKEYLocalMachine(UninstRegPath, "Completed");
            int.TryParse(priorCompletedValue, out priorInstallStatus);
            bool priorInstallComplete = true;
            if (priorInstallStatus !=1)
                priorInstallComplete = false;
            return priorInstallComplete;
        }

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

        private double CastStringToDouble(string valueToCast)
        {
            double doubleProductVersionString = 0;
            try
            {
                if (!string.IsNullOrEmpty(valueToCast))
                {
                    doubleProductVersionString = double.Parse(RemoveInvalidDotsFromString(valueToCast), CultureInfo.InvariantCulture);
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

        // Removes all '.' characters except the one after the first item,
        // so that only one '.' remains.
        // For example, 1.2.3.4 will return 1.234 and
        // 1.2.3.4-alpha1234 will return 1.234-alpha1234
        private string RemoveInvalidDotsFromString(string stringToClean)
        {
            string cleanedValue = string.Empty;
            string[] dotsString = stringToClean.Split('.');
            bool firstItem = true;
            foreach (string itemInList in dotsString)
            {
                cleanedValue += firstItem ? string.Format("{0}.", itemInList) : itemInList;
                firstItem = false;
            }
            return cleanedValue;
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
