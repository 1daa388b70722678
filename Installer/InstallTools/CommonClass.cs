using System.IO;
using System.Resources;

namespace Installer.InstallTools
{
    /// <summary>
    /// Reads the installer's strings from the resources embedded in this assembly (CommonStrings.resx).
    /// An unknown id gives null.
    /// </summary>
    public class CommonClass
    {
        private static readonly ResourceManager Strings =
            new ResourceManager("Installer.InstallTools.CommonStrings", typeof(CommonClass).Assembly);

        public string GetGeneralString(string id)
        {
            return Strings.GetString(id);
        }

        public string GetLogString(string name)
        {
            return Strings.GetString(name);
        }

        /// <summary>
        /// The whole text of the file; a missing or unreadable file throws.
        /// </summary>
        public static string TryReadFile(string path)
        {
            return File.ReadAllText(path);
        }
    }
}
