/*
 * Asks the user, with a Yes/No message box, whether to create a folder. It then creates the folder
 * either on the local file system or through ConfigureSQL.createFolderOnServer, and reports the
 * outcome as a bool. Each public method wraps a private Try method and turns any exception that
 * escapes it into an error log entry and a false result. Answering No to the first question gives
 * false without creating anything.
 */
using System;
using System.IO;
using System.Windows;
using Installer.InstallerUtil;
using Installer.InstallTools;

namespace InstallTools.Utility
{
    public class DirectoryUtilities
    {
        public static bool CreateDirectory(string directoryLocation, string message, string globalBrandProductTitle)
        {
            bool isDirCreated = false;
            try
            {
                if (TryCreateDirectory(directoryLocation, message, globalBrandProductTitle))
                {
                    isDirCreated = true;
                }
            }
            catch (Exception)
            {
                GlobalLog.Log(GlobalLog.LogLevel.Error, "Could not create directory {0}", directoryLocation);
            }
            return isDirCreated;
        }

        private static bool TryCreateDirectory(string directoryLocation, string message, string globalBrandProductTitle)
        {
            bool isDirCreated = true;
            if (MessageBox.Show(message, globalBrandProductTitle, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {
                    // Directory.CreateDirectory does nothing for a folder that already exists and
                    // returns its info, so an existing folder counts as created.
                    if (!Directory.CreateDirectory(directoryLocation).Exists)
                    {
                        // Thrown here only to reach the catch below. That catch shows the
                        // localized CantCreateFolder text, the path and the exception message in a
                        // box, and returns false.
                        throw new Exception(String.Format(LocalizationString.GetGeneralString("CantCreateFolder") + "{0}", directoryLocation));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(String.Format(LocalizationString.GetGeneralString("CantCreateFolder") + " {0}, {1}", directoryLocation, ex.Message));
                    isDirCreated = false;
                }
            }
            else
            {
                isDirCreated = false;
            }
            return isDirCreated;
        }

        public static bool CreateDirectoryOnServer(string directoryLocation, string message1, string message2, string globalBrandProductTitle)
        {
            bool isDirCreated = false;
            try
            {
                if (TryCreateDirectoryOnServer(directoryLocation, message1, message2, globalBrandProductTitle))
                {
                    isDirCreated = true;
                }
            }
            catch (Exception)
            {
                // Reached only for exceptions outside the Try method's own handling, such as ones
                // from MessageBox.Show or ConfigureSQL. The user is shown nothing in that case.
                GlobalLog.Log(GlobalLog.LogLevel.Error, "Could not create directory {0}", directoryLocation);
            }

            return isDirCreated;
        }

        private static bool TryCreateDirectoryOnServer(string directoryLocation, string message1, string message2, string globalBrandProductTitle)
        {
            bool isDirCreated = true;
            if (MessageBox.Show(message1, globalBrandProductTitle, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                ConfigureSQL objConfigureSQL = new ConfigureSQL();

                if (!objConfigureSQL.createFolderOnServer(directoryLocation))
                {
                    // Only an explicit No gives false here. Answering Yes keeps isDirCreated true
                    // even though createFolderOnServer reported that the folder was not made.
                    if (MessageBox.Show(message2, globalBrandProductTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                        isDirCreated = false;
                }
            }
            else
            {
                isDirCreated = false;
            }

            return isDirCreated;
        }
    }
}
