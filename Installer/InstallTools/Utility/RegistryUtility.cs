using Microsoft.Win32;
using System;

namespace InstallTools.Utility
{
  /// <summary>
  /// Reads and deletes uninstall entries under HKEY_LOCAL_MACHINE. In a 32-bit process on 64-bit
  /// Windows this is the redirected 32-bit view.
  /// </summary>
  internal class RegistryUtility
  {
    /// <summary>
    /// Check if a product is still in the uninstall registry table, i.e. doesn't know if rebootRequired
    /// </summary>
    /// <param name="productGuid">productGuid</param>
    public static bool IsMsiInstalled(string productGuid)
    {
      try
      {
        // The guid is expected without braces, which are added here, so "ABC" looks up
        // ...\Uninstall\{ABC}.
        string uninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{" + productGuid + @"}";
        RegistryKey uninstallEntry = Registry.LocalMachine.OpenSubKey(uninstallPath);

        Installer.InstallerUtil.GlobalLog.Log(Installer.InstallerUtil.GlobalLog.LogLevel.Debug, @"Checking for key in SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\, key is " + productGuid);

        // Enforce "DisplayName" in msi's Add/Remove Registry
        if (uninstallEntry == null)
        {
          return false;
        }
        object displayName = uninstallEntry.GetValue("DisplayName");
        uninstallEntry.Close();
        if (displayName == null)
          Installer.InstallerUtil.GlobalLog.Log(Installer.InstallerUtil.GlobalLog.LogLevel.Debug, "Product has an entry in the uninstall registry, but does not have a DisplayName - continuing.");
        // True only when the key exists and has a DisplayName value. An entry without one counts
        // as not installed, and any exception, such as denied access, is logged and also gives
        // false.
        return displayName != null;
      }
      catch (Exception err)
      {
        Installer.InstallerUtil.GlobalLog.Log(Installer.InstallerUtil.GlobalLog.LogLevel.Debug, @"IsMsiInstalled has exception: " + err);
        return false;
      }
    }

    /// <summary>
    /// Removes the uninstall registry entry of a product
    /// </summary>
    /// <param name="productGuid">productGuid</param>
    public static void RemoveMsiUninstallRegistry(string productGuid)
    {
      try
      {
        Guid parsedGuid;
        // A value that parses as a Guid is wrapped in braces, once. Anything else is used as the
        // subkey name unchanged.
        if (Guid.TryParse(productGuid, out parsedGuid))
        {
          productGuid = "{" + productGuid.Trim('{', '}') + "}";
        }
        // Passing false makes a missing key no error. Other failures are logged as warnings and
        // not rethrown.
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + productGuid, false);
      }
      catch (Exception err)
      {
        Installer.InstallerUtil.GlobalLog.Log(Installer.InstallerUtil.GlobalLog.LogLevel.Warning, "Error removing guid {0}: {1}", productGuid, err);
      }
    }
  }
}
