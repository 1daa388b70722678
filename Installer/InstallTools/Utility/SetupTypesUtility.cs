using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Windows;

namespace InstallTools.Utility
{
    /// <summary>
    /// A helper class providing support for utility methods.
    /// </summary>
    public class SetupTypesUtility
    {
        /// <summary>
        /// Returns whether or not a string of setupTypes request is in the globalSetupType list. For example
        /// 'ProductInstall|ProductUpdate|ProductRemove|Maintenance' is valid when the globalSetupType List is 
        /// 'ProductInstall|ProductUpdate|ProductRemove|UserReports|Administration|Diagnostic|Maintenance|Deployment'
        /// </summary>
        /// <param name="setupTypes"></param>
        /// <returns></returns>
        public static bool IsSetupTypeInGlobalSetupType(string setupTypes)
        {
            // Get the Global Setup Types - user picked in this installation session
            string[] globalSetupTypeLists = ((Installer.GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"]).GlobalSetupType.Split(new char[] { '|' });

            // Separate and walkthrough every setuptype requirements in the request string, if there is one of request that's in GlobalSetuptype lists, return true
            string[] setupTypeLists = setupTypes.Split(new char[] { '|' });
            // Both lists come from splitting on '|'. The global one needs
            // Application.Current.Properties["GlobalProp"] to hold a GlobalPropertyStore, read
            // once per call.
            for (int i = 0; i < setupTypeLists.Length; ++i)
            {
                var setupType = setupTypeLists[i];
                // Comparison is ordinal and case-sensitive, and one shared entry is enough. For
                // example, "ProductInstall|Foo" against "ProductRemove|ProductInstall" returns
                // true, but "productinstall" would not match.
                if (globalSetupTypeLists.Any(globalSetupType => setupType.Equals(globalSetupType)))
                {
                    // Request setuptype is applicable to global Setup type
                    return true;
                }
            }

            // Reached when no requested type appears. That includes an empty request, which splits
            // to one empty entry, unless the global list has an empty entry too.
            return false;
        }
    }
}
