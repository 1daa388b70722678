/*
 * Covers the Compare helpers for version strings, pipe-separated lists and registry values, the
 * getter that VariableStore registers on the AppDomain, and the TraceSource Warning and Error
 * shorthands. The registry tests write under HKLM's Uninstall key, into the per-run registry
 * folder that TestEnvironment sets up, and then read that key back through Compare.
 */
using System;
using System.Diagnostics;
using System.IO;
using Installer.InstallerUtil;
using InstallTools;
using InstallTools.Extensions;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    public class UtilityTests : TestEnvironment
    {
        [Fact]
        public void VersionsCompareByTheirNumberedParts()
        {
            var compare = new Compare();
            // Dotted parts compare as numbers, one part at a time: 7.2.1 beats 7.1.9 at the second
            // part.
            Assert.True(compare.IsValueGreaterAsDoubles("7.2.1", "7.1.9"));
            // 10 is greater than 9 as a number, though "1.10" sorts before "1.9" as text.
            Assert.True(compare.IsValueGreaterAsDoubles("1.10.0", "1.9.0"));
            Assert.False(compare.IsValueGreaterAsDoubles("7.1", "7.1"));
            Assert.True(compare.IsValueGreaterOrEqualAsDoubles("7.1", "7.1"));
            // A blank value never counts as greater.
            Assert.False(compare.IsValueGreaterAsDoubles(" ", "1"));
            // The target matches one item of the list regardless of case.
            Assert.True(Compare.IsTargetStringInPipeSeparatedString("Install|Upgrade", "UPGRADE"));
        }

        [Fact]
        public void RegistryValuesAndNewerDisplayVersion()
        {
            // CompareProduct gets both DisplayVersion and a DWord Completed of 1; HalfProduct
            // below gets DisplayVersion only.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CompareProduct"))
            {
                key.SetValue("DisplayVersion", "7.2.0");
                key.SetValue("Completed", 1, RegistryValueKind.DWord);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\HalfProduct"))
                key.SetValue("DisplayVersion", "9.0");
            var compare = new Compare();

            // Spaces around the key path and around the expected value are ignored.
            Assert.True(compare.IsRegistryKeyValueSet(@" SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CompareProduct ", "DisplayVersion", " 7.2.0 "));
            // A value name the key does not hold gives false.
            Assert.False(compare.IsRegistryKeyValueSet(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CompareProduct", "Publisher", "7.2.0"));
            // True when the installed 7.2.0 is newer than 7.1.5; 7.3 is newer than the installed
            // version, so false.
            Assert.True(compare.CheckForNewerDisplayVersion("CompareProduct", "7.1.5"));
            Assert.False(compare.CheckForNewerDisplayVersion("CompareProduct", "7.3"));
            // A version with a non-numeric suffix gives false.
            Assert.False(compare.CheckForNewerDisplayVersion("CompareProduct", "7.3.0-beta"));
            // 9.0 is newer than 7.3, yet the result is false; this key differs from CompareProduct
            // only in lacking Completed.
            Assert.False(compare.CheckForNewerDisplayVersion("HalfProduct", "7.3"));
        }

        [Fact]
        public void VariableStoreIsSharedThroughTheAppDomainGetter()
        {
            VariableStore.Instance["installPath"] = "/opt/product";
            // The getter reads the live store: a name never set gives null, and a later change is
            // seen at once.
            var getter = (Func<string, string>)AppDomain.CurrentDomain.GetData("PM_INST_GET_VARIABLE");
            Assert.Equal("/opt/product", getter("installPath"));
            Assert.Null(getter("neverSet"));
            VariableStore.Instance["installPath"] = "/srv/product";
            Assert.Equal("/srv/product", getter("installPath"));
        }

        [Fact]
        public void TraceShorthandsWriteTheirEventType()
        {
            var written = new StringWriter();
            // Replacing the listeners with a single StringWriter-backed listener lets the test
            // read the "source Type: id : message" lines.
            var source = new TraceSource("UtilityTests", SourceLevels.All);
            source.Listeners.Clear();
            source.Listeners.Add(new TextWriterTraceListener(written));
            // With no id given, Warning writes id 0.
            source.Warning("disk {0} low", "C:");
            source.Error(42, "failed");
            source.Flush();

            Assert.Contains("UtilityTests Warning: 0 : disk C: low", written.ToString());
            Assert.Contains("UtilityTests Error: 42 : failed", written.ToString());
        }
    }
}
