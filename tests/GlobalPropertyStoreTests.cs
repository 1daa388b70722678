/*
 * Checks GlobalPropertyStore in several situations. It covers loading InstallGlobal attributes
 * with decryption, name lookups, custom properties, pipe-separated setup-type matching, a
 * write-once connection string, change events shared with clones, and the advanced encryption key
 * read from a registry path built from brand root and display version.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    public class GlobalPropertyStoreTests : TestEnvironment
    {
        [Fact]
        public void LoadsEncryptedAndCustomValuesAndReadsThemByName()
        {
            // The encrypted attributes are expected to come back as plain text when the store is
            // built with true.
            var store = new GlobalPropertyStore(new XElement("InstallGlobal",
                new XAttribute("globalConnectionString", EncryptDecrypt.EncryptString("Server=db;Password=s3cret;")),
                new XAttribute("globalEEMDbLoginPassword", EncryptDecrypt.EncryptString("dbpass")),
                new XAttribute("globalSetupType", "Install|Upgrade"),
                new XAttribute("Custom_Colour", "blue")), true);

            Assert.Equal("Server=db;Password=s3cret;", store.GlobalConnectionString);
            // Lookup uses a lower-case name that differs from the attribute:
            // globalsystemdatabasepassword returns the globalEEMDbLoginPassword value.
            Assert.Equal("dbpass", store.GetPropertyValue("globalsystemdatabasepassword"));
            Assert.Equal("blue", store.CustomPropertiesDictionary["Custom_Colour"]);
            // The setup type is Install|Upgrade, and a query matches when it shares a listed type:
            // Backup|Upgrade matches on Upgrade, while Backup|Restore shares none.
            Assert.True(store.IsCurrentSetupType("Backup|Upgrade"));
            Assert.False(store.IsCurrentSetupType("Backup|Restore"));
        }

        [Fact]
        public void ConnectionStringIsWriteOnceUntilReset()
        {
            var store = new GlobalPropertyStore();
            store.GlobalConnectionString = "first";
            // A second value arriving through XML must not replace the first, and the AppDomain
            // data slot keeps the first value as well.
            store.SetValueByXml(new XElement("InstallGlobal", new XAttribute("globalConnectionString", "second")), false);
            Assert.Equal("first", store.GlobalConnectionString);
            Assert.Equal("first", System.AppDomain.CurrentDomain.GetData("PM_INST_GLOBAL_CONNECTION_STRING"));

            // Only after ResetConnectionStrings can a new value be stored.
            store.ResetConnectionStrings();
            store.GlobalConnectionString = "third";
            Assert.Equal("third", store.GlobalConnectionString);
        }

        [Fact]
        public void ChangeEventFiresOnlyForNewValuesAndClonesShareIt()
        {
            var store = new GlobalPropertyStore();
            var changes = new List<string>();
            store.GlobalPropChangedEvent += (sender, args) =>
                changes.Add(args.xElement.Attribute("PropertyName").Value + "=" + args.xElement.Attribute("PropertyValue").Value);
            store.GlobalSetupType = "Install";
            // Setting the same value again raises no second event.
            store.GlobalSetupType = "Install";
            var clone = (GlobalPropertyStore)store.Clone();
            // The clone's change reaches the same subscriber list and shares InstanceId, yet the
            // original keeps Install.
            clone.GlobalSetupType = "Upgrade";
            // Null is reported with an empty PropertyValue.
            clone.GlobalSetupType = null;

            Assert.Equal(new[] { "GlobalSetupType=Install", "GlobalSetupType=Upgrade", "GlobalSetupType=" }, changes);
            Assert.Equal("Install", store.GlobalSetupType);
            Assert.Equal(store.InstanceId, clone.InstanceId);
        }

        [Fact]
        public void AdvancedEncryptionKeyComesFromTheRegistry()
        {
            // The key path is globalBrandRegistryRoot plus globalDisplayVersion, and SystemKey is
            // expected to be read from it when globalUseAdvancedEncryption is true.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Brand\Product\7.1"))
                key.SetValue("SystemKey", "registry-key-value");

            var store = new GlobalPropertyStore(new XElement("InstallGlobal",
                new XAttribute("globalUseAdvancedEncryption", "true"),
                new XAttribute("globalBrandRegistryRoot", @"SOFTWARE\Brand\Product"),
                new XAttribute("globalDisplayVersion", "7.1")), false);

            Assert.Equal("registry-key-value", store.GlobalAdvancedEncryptionKey);
        }
    }
}
