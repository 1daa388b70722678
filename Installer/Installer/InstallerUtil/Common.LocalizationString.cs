/*
 * Looks up localized UI and log strings through one shared CommonClass instance, created on first
 * use. When a string is missing, it substitutes a ##id## marker so the gap shows in the output.
 * The params overloads look the string up first and then format it with the arguments.
 */
using System;

namespace Installer.InstallerUtil
{
    public class LocalizationString
    {
        private static Installer.InstallTools.CommonClass commonClassPriv = null;

		private static Installer.InstallTools.CommonClass commonClass
		{
			get
			{
				if (commonClassPriv == null)
				{
					commonClassPriv = new Installer.InstallTools.CommonClass();
				}
				return commonClassPriv;
			}
			set
			{
				commonClassPriv = value;
			}
		}

		public static string GetGeneralString(string stringId)
        {
            string localizedString;
            try
            {
                localizedString = commonClass.GetGeneralString(stringId);
                // A null or empty lookup gives the marker, for example ##Success## for an unknown
                // Success id. An exception gives the same marker after it is logged.
                if (localizedString == null || localizedString == string.Empty)
                {
                    return "##" + stringId + "##"; 
                }
                else
                {
                    return localizedString; 
                }
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "GetGeneralString encountered a problem");
                return "##" + stringId + "##";                        
            }
        }

        public static string GetLogString(string strName)
        {
            string localizedLogString = string.Empty;
            try
            {
                localizedLogString = commonClass.GetLogString(strName);
                if (localizedLogString == null || localizedLogString == string.Empty)
                {
                    return "##" + strName + "##";
                }
                else
                {
                    return localizedLogString;
                }
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "GetLogString encountered a problem");
                // Unlike GetGeneralString, a failed log lookup returns an empty string rather than
                // the marker.
                return string.Empty;
            }
        }
        public static string GetLogString(string strName, params object[] Args)
        {
            string localizedString = GetLogString(strName);
            // The marker contains no braces, so formatting returns it unchanged and the arguments
            // are left out.
            return (string.Format(localizedString, Args));
        }

        public static string GetGeneralString(string strName, params object[] Args)
        {
            string localizedString = GetGeneralString(strName);
            return (string.Format(localizedString, Args));
        }        
    }
}
