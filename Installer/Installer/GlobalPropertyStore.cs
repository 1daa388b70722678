/*
 * Holds the installer's shared settings as typed properties and moves them to and from one flat
 * XML element named InstallGlobal, whose attributes carry the values. SetValueByXml reads such an
 * element into the properties. The GlobalElement, GlobalEncrypted and GlobalProtected views each
 * build a fresh element through ExportGlobalToXml, and they differ in how passwords, keys and
 * connection strings are handled. Some properties notify listeners through GlobalPropChangedEvent
 * when their value really changes, and four connection strings accept a value only while unset,
 * until ResetConnectionStrings clears them. Each constructed instance also publishes its
 * GetPropertyValue delegate and a few values as AppDomain data, so other code can read settings by
 * name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using InstallTools.Utility;
using Installer.InstallerUtil;

namespace Installer
{
    /// <summary>
    /// Every value lives in instance fields. Nothing here is static except the computed
    /// GlobalIs64Bit and the private helpers. Outside the object, state is shared only through the
    /// AppDomain entries written by the constructor and by the GlobalConnectionString and
    /// GlobalProgramFileFolder setters.
    /// </summary>
    public class GlobalPropertyStore : ICloneable
    {
        // this is a globally unique guid to identify an instance
        public string InstanceId { get; } = Guid.NewGuid().ToString();

        #region Properties

        /// <summary>
        /// Raised synchronously from FirePropChangedEvent inside the change-checked setters. Those
        /// setters are also used by SetValueByXml, so handlers run in the middle of an import and
        /// see a store where only part of the element has been applied yet. Assigning a value equal
        /// to the current one raises nothing. ExportGlobalToXml never assigns a change-checked
        /// property, so reading GlobalElement or its siblings raises no event.
        /// </summary>
        public event EventHandler<XElementArgs> GlobalPropChangedEvent;

        /// <summary>
        /// Created in the parameterless constructor and never replaced, so the reference handed out
        /// by CustomPropertiesDictionary stays valid for the lifetime of the instance. A Clone
        /// shares this same dictionary object with the store it was copied from, so entries added
        /// through either one are visible to both.
        /// </summary>
        private Dictionary<string, string> _customPropertiesDictionaryPriv;

        // This property holds custom GlobalProperty settings read from our command line, or XMLs.
        public Dictionary<string, string> CustomPropertiesDictionary
        {
            // There is no setter: callers add or change entries by mutating the returned
            // dictionary. SetValueByXml fills it with every attribute whose name starts with
            // Custom_, keeping the prefix in the key. ExportGlobalToXml writes every entry back as
            // an attribute before any fixed attribute, so a fixed attribute with the same name
            // replaces the custom one in the output.
            get { return _customPropertiesDictionaryPriv; }
        }

        /// <summary>
        /// Nulls the four backing fields directly instead of going through the setters, because
        /// those setters accept a value only while their field is null. After this call each of the
        /// four connection strings can be assigned exactly once more, for example by a later
        /// SetValueByXml.
        /// </summary>
        public void ResetConnectionStrings()
        {
            _globalConnectionString = null;
            _globalAppModsConnectionString = null;
            _globalIonDataConnectionString = null;
            _globalIonNetworkConnectionString = null;
            GlobalLog.Log(GlobalLog.LogLevel.Info, "Global connection string reset was performed.");
        }

        /// <summary>
        /// Written by the export in all three modes and restored through SetBooleanValue. When it
        /// is true after an import and the element supplied no key, SetValueByXml tries to obtain
        /// GlobalAdvancedEncryptionKey itself from the registry-based lookup near the end of that
        /// method.
        /// </summary>
        public bool GlobalUseAdvancedEncryption { get; set; }

        // Indicates the keys were retrieved from a backup location
        // so that part of the import key wizard will be skipped
        public bool GlobalHideImportKeyPage { get; set; }

        // Indicates the keys were retrieved from a current location
        // so that part of the export key wizard will be skipped
        public bool GlobalHideExportKeyPage { get; set; }

        // Indicates the keys will be overwriting the existing key registry value
        // so that part of the export key wizard will be skipped
        public bool GlobalIsOverwritingKey { get; set; }

        // Value used to save setting of whether the supervisor password will get changed or not
        public bool GlobalChangeSupervisorPassword { get; set; }

        // Value used to save setting of whether the database password will get changed or not
        public bool GlobalChangeDatabaseAccountPassword { get; set; }

        // Value used to save setting of whether the windows password will get changed or not
        public bool GlobalChangeWindowsAccountPassword { get; set; }

        // Value used to save security key file location and name
        public string GlobalSecurityKeyFilename { get; set; }

        // Advanced Encryption Key
        public string GlobalAdvancedEncryptionKey { get; set; }

        /// <summary>
        /// ExportGlobalToXml may write a globalAction of Upgrade, Backup or Restore that differs
        /// from this property, without changing the property. SetValueByXml does assign the
        /// property, but there the globalAction attribute from the XML takes precedence over those
        /// derived values.
        /// </summary>
        public string GlobalAction { get; set; } // This action represents the possible actions that can be taken from the MPM Setup/Uninstall application.
        public string GlobalSetupPath { get; set; } // This action represents the path to the folder containing MPMSetup.exe
        public string GlobalMaxInstallPath { get; set; } // This path represents the absolute path to the setup file maxinstall.exe
        public string GlobalProductGuid { get; set; }
        public string GlobalWindowsInstallerGuids { get; set; }

        // This property holds project Publisher taken from <Publisher> node belonging to Product.Project.wxs
        public string GlobalPublisher { get; set; }
        /// <summary>
        /// Exported through Uri.ToString and rebuilt with the Uri constructor on import. Attribute
        /// text that is not an absolute URI makes the constructor throw UriFormatException, which
        /// SetValueByXml does not catch, so the import stops at that point with all earlier
        /// assignments already applied.
        /// </summary>
        public Uri GlobalUrlInfoAbout { get; set; }

        // This property holds project display version taken from <ProductVersion> node belonging to InstallSettings.wxs
        public string GlobalDisplayVersion { get; set; }

        // This property holds Install Product Name taken from later definition of ARPPRODUCTNAME:
        // Below mentioned base forms will get generated
        // PMIUNINST can get install product name 
        // <Family><Directory-Aspect>_@_<GUID> 
        public string GlobalInstallProductName { get; set; }
        public string GlobalPreviousInstallProductName { get; set; }

        // keep a separate reference & getter for the network share name
        public string GlobalNetworkShareName { get; set; }

        // These properties will hold variables taken from "Product-LangId.wxs"
        public string GlobalValidUpgradeGuids { get; set; }
        public string GlobalValidUpgradeVersions { get; set; }
        public string GlobalValidUpgradeServicePacks { get; set; }
        public string GlobalValidUpgradeServicePack { get; set; }
        public string GlobalIgnoreServicePackCheck { get; set; }

        public string GlobalInvalidUpgradeVersions { get; set; }
        public string GlobalInvalidUpgradeGuids { get; set; }
        public string GlobalUpgradeFromVersion { get; set; }
        public string GlobalUpgradeFromRegKey { get; set; }

        public string GlobalUpgradeLangPackGuid { get; set; }
        public string GlobalUpgradeInstLangGuid { get; set; }
        public string GlobalUpgradeInstLangCultureName { get; set; }
        public string GlobalUpgradeFromGuid { get; set; }

        // This action represents the possible action that can be taken from the Maxinstaller bootstrapper.
        private string m_globalSetupType;
        /// <summary>
        /// Holds one or more setup type names separated by '|', which IsCurrentSetupType splits
        /// when testing membership. The setter compares strings ordinally, so a value that differs
        /// only in case still counts as a change and raises the event.
        /// </summary>
        public string GlobalSetupType
        {
            get { return this.m_globalSetupType; }
            set
            {
                if (this.m_globalSetupType != value)
                {
                    this.m_globalSetupType = value;
                    FirePropChangedEvent("GlobalSetupType", value);
                }
            }
        }

        // This action represents the possible actions that can be taken from the Maxinstaller bootstrapper 
        // Here it can be initialized using Properties of UX and service side setups properties converted to respective terminologies.
        // This is the only thing list that we can iterate to know which are the possible actions that can be taken
        private Dictionary<string, string> m_globalSetupTypesStrings;
        /// <summary>
        /// The getter creates an empty dictionary on first access, so callers never receive null.
        /// Assigning null through the setter only makes the next get create a new, empty
        /// dictionary. This dictionary takes no part in the XML export or import, so its contents
        /// do not survive a round trip.
        /// </summary>
        public Dictionary<string, string> GlobalSetupTypesStrings
        {
            get
            {
                if (m_globalSetupTypesStrings == null)
                {
                    m_globalSetupTypesStrings = new Dictionary<string, string>();
                }
                return m_globalSetupTypesStrings;
            }

            set { m_globalSetupTypesStrings = value; }
        }

        // This action represents the possible server types that can exist if taken from input xml.
        private string m_globalServerType;
        /// <summary>
        /// Exported as globalServerType and read back by SetValueByXml. The import assigns it
        /// through this setter, so the event fires only when the imported text differs from the
        /// current value.
        /// </summary>
        public string GlobalServerType
        {
            get { return this.m_globalServerType; }
            set
            {
                if (this.m_globalServerType != value)
                {
                    this.m_globalServerType = value;
                    FirePropChangedEvent("GlobalServerType", value);
                }
            }
        }

        // This action represents the possible Sql types that can exist.
        private string m_globalSqlType;
        /// <summary>
        /// Follows the same change-checked pattern. Because SetValueByXml passes the current value
        /// as the fallback, importing an element without globalSqlType reassigns the same string,
        /// and this setter stays silent.
        /// </summary>
        public string GlobalSqlType
        {
            get { return this.m_globalSqlType; }
            set
            {
                if (this.m_globalSqlType != value)
                {
                    this.m_globalSqlType = value;
                    FirePropChangedEvent("GlobalSqlType", value);
                }
            }
        }

        // This represents the Sql log on mode.
        private string m_globalSqlLogOnMode;
        public string GlobalSqlLogOnMode
        {
            get { return this.m_globalSqlLogOnMode; }
            set
            {
                if (this.m_globalSqlLogOnMode != value)
                {
                    this.m_globalSqlLogOnMode = value;
                    FirePropChangedEvent("GlobalSqlLogOnMode", value);
                }
            }
        }

        // This represents the DSD Sql log on mode.
        private string m_globalDsdSqlLogOnMode;
        /// <summary>
        /// Its XML attribute is spelled GlobalDsdSqlLogOnMode with a capital G in both the export
        /// and the import, unlike the lowercase-first names used for most attributes. Both
        /// spellings must stay identical for the value to survive a round trip, because attribute
        /// lookup in System.Xml.Linq is case-sensitive.
        /// </summary>
        public string GlobalDsdSqlLogOnMode
        {
            get { return this.m_globalDsdSqlLogOnMode; }
            set
            {
                if (this.m_globalDsdSqlLogOnMode != value)
                {
                    this.m_globalDsdSqlLogOnMode = value;
                    FirePropChangedEvent("GlobalDsdSqlLogOnMode", value);
                }
            }
        }

        // Store the user global installation directory
        private string m_globalInstallDir;
        /// <summary>
        /// Change-checked and raises the event, but it is not among the values ExportGlobalToXml
        /// writes, so it is not carried through an XML round trip.
        /// </summary>
        public string GlobalInstallDir
        {
            get { return m_globalInstallDir; }
            set
            {
                if (m_globalInstallDir != value)
                {
                    m_globalInstallDir = value;
                    FirePropChangedEvent("GlobalInstallDir", value);
                }
            }
        }

        // Store the windows username
        private string m_globalUserName = string.Empty;
        /// <summary>
        /// Starts as an empty string rather than null, so ExportGlobalToXml writes a globalUserName
        /// attribute even before anything has been assigned. If null is assigned later, the
        /// attribute is skipped, because it is written without ignoreNull.
        /// </summary>
        public string GlobalUserName
        {
            get { return m_globalUserName; }
            set
            {
                if (m_globalUserName != value)
                {
                    m_globalUserName = value;
                    FirePropChangedEvent("GlobalUserName", value);
                }
            }
        }

        // This holds the supervisor name
        private string m_globalSupervisorName;
        public string GlobalSupervisorName
        {
            get { return this.m_globalSupervisorName; }
            set
            {
                if (this.m_globalSupervisorName != value)
                {
                    this.m_globalSupervisorName = value;
                    FirePropChangedEvent("GlobalSupervisorName", value);
                }
            }
        }

        // The user 1 name
        private string m_globalUserName1;
        /// <summary>
        /// The three user names are exported in every mode. Only the matching passwords are limited
        /// to the plain export.
        /// </summary>
        public string GlobalUserName1
        {
            get { return this.m_globalUserName1; }
            set
            {
                if (this.m_globalUserName1 != value)
                {
                    this.m_globalUserName1 = value;
                    FirePropChangedEvent("GlobalUserName1", value);
                }
            }
        }

        // The user 2 name
        private string m_globalUserName2;
        public string GlobalUserName2
        {
            get { return this.m_globalUserName2; }
            set
            {
                if (this.m_globalUserName2 != value)
                {
                    this.m_globalUserName2 = value;
                    FirePropChangedEvent("GlobalUserName2", value);
                }
            }
        }

        // The user 3 name
        private string m_globalUserName3;
        public string GlobalUserName3
        {
            get { return this.m_globalUserName3; }
            set
            {
                if (this.m_globalUserName3 != value)
                {
                    this.m_globalUserName3 = value;
                    FirePropChangedEvent("GlobalUserName3", value);
                }
            }
        }

        // The user 1 password
        private string m_globalUserPassword1;
        /// <summary>
        /// Only the plain export, GlobalElement, writes this password. GlobalEncrypted and
        /// GlobalProtected leave it out. SetValueByXml reads it back as plain text whatever
        /// isEncrypted says, so a value must not arrive in encrypted form.
        /// </summary>
        public string GlobalUserPassword1
        {
            get { return this.m_globalUserPassword1; }
            set
            {
                if (this.m_globalUserPassword1 != value)
                {
                    this.m_globalUserPassword1 = value;
                    FirePropChangedEvent("GlobalUserPassword1", value);
                }
            }
        }

        // The user 2 password
        private string m_globalUserPassword2;
        public string GlobalUserPassword2
        {
            get { return this.m_globalUserPassword2; }
            set
            {
                if (this.m_globalUserPassword2 != value)
                {
                    this.m_globalUserPassword2 = value;
                    FirePropChangedEvent("GlobalUserPassword2", value);
                }
            }
        }

        // The user 3 password
        private string m_globalUserPassword3;
        public string GlobalUserPassword3
        {
            get { return this.m_globalUserPassword3; }
            set
            {
                if (this.m_globalUserPassword3 != value)
                {
                    this.m_globalUserPassword3 = value;
                    FirePropChangedEvent("GlobalUserPassword3", value);
                }
            }
        }

        // The registered company name that the user will type in when requested
        private string m_globalCompanyName = string.Empty;
        /// <summary>
        /// Starts as an empty string, like GlobalUserName, so the globalCompanyName attribute
        /// exists even on a freshly constructed store.
        /// </summary>
        public string GlobalCompanyName
        {
            get { return this.m_globalCompanyName; }
            set
            {
                if (this.m_globalCompanyName != value)
                {
                    this.m_globalCompanyName = value;
                    FirePropChangedEvent("GlobalCompanyName", value);
                }
            }
        }

        // The product key that the user will type in when requested
        private string m_globalProductKey;
        /// <summary>
        /// Unlike its neighbours, this setter raises no event for the key itself. On a change it
        /// sets GlobalProductKeyVerifyStatus to NeedVerify, and that setter raises the event only
        /// if the status was different. Example: with the status at any value other than
        /// NeedVerify, changing the key fires one GlobalProductKeyVerifyStatus event. Changing the
        /// key again before anything sets a new status fires none, because the status is already
        /// NeedVerify.
        /// </summary>
        public string GlobalProductKey
        {
            get { return this.m_globalProductKey; }
            set
            {
                if (this.m_globalProductKey != value)
                {
                    m_globalProductKey = value;

                    // We reset Product Key verification status here, when product key value changes
                    GlobalProductKeyVerifyStatus = ProductKeyVerifyStatus.NeedVerify;
                }
            }
        }

        // Product key verification status
        private ProductKeyVerifyStatus m_globalProductKeyVerifyStatus;

        /// <summary>
        /// The enum value is passed boxed to FirePropChangedEvent, and the XAttribute created there
        /// turns it into its name text. The status is not written by the export, so an import that
        /// changes the product key leaves it at NeedVerify through the key setter.
        /// </summary>
        public ProductKeyVerifyStatus GlobalProductKeyVerifyStatus
        {
            get { return this.m_globalProductKeyVerifyStatus; }
            set
            {
                if (this.m_globalProductKeyVerifyStatus != value)
                {
                    m_globalProductKeyVerifyStatus = value;
                    FirePropChangedEvent("GlobalProductKeyVerifyStatus", m_globalProductKeyVerifyStatus);
                }
            }
        }

        // Store value of Database Server inputted
        private string m_GlobalDatabaseServer;

        /// <summary>
        /// Holds a host name, optionally followed by a backslash and an instance name.
        /// ExportGlobalToXml splits it at the last backslash into globalDBName and
        /// globalSqlInstanceName, and SetValueByXml joins those two attributes back together.
        /// </summary>
        public string GlobalDatabaseServer
        {
            get { return m_GlobalDatabaseServer; }
            set
            {
                if (m_GlobalDatabaseServer != value)
                {
                    m_GlobalDatabaseServer = value;
                    FirePropChangedEvent("GlobalDatabaseServer", m_GlobalDatabaseServer);
                }
            }
        }

        // Brand properties
        private string m_globalBrandCompanyName;
        /// <summary>
        /// The brand properties use plain setters without change checks, so assigning them never
        /// raises GlobalPropChangedEvent, not even during an import that changes them.
        /// </summary>
        public string GlobalBrandCompanyName
        {
            get { return m_globalBrandCompanyName; }
            set { m_globalBrandCompanyName = value; }
        }

        private string m_globalBrandPreviousCompanyName;
        public string GlobalBrandPreviousCompanyName
        {
            get { return m_globalBrandPreviousCompanyName; }
            set { m_globalBrandPreviousCompanyName = value; }
        }

        private string m_globalBrandProductName;
        public string GlobalBrandProductName
        {
            get { return m_globalBrandProductName; }
            set { m_globalBrandProductName = value; }
        }

        private string m_globalBrandPreviousProductName;
        public string GlobalBrandPreviousProductName
        {
            get { return m_globalBrandPreviousProductName; }
            set { m_globalBrandPreviousProductName = value; }
        }

        private string m_globalBrandProductFormalName;
        public string GlobalBrandProductFormalName
        {
            get { return m_globalBrandProductFormalName; }
            set { m_globalBrandProductFormalName = value; }
        }

        private string m_globalBrandProductRangeName;
        public string GlobalBrandProductRangeName
        {
            get { return m_globalBrandProductRangeName; }
            set { m_globalBrandProductRangeName = value; }
        }

        private string m_globalBrandProductRangeAndFormalName;
        public string GlobalBrandProductRangeAndFormalName
        {
            get { return m_globalBrandProductRangeAndFormalName; }
            set { m_globalBrandProductRangeAndFormalName = value; }
        }

        private string m_globalBrandProductTitle;
        public string GlobalBrandProductTitle
        {
            get { return m_globalBrandProductTitle; }
            set { m_globalBrandProductTitle = value; }
        }

        /// <summary>
        /// Exported and imported like the other brand values. It is also one half of the registry
        /// key path that SetValueByXml builds when it has to look up the advanced encryption key.
        /// </summary>
        private string m_globalBrandRegistryRoot;
        public string GlobalBrandRegistryRoot
        {
            get { return m_globalBrandRegistryRoot; }
            set { m_globalBrandRegistryRoot = value; }
        }

        // the ION system user
        private string m_GlobalBrandSystemUser;
        /// <summary>
        /// Exported and imported under the attribute name globalBrandEEMUser, not under a name
        /// derived from the property name.
        /// </summary>
        public string GlobalBrandSystemUser
        {
            get { return m_GlobalBrandSystemUser; }
            set { m_GlobalBrandSystemUser = value; }
        }

        private string m_globalBrandSQLUser;
        public string GlobalBrandSqlUser
        {
            get { return m_globalBrandSQLUser; }
            set { m_globalBrandSQLUser = value; }
        }

        private string m_GlobalBrandSqlPassword;
        /// <summary>
        /// Paired with GlobalBrandIonSqlPassword on export: both are written only when both are
        /// non-null and the export is not encrypting. This means neither appears in GlobalEncrypted
        /// or GlobalProtected, and nothing is written if only one of the two is set.
        /// </summary>
        public string GlobalBrandSqlPassword
        {
            get { return m_GlobalBrandSqlPassword; }
            set { m_GlobalBrandSqlPassword = value; }
        }

        private string m_GlobalBrandIONSqlPassword;
        public string GlobalBrandIonSqlPassword
        {
            get { return m_GlobalBrandIONSqlPassword; }
            set { m_GlobalBrandIONSqlPassword = value; }
        }
        // Support for CEIP
        private bool m_globalCustomerExperienceProgramOptIn = true;
        /// <summary>
        /// Defaults to true, so an export from a fresh store writes true. An import without the
        /// attribute keeps the current value, because SetBooleanValue falls back to it.
        /// </summary>
        public bool GlobalCustomerExperienceProgramOptIn
        {
            get { return this.m_globalCustomerExperienceProgramOptIn; }
            set
            {
                if (this.m_globalCustomerExperienceProgramOptIn != value)
                {
                    this.m_globalCustomerExperienceProgramOptIn = value;
                    FirePropChangedEvent("GlobalCustomerExperienceProgramOptIn", value);
                }
            }
        }

        // Support for CSCP
        private bool? m_globalConnectedServicesOptIn = false;
        /// <summary>
        /// Nullable and backed by a field with a different name, starting as false. SetValueByXml
        /// assigns it only when the globalCloudAgentAllowConnection attribute exists, so an import
        /// can set it to true or false but never back to null.
        /// </summary>
        public bool? GlobalCloudAgentAllowConnection
        {
            get { return this.m_globalConnectedServicesOptIn; }
            set { this.m_globalConnectedServicesOptIn = value; }
        }

        // Store for check boxes and text boxes in the ION Network Database Checkboxes Parameters page
        public string GlobalIonNetworkDBSize { get; set; }
        /// <summary>
        /// These size values are stored as strings. The export and import pass the text through
        /// unchanged, unlike the growth settings, which are parsed with int.Parse on import.
        /// </summary>
        public string GlobalIonDataDBSize { get; set; }
        public string GlobalIonSystemLogDBSize { get; set; }
        public string GlobalIonConfigFolderSize { get; set; }
        public string GlobalSpaceRequired { get; set; }

        public string GlobalPreviousIonServerName { get; set; }
        public string GlobalPreviousIonVersion { get; set; }
        public string GlobalPreviousIonVersionOnRestore { get; set; }
        public string GlobalPreviousIonServicePack { get; set; }
        public string GlobalPreviousIonServicePackOnRestore { get; set; }
        public string GlobalPreviousIonReportServerPath { get; set; }
        public string GlobalPreviousIonSystemPath { get; set; }
        public string GlobalPreviousIonConfigPath { get; set; }
        public string GlobalIonDataDBPhysicalPath { get; set; }
        public string GlobalIonNetworkDBPhysicalPath { get; set; }
        public string GlobalDBNameSuffix { get; set; }
        public string GlobalIonSystemLogDBPhysicalPath { get; set; }
        public string GlobalIonDataDBLogicalDataName { get; set; }
        public string GlobalIonNetworkDBLogicalDataName { get; set; }
        public string GlobalIonSystemLogDBLogicalDataName { get; set; }
        public string GlobalIonDataDBLogicalLogName { get; set; }
        public string GlobalIonNetworkDBLogicalLogName { get; set; }
        public string GlobalIonSystemLogDBLogicalLogName { get; set; }

        // Stores whether InstallOrUpgrade, BackupAndInstall, BackupAndUpgrade, Uninstall, Restore, Backup, or BackupAndRestore is selected
        public string GlobalDetectedSetupType { get; set; }

        // Stores the previous database server
        public string GlobalPreviousDBServer { get; set; }

        // Stores the previous version of this application that was found on the system
        public string GlobalPreviousVersion { get; set; }

        // Stores whether Ion is installed on the machine
        public bool GlobalPreviousIonInstalled { get; set; }

        // Stores whether subscription is available to ION or not
        public bool GlobalIsSubscriptionAvailable { get; set; }

        // Stores whether the current data backup file for previous build backup file name is exists on system or not
        public bool GlobalIsCurrentDataBackupFileExists { get; set; }

        // Stores whether the current network backup file for previous build backup file name is exists on system or not
        public bool GlobalIsCurrentNetworkBackupFileExists { get; set; }

        // Stores whether the current system log backup file for previous build backup file name is exists on system or not
        public bool GlobalIsCurrentSystemlogBackupFileExists { get; set; }

        // Stores whether the Currentconfig folder with the current version of ION exists
        public bool GlobalIsCurrentConfigFolderExists { get; set; }

        // Stores whether the default DBServer name was provided or not
        public bool GlobalIsDBServerDefault { get; set; }


        // Stores whether the space requirement is available or not
        public bool GlobalIsSpaceAvailable { get; set; }

        // Stores the full DB instance name (servernameInstanceName)
        public string GlobalRemoteServer { get; set; }

        public string GlobalApplicationLanguage { get; set; }
        public string GlobalApplicationLanguageID { get; set; }
        public string GlobalLanguageSpecificCulture { get; set; }
        public string GlobalRegionalSetting { get; set; }
        public string GlobalSupportedLanguages { get; set; }

        public string GlobalDatabaseFolder { get; set; }
        public string GlobalSystemDriveFolder { get; set; }

        public string GlobalDatabaseBackupFolder { get; set; }
        public bool GlobalIsDatabaseBackupEnabled { get; set; }

        public string GlobalGenericFileLocation { get; set; }

        // Store the url string for the web report
        public string GlobalWebReportAddress { get; set; }

        // Store the virtual root name
        public string GlobalVirtualRoot { get; set; }

        /// <summary>
        /// Feeds the computed GlobalIsSQLExpress, whose Contains check is case-sensitive: 'Express
        /// Edition' counts as Express, while 'express edition' does not. The export writes both
        /// values, but the import restores only this one, since GlobalIsSQLExpress has no setter.
        /// </summary>
        public string GlobalSQLEdition { get; set; }

        // Store the global setting for Database Detach during uninstall
        public bool GlobalDatabaseDetachOnUninstall { get; set; }

        /// <summary>
        /// Flag returned when SQL Express edition is installed
        /// </summary>
        public bool GlobalIsSQLExpress
        {
            // Example: GlobalSQLEdition == "Express Edition"
            get { return GlobalSQLEdition != null && GlobalSQLEdition.Contains("Express"); }
        }

        // Store the second virtual root name
        public string GlobalSecondaryVirtualRoot { get; set; }

        // Store the uninstall key for the software Currentconfiguration root
        public string GlobalRegistryUninstallRoot { get; set; }

        // Store the setting of value for the IONDBName option.
        public string GlobalExternalDBName { get; set; }

        // Store the user's sql server login id
        public string GlobalLogOn { get; set; }

        // Store the password
        public string GlobalDBPassword { get; set; }

        // Store the password to the database account
        public string GlobalDatabaseAccountPassword { get; set; }

        // Store the password to the windows account
        public string GlobalWindowsAccountPassword { get; set; }

        // Store the dynamic connection string
        private string _globalConnectionString;
        /// <summary>
        /// Write-once. The first assignment made while the field is null is stored and also
        /// published as AppDomain data under PM_INST_GLOBAL_CONNECTION_STRING, so it can be read by
        /// that name. Later assignments, even of identical text, are dropped with an info log until
        /// ResetConnectionStrings runs. Assigning null while unset stores null, which leaves the
        /// property open for the next assignment.
        /// </summary>
        public string GlobalConnectionString
        {
            get { return _globalConnectionString; }
            set
            {
                if (_globalConnectionString == null)
                {
                    _globalConnectionString = value;
                    AppDomain.CurrentDomain.SetData("PM_INST_GLOBAL_CONNECTION_STRING", _globalConnectionString);
                }
                else
                {
                    GlobalLog.Log(GlobalLog.LogLevel.Info, "Attempt to set global connection string.");
                }
            }
        }

        // Store the dynamic app mods connection string
        private string _globalAppModsConnectionString;
        /// <summary>
        /// Follows the same write-once rule, without the AppDomain publication. It is the only
        /// connection string the export encrypts: EncryptDecrypt.EncryptString is applied for
        /// GlobalEncrypted and GlobalProtected, and SetValueByXml decrypts it when isEncrypted is
        /// true.
        /// </summary>
        public string GlobalAppModsConnectionString
        {
            get { return _globalAppModsConnectionString; }
            set
            {
                if (_globalAppModsConnectionString == null)
                {
                    _globalAppModsConnectionString = value;
                }
                else
                {
                    GlobalLog.Log(GlobalLog.LogLevel.Info, "Attempt to set global app mods connection string.");
                }
            }
        }
        /// <summary>
        /// Written only by the plain export and read back as plain text, like the numbered user
        /// passwords.
        /// </summary>
        public string GlobalAppModsUserPassword { get; set; }

        // Store the dynamic ion data connection string
        private string _globalIonDataConnectionString;
        /// <summary>
        /// Write-once like the other connection strings. SetValueByXml assigns it with the current
        /// value as the fallback, so importing into a store where it is already set keeps the
        /// existing value and logs an info line, whatever the XML holds.
        /// </summary>
        public string GlobalIonDataConnectionString
        {
            get { return _globalIonDataConnectionString; }
            set
            {
                if (_globalIonDataConnectionString == null)
                {
                    _globalIonDataConnectionString = value;
                }
                else
                {
                    GlobalLog.Log(GlobalLog.LogLevel.Info, "Attempt to set global ion data connection string.");
                }
            }
        }

        // Store the dynamic ion network connection string
        private string _globalIonNetworkConnectionString;
        /// <summary>
        /// Same rule as GlobalIonDataConnectionString. Once either of these has a value, only
        /// ResetConnectionStrings allows it to change.
        /// </summary>
        public string GlobalIonNetworkConnectionString
        {
            get { return _globalIonNetworkConnectionString; }
            set
            {
                if (_globalIonNetworkConnectionString == null)
                {
                    _globalIonNetworkConnectionString = value;
                }
                else
                {
                    GlobalLog.Log(GlobalLog.LogLevel.Info, "Attempt to set global ion network connection string.");
                }
            }
        }

        // Store the Reporting Services setting chosen.
        public string GlobalReportServer { get; set; }

        public string GlobalReportServerVirtualDir { get; set; }
        public string GlobalReportServerVersion { get; set; } // Store version of Report Server

        // Store the setting of value for the EEMDBServer option.
        public string GlobalSystemDatabaseServer { get; set; }

        public string GlobalSystemServerMachine { get; set; }
        /// <summary>
        /// The localized account names are carried through the XML in both directions unchanged.
        /// Nothing in this class derives or checks them.
        /// </summary>
        public string GlobalNetworkServiceLocalizedName { get; set; }
        public string GlobalNetworkServiceLocalizedNameNoDomain { get; set; }
        public string GlobalLocalSystemLocalizedName { get; set; }
        public string GlobalLocalSystemLocalizedNameNoDomain { get; set; }
        public string GlobalLocalServiceLocalizedName { get; set; }
        public string GlobalLocalServiceLocalizedNameNoDomain { get; set; }
        /// <summary>
        /// These default service account names are exported and imported one for one, under
        /// attribute names equal to the property names with a lowercase first letter.
        /// </summary>
        public string GlobalApplicationCoreServicesDefaultAccount { get; set; } // Application Core Services Local System Service Logon Account
        public string GlobalPMLQueryServerDefaultAccount { get; set; } // PMLQueryServer Local System Service Logon Account
        public string GlobalPMLOPCDefaultAccount { get; set; } // PMLOPC Local System Service Logon Account
        public string GlobalPMLNetmanDefaultAccount { get; set; } // PMLNetman Local System Service Logon Account
        public string GlobalPMLSSDefaultAccount { get; set; } // PMLSS Local System Service Logon Account
        public string GlobalPMLLogServerDefaultAccount { get; set; } // PMLLogServer Local System Service Logon Account
        public string GlobalPMLCMDefaultAccount { get; set; } // PMLCM Local System Service Logon Account

        // Store the user's sql server login id
        public string GlobalSystemDatabaseLogOn { get; set; }

        // Store the password
        private string m_GlobalSystemDatabasePassword;
        /// <summary>
        /// This setter has no change check: every assignment, including null or an unchanged value,
        /// stores the value and then passes it to GlobalLog.AddStringToMask. The export writes it
        /// only in plain mode, under globalEEMDbLoginPassword. The import decrypts that attribute
        /// when isEncrypted is true.
        /// </summary>
        public string GlobalSystemDatabasePassword
        {
            get { return m_GlobalSystemDatabasePassword; }
            set
            {
                m_GlobalSystemDatabasePassword = value;
                GlobalLog.AddStringToMask(value);
            }
        }

        // Set the growth size of the database files.
        public int GlobalDataGrowDataFile { get; set; }
        /// <summary>
        /// The four growth sizes are exported as integer text and read back through
        /// SetNonNullPropertyInt, which uses int.Parse. Text such as '10MB', or a number beyond
        /// Int32, throws FormatException or OverflowException out of SetValueByXml, since neither
        /// exception is caught there.
        /// </summary>
        public int GlobalDataGrowLogFile { get; set; }
        public int GlobalSystemLogGrowDataFile { get; set; }
        public int GlobalSystemLogGrowLogFile { get; set; }

        // Store the setting of value for the EEMDataMDFLocation option.
        public string GlobalDataFileLocation { get; set; }

        // Store the setting of value for the EEMDataLOGLocation option.
        public string GlobalDataLogFileLocation { get; set; }

        // Store the setting of value for the EEMSystemLogMDFLocation option.
        public string GlobalSystemLogDataLocation { get; set; }

        // Store the setting of value for the EEMSystemLogLOGLocation option.
        public string GlobalSystemLogLocation { get; set; }

        // Store the setting of value for the EEMBackupLocation option.
        public string GlobalBackupDir { get; set; }

        // Store the setting of value for the EEMArchiveLocation option.
        public string GlobalArchiveDir { get; set; }

        // Store copyright information
        public string GlobalCopyright { get; set; }

        // Store the reporting services instance name
        public string GlobalReportServerInstanceName { get; set; }

        // Store the reporting services machine name
        public string GlobalReportServerMachineName { get; set; }

        // Store for the ability to force creation of the report database and the setup of its permissions
        public bool GlobalForceReportServerConfiguration { get; set; }

        // Store for the ability to enable installation modification
        public bool GlobalEnableInstallationModification { get; set; }

        // Store for the ablity to skip the Configuration Step
        public bool GlobalEnableSkipConfigurationStep { get; set; }

        // Store the ability to retry the Configuration Step
        public bool GlobalEnableRetryConfigurationStep { get; set; }

        // Store for the ablity to skip the PreUpgrade Step
        public bool GlobalEnableSkipPreUpgradeStep { get; set; }

        // Store the ability to retry the PreUpgrade Step
        public bool GlobalEnableRetryPreUpgradeStep { get; set; }

        // Store the ability to reset the password
        public bool GlobalEnablePasswordReset { get; set; }

        // Store for the ability to continue on preupgrade failures
        public bool GlobalEnableContinueOnPreupgradeFailure { get; set; }

        // Store for the ability to disable installation modification
        public bool GlobalDisableInstallationModification { get; set; }

        // Store whether the product is installed or not.
        public bool GlobalIsCurrentVersionInstalled { get; set; }

        // Store whether report server is selected in Parameters Page 1 or not
        public bool GlobalReportServerSelected { get; set; }

        // Store whether System manager is installed or not.
        public bool GlobalSystemManagerSoftwareInstalled { get; set; }

        // Store whether PowerLogic SCADA is installed or not.
        public bool GlobalPowerLogicInstalled { get; set; }

        // Store whether IonLanguage is installed or not.
        public bool GlobalIsIonLangPackInstalled { get; set; }

        // Store whether Dsd Database is configured or not.
        public bool GlobalIsDsdConfigured { get; set; }

        // Store whether ION Enterprise is installed or not
        public bool GlobalIonEnterpriseInstalled { get; set; }

        // Store for the Operating System Type
        public OSType GlobalSystemType { get; set; }

        // Store for Operating System Product type
        public string GlobalOSProductType { get; set; }

        // Store for the Operating System Pack type
        public uint GlobalOSServicePack { get; set; }

        // Store whether the instance selected for backup/restore is local or remote
        public bool GlobalIsSelectedSqlInstanceLocal { get; set; }

        // This is set to true if the help button has been chosen.
        public bool GlobalShowHelp { get; set; }

        // Authorization to copy the setup.exe, used when showing setups is set to false.
        public bool CopySetupFile { get; set; }

        // Authorization to copy the uninstall.exe, used when showing setups is set to false.
        public bool CopyUninstallFile { get; set; }

        // When we do an upgrade, and the user is using a version of the Enterprise Suite that is
        // more recent than the setup that we are using, we need to display a message the user
        // on the upgrade page explaining why the Continue button is disabled.  However, if
        // we are not upgrading, then we don't need to display this message.  Therefore,
        // we have a public property to hold who the invalid product is and display it on the 
        // upgrade page when it is not null.  This makes display very flexible.
        public string GlobalInvalidProductFound { get; set; }

        // This string holds a pipe delimited list of setup types that are not valid
        // for the console mode.  Anytime you attempt to evaluate the action type
        // on @Perform, take this into account.
        public string GlobalInvalidSetupTypes { get; set; }

        /// <summary>
        /// Stored and round-tripped as a single text value. This class never splits or checks it.
        /// </summary>
        public string GlobalNonInstallSetupTypes { get; set; }

        // Indicates whether the user running setup in a valid user role
        public bool GlobalValidUser { get; set; }

        // Indicates is this a local user?
        public bool GlobalLocalUser { get; set; }

        // Indicates whether the operating system is valid
        public bool GlobalValidOperatingSystem { get; set; }

        // Store the global SQL data folder
        public string GlobalSQLDataRoot { get; set; }

        // Estimated Size to compile ERG data
        public int GlobalEstimatedSize { get; set; }

        /// <summary>
        /// Static and recomputed on every read, so it has no backing field. It is exported as
        /// globalIsx64 and never restored by the import. GetPropertyValue searches instance
        /// properties only, so it cannot reach this property by name.
        /// </summary>
        public static bool GlobalIs64Bit
        {
            get { return TargetSystemInfomation.GetIs64BitOperatingSystem(); }
        }

        // Store dynamic dsd system database password
        private string _globalDsdSystemDatabasePassword = "NotInstantiated_ToBeConfigured";
        /// <summary>
        /// Starts with the text NotInstantiated_ToBeConfigured rather than null, so readers get
        /// that text until something assigns a value.
        /// </summary>
        public string GlobalDsdSystemDatabasePassword
        {
            get { return _globalDsdSystemDatabasePassword; }
            set { _globalDsdSystemDatabasePassword = value; }
        }

        // Store the supervisor password
        public string GlobalSupervisorPassword { get; set; }

        private string _globalBuildNumber;
        /// <summary>
        /// Filled lazily. While the field is null or empty, the getter reads the Build component of
        /// the executing assembly's version and caches it as text. Example: assembly version
        /// 4.2.1583.0 yields '1583'. Assigning null or an empty string makes the next read compute
        /// it again. SetValueByXml passes the current value as the fallback, so an import without
        /// globalBuildNumber triggers this computation.
        /// </summary>
        public string GlobalBuildNumber
        {
            get
            {
                if (!string.IsNullOrEmpty(_globalBuildNumber))
                {
                    return _globalBuildNumber;
                }
                else
                {
                    int buildNumber = Assembly.GetExecutingAssembly().GetName().Version.Build;
                    _globalBuildNumber = buildNumber.ToString();
                    return _globalBuildNumber;
                }
            }
            set { _globalBuildNumber = value; }
        }
        /// <summary>
        /// The only flag whose import does not fall back to the current value when its attribute is
        /// absent; GetSpecifyDbServerCheckBoxValue decides it alone.
        /// </summary>
        public bool SpecifyDBServerCheckBox { get; set; }
        /// <summary>
        /// Starts as true. The import goes through SetBooleanValue, so a missing
        /// SpecifyDsdDBServerCheckBox attribute keeps the current value.
        /// </summary>
        private bool _specifyDsdDBServerCheckBox = true;
        public bool SpecifyDsdDBServerCheckBox
        {
            get
            {
                return _specifyDsdDBServerCheckBox;
            }
            set { _specifyDsdDBServerCheckBox = value; }
        }

        // Store the program files folder
        private string m_globalProgramFileFolder = string.Empty;
        /// <summary>
        /// Every assignment, with no change check, also stores the value as AppDomain data under
        /// PM_INST_PROGRAM_FOLDER. The field starts as an empty string, so that entry is an empty
        /// string rather than null until something assigns a folder.
        /// </summary>
        public string GlobalProgramFileFolder
        {
            get { return this.m_globalProgramFileFolder; }
            set
            {
                this.m_globalProgramFileFolder = value;
                AppDomain.CurrentDomain.SetData("PM_INST_PROGRAM_FOLDER", value);
            }
        }

        // Store whether the installation restart is enabled
        private bool m_globalInstallationRestartEnabled = true;
        /// <summary>
        /// Defaults to true. It is restored together with most other flags inside
        /// SetReportServerValues.
        /// </summary>
        public bool GlobalInstallationRestartEnabled
        {
            get { return m_globalInstallationRestartEnabled; }
            set { m_globalInstallationRestartEnabled = value; }
        }
        /// <summary>
        /// The integrated authentication flag, user name and fully qualified name are exported in
        /// every mode and imported back by name.
        /// </summary>
        public bool GlobalSQLIntegratedAuthEnabled { get; set; }
        public string GlobalSQLIntegratedAuthUserName { get; set; }
        public string GlobalSQLIntegratedAuthUserFullyQualifiedName { get; set; }
        public string GlobalSQLIntegratedAuthPassword { get; set; }

        #endregion Properties

        #region Public Methods and Functions

        // Global.GlobalPropertyStore properties:
        // Note: Implementation that contains direct field references to global properties performs better than generic implementation using a Dictionary. 
        // We should never create additional properties here over than these few unless no other option is available (in
        // case of read-only/write-only props, custom non-global props, etc). 
        // In normal circumstances, create new fields above and add appropriate references in the readers and writers below.

        private XElement ExportGlobalToXml(bool encryptSensitiveData, bool suppressSensitiveData)
        {
            // Builds a new InstallGlobal element on each call from the current property values
            // plus a few values derived or detected here. With both flags false, every value is
            // written as stored. With encryptSensitiveData alone, most passwords and the main
            // connection string are left out, and the supervisor password and app mods connection
            // string are encrypted. With both flags set, the key settings, the account passwords
            // and the supervisor password are also dropped. A NullReferenceException or
            // ApplicationException is logged and makes the result null.
            try
            {

                // Get machine name fully qualified it exists.
                string machineFullyQualifiedDomainName =
                TargetSystemInfomation.GetMachineFullyQualifiedDomainName();

                // Both the short machine name and the fully qualified name are recorded, as
                // globalMachineName and globalMachineFQDN. SetValueByXml reads neither back.
                string machineName = Environment.MachineName;

                // Strip out the db name and instance names.
                string systemDbName = null;
                string systemDbInstName = null;
                // The export also changes the store: it sets GlobalIsSelectedSqlInstanceLocal, the
                // report server machine and instance names, GlobalReportServerVirtualDir, the OS
                // properties and one CustomPropertiesDictionary entry. Here GlobalDatabaseServer
                // is split at its last backslash. Example: 'DBHOST\SQL2' gives name 'DBHOST' and
                // instance 'SQL2'. 'DBHOST' alone gives instance MSSQLSERVER, SQL Server's default
                // instance name. Null gives empty strings for both.
                if (GlobalDatabaseServer != null)
                {
                    int lastWhack = GlobalDatabaseServer.LastIndexOf('\\');
                    if (-1 == lastWhack)
                    {
                        systemDbInstName = "MSSQLSERVER";
                        systemDbName = GlobalDatabaseServer;
                    }
                    else
                    {
                        systemDbInstName = GlobalDatabaseServer.Substring(lastWhack + 1);
                        systemDbName = GlobalDatabaseServer.Substring(0, lastWhack);
                    }
                }
                else
                {
                    systemDbInstName = string.Empty;
                    systemDbName = string.Empty;
                }

                string eemDbName = null;
                string eemDbInstName = null;
                string eemAgentName = null;
                string sqlServiceName = null;
                bool globalIsDBServerDefault = false;
                // Uses the same split for GlobalSystemDatabaseServer and derives SQL Server's
                // service names from the instance. A default instance gets SQLSERVERAGENT and
                // MSSQLSERVER, while 'HOST\INST' gives SQLAgent$INST and MSSQL$INST. When the
                // property is null, all four locals stay null and their attributes are skipped
                // later.
                if (GlobalSystemDatabaseServer != null)
                {
                    int lastWhack = GlobalSystemDatabaseServer.LastIndexOf('\\');
                    if (-1 == lastWhack)
                    {
                        globalIsDBServerDefault = true;
                        eemDbInstName = "MSSQLSERVER";
                        eemDbName = GlobalSystemDatabaseServer;
                        eemAgentName = "SQLSERVERAGENT";
                        sqlServiceName = "MSSQLSERVER";
                    }
                    else
                    {
                        eemDbInstName = GlobalSystemDatabaseServer.Substring(lastWhack + 1);
                        eemDbName = GlobalSystemDatabaseServer.Substring(0, lastWhack);
                        eemAgentName = "SQLAgent$" + eemDbInstName;
                        sqlServiceName = "MSSQL$" + eemDbInstName;
                    }
                }

                // Runs on every export and overwrites the property with a fresh check of the
                // system database host, passed as eemDbName. That value is null when no system
                // database server is set.
                GlobalIsSelectedSqlInstanceLocal = TargetSystemInfomation.IsSelectedSqlLocal(eemDbName);

                // More stripping
                string rsDbName = null;
                string rsTempDbName = null;
                // Only a value containing a backslash updates the report server instance and
                // machine properties. A bare host name leaves both unchanged and uses the default
                // ReportServer database names. Example: '(local)\RS1' sets machine 'localhost',
                // instance 'RS1', and databases 'ReportServer$RS1' and 'ReportServer$RS1TempDB'.
                // 'HOST\MSSQLSERVER' keeps the default names. A null report server leaves both
                // database names null, so their attributes are omitted.
                if (GlobalReportServer != null)
                {
                    int lastWhack = GlobalReportServer.LastIndexOf('\\');
                    if (-1 == lastWhack)
                    {
                        rsDbName = "ReportServer";
                        rsTempDbName = "ReportServerTempDB";
                    }
                    else
                    {
                        GlobalReportServerInstanceName = GlobalReportServer.Substring(lastWhack + 1);
                        GlobalReportServerMachineName = GlobalReportServer.Substring(0, lastWhack);
                        // Upper-casing with the invariant culture makes '(local)', '(Local)' and
                        // '(LOCAL)' all map to localhost, independent of the machine's culture
                        // settings.
                        if (GlobalReportServerMachineName.ToUpper(CultureInfo.InvariantCulture) == "(LOCAL)")
                        {
                            GlobalReportServerMachineName = "localhost";
                        }
                        if ("MSSQLSERVER" == GlobalReportServerInstanceName)
                        {
                            rsDbName = "ReportServer";
                            rsTempDbName = "ReportServerTempDB";
                        }
                        else
                        {
                            rsDbName = "ReportServer$" + GlobalReportServerInstanceName;
                            rsTempDbName = "ReportServer$" + GlobalReportServerInstanceName + "TempDB";
                        }
                    }
                }

                // Null check, switch null value to empty
                if (null == GlobalReportServerVirtualDir)
                {
                    // The empty string is assigned to the property itself, not to a local copy, so
                    // it remains after the export returns.
                    GlobalReportServerVirtualDir = string.Empty;
                }

                // Store Globals in XML for future use
                XElement returnElement = new XElement("InstallGlobal");

                // Store Custom Global Values
                ExportCustomValues(CustomPropertiesDictionary, returnElement);

                // Custom dictionary entries were already written just above, so each fixed
                // attribute set from here on replaces a custom entry of the same name.
                SetValueWithNullCheck("globalMachineName", machineName, returnElement);
                SetValueWithNullCheck("globalMachineFQDN", machineFullyQualifiedDomainName, returnElement);
                // The change-checked properties are only read through their getters here, and none
                // of the assignments this method makes goes through a change-checked setter, so an
                // export raises no GlobalPropChangedEvent.
                SetValueWithNullCheck("globalSetupType", GlobalSetupType, returnElement);
                SetValueWithNullCheck("globalServerType", GlobalServerType, returnElement);
                SetValueWithNullCheck("globalSqlType", GlobalSqlType, returnElement);
                SetValueWithNullCheck("globalSqlLogOnMode", GlobalSqlLogOnMode, returnElement);
                SetValueWithNullCheck("GlobalDsdSqlLogOnMode", GlobalDsdSqlLogOnMode, returnElement);
                // GlobalUserName and GlobalCompanyName start as empty strings, so their attributes
                // appear even on a fresh store. The other names appear only once they are set.
                SetValueWithNullCheck("globalUserName", GlobalUserName, returnElement);
                SetValueWithNullCheck("globalSupervisorName", GlobalSupervisorName, returnElement);
                SetValueWithNullCheck("globalUserName1", GlobalUserName1, returnElement);
                SetValueWithNullCheck("globalUserName2", GlobalUserName2, returnElement);
                SetValueWithNullCheck("globalUserName3", GlobalUserName3, returnElement);
                // The account passwords are written only in the plain export, like the system
                // database password below.
                if (!encryptSensitiveData && !suppressSensitiveData)
                {
                    SetValueWithNullCheck("globalUserPassword1", GlobalUserPassword1, returnElement);
                    SetValueWithNullCheck("globalUserPassword2", GlobalUserPassword2, returnElement);
                    SetValueWithNullCheck("globalUserPassword3", GlobalUserPassword3, returnElement);
                }
                SetValueWithNullCheck("globalCompanyName", GlobalCompanyName, returnElement);
                // The product key is written in all three modes as stored. Its verification status
                // is not written, so an import that changes the key leaves the status at
                // NeedVerify.
                SetValueWithNullCheck("globalProductKey", GlobalProductKey, returnElement);
                SetValueWithNullCheck("globalInvalidSetupTypes", GlobalInvalidSetupTypes, returnElement);
                SetValueWithNullCheck("globalNonInstallSetupTypes", GlobalNonInstallSetupTypes, returnElement);
                // The app mods user password follows the same plain-only rule as the numbered
                // passwords, but it is passed with ignoreNull, so a null value writes nothing.
                if (!encryptSensitiveData && !suppressSensitiveData)
                {
                    SetValueWithNullCheck("globalAppModsUserPassword", GlobalAppModsUserPassword, returnElement, true);
                }
                // The previous-version, physical path and logical name values below are written in
                // every mode and restored one for one by SetValueByXml under the same attribute
                // names.
                SetValueWithNullCheck("globalPreviousIonVersion", GlobalPreviousIonVersion, returnElement, true);
                SetValueWithNullCheck("globalPreviousIonVersionOnRestore", GlobalPreviousIonVersionOnRestore, returnElement, true);
                SetValueWithNullCheck("globalPreviousIonServerName", GlobalPreviousIonServerName, returnElement, true);
                SetValueWithNullCheck("globalPreviousIonServicePack", GlobalPreviousIonServicePack, returnElement, true);
                SetValueWithNullCheck("globalPreviousIonServicePackOnRestore", GlobalPreviousIonServicePackOnRestore, returnElement, true);
                SetValueWithNullCheck("globalPreviousIonReportServerPath", GlobalPreviousIonReportServerPath, returnElement, true);
                SetValueWithNullCheck("globalPreviousIonSystemPath", GlobalPreviousIonSystemPath, returnElement, true);
                SetValueWithNullCheck("globalPreviousIonConfigPath", GlobalPreviousIonConfigPath, returnElement, true);
                SetValueWithNullCheck("globalDBNameSuffix", GlobalDBNameSuffix, returnElement, true);
                SetValueWithNullCheck("globalIonDataDBPhysicalPath", GlobalIonDataDBPhysicalPath, returnElement, true);
                SetValueWithNullCheck("globalPreviousDBServer", GlobalPreviousDBServer, returnElement, true);
                SetValueWithNullCheck("globalIonNetworkDBPhysicalPath", GlobalIonNetworkDBPhysicalPath, returnElement, true);
                SetValueWithNullCheck("globalIonSystemLogDBPhysicalPath", GlobalIonSystemLogDBPhysicalPath, returnElement, true);
                SetValueWithNullCheck("globalIonDataDBLogicalDataName", GlobalIonDataDBLogicalDataName, returnElement, true);
                SetValueWithNullCheck("globalIonNetworkDBLogicalDataName", GlobalIonNetworkDBLogicalDataName, returnElement, true);
                SetValueWithNullCheck("globalIonSystemLogDBLogicalDataName", GlobalIonSystemLogDBLogicalDataName, returnElement, true);
                SetValueWithNullCheck("globalIonDataDBLogicalLogName", GlobalIonDataDBLogicalLogName, returnElement, true);
                SetValueWithNullCheck("globalIonNetworkDBLogicalLogName", GlobalIonNetworkDBLogicalLogName, returnElement, true);
                SetValueWithNullCheck("globalIonSystemLogDBLogicalLogName", GlobalIonSystemLogDBLogicalLogName, returnElement, true);
                SetValueWithNullCheck("globalDetectedSetupType", GlobalDetectedSetupType, returnElement, true);
                // globalUseAdvancedEncryption is written in every mode. The key itself, its file
                // name, the two wizard page flags and the password-change flags below are left out
                // of GlobalProtected.
                SetValueWithNullCheck("globalUseAdvancedEncryption", GlobalUseAdvancedEncryption, returnElement, true);
                if (!suppressSensitiveData)
                {
                    SetValueWithNullCheck("globalIsOverwritingKey", GlobalIsOverwritingKey, returnElement, true);
                    SetValueWithNullCheck("globalHideImportKeyPage", GlobalHideImportKeyPage, returnElement, true);
                    SetValueWithNullCheck("globalHideExportKeyPage", GlobalHideExportKeyPage, returnElement, true);
                    SetValueWithNullCheck("globalAdvancedEncryptionKey", GlobalAdvancedEncryptionKey, returnElement, true);
                    SetValueWithNullCheck("globalSecurityKeyFilename", GlobalSecurityKeyFilename, returnElement, true);
                    SetValueWithNullCheck("globalChangeSupervisorPassword", GlobalChangeSupervisorPassword, returnElement, true);
                    SetValueWithNullCheck("globalChangeDatabaseAccountPassword", GlobalChangeDatabaseAccountPassword, returnElement, true);
                    SetValueWithNullCheck("globalChangeWindowsAccountPassword", GlobalChangeWindowsAccountPassword, returnElement, true);
                }
                // globalDBServer is always present: it is written as an empty string when no
                // server is set.
                if (GlobalDatabaseServer != null)
                {
                    SetValueWithNullCheck("globalDBServer", GlobalDatabaseServer, returnElement);
                }
                else
                {
                    SetValueWithNullCheck("globalDBServer", "", returnElement);
                }
                // These two split parts are what SetValueByXml uses to rebuild
                // GlobalDatabaseServer. There they take priority over globalDBServer whenever the
                // instance attribute is present.
                SetValueWithNullCheck("globalDBName", systemDbName, returnElement);
                SetValueWithNullCheck("globalSqlInstanceName", systemDbInstName, returnElement);
                SetValueWithNullCheck("globalRSDBName", rsDbName, returnElement);
                SetValueWithNullCheck("globalRSTempDBName", rsTempDbName, returnElement);
                SetValueWithNullCheck("globalRSInstanceName", GlobalReportServerInstanceName, returnElement);
                if (GlobalReportServerInstanceName == string.Empty)
                {
                    GlobalReportServerInstanceName = "MSSQLSERVER";
                }
                SetValueWithNullCheck("globalRSMachineName", GlobalReportServerMachineName, returnElement);
                SetValueWithNullCheck("globalSQLEdition", GlobalSQLEdition, returnElement);
                SetValueWithNullCheck("globalIsSQLExpress", GlobalIsSQLExpress, returnElement, true);
                SetValueWithNullCheck("globalEnteredRSVDir", GlobalReportServerVirtualDir, returnElement, true);
                // The boolean flags below are value types, so each is always written, as 'true' or
                // 'false', whatever ignoreNull is set to.
                SetValueWithNullCheck("globalForceRSConfiguration", GlobalForceReportServerConfiguration, returnElement, true);
                SetValueWithNullCheck("globalEnableInstallationModification", GlobalEnableInstallationModification, returnElement, true);
                SetValueWithNullCheck("globalEnableRetryConfigurationStep", GlobalEnableRetryConfigurationStep, returnElement, true);
                SetValueWithNullCheck("globalEnableSkipConfigurationStep", GlobalEnableSkipConfigurationStep, returnElement, true);
                SetValueWithNullCheck("globalEnableRetryPreUpgradeStep", GlobalEnableRetryPreUpgradeStep, returnElement, true);
                SetValueWithNullCheck("globalEnableSkipPreUpgradeStep", GlobalEnableSkipPreUpgradeStep, returnElement, true);
                SetValueWithNullCheck("globalEnablePasswordReset", GlobalEnablePasswordReset, returnElement, true);
                SetValueWithNullCheck("globalDBNameSuffix", GlobalDBNameSuffix, returnElement, true);
                SetValueWithNullCheck("globalEnableContinueOnPreupgradeFailure", GlobalEnableContinueOnPreupgradeFailure, returnElement, true);
                SetValueWithNullCheck("globalDisableInstallationModification", GlobalDisableInstallationModification, returnElement, true);
                SetValueWithNullCheck("globalInstallationRestartEnabled", GlobalInstallationRestartEnabled, returnElement, true);
                SetValueWithNullCheck("globalRSSelected", GlobalReportServerSelected, returnElement, true);
                SetValueWithNullCheck("globalSystemManagerSoftwareInstalled", GlobalSystemManagerSoftwareInstalled, returnElement, true);
                SetValueWithNullCheck("globalPowerLogicScadaInstalled", GlobalPowerLogicInstalled, returnElement, true);
                SetValueWithNullCheck("globalIsIonLangPackInstalled", GlobalIsIonLangPackInstalled, returnElement, true);
                SetValueWithNullCheck("globalIsDsdConfigured", GlobalIsDsdConfigured, returnElement);
                SetValueWithNullCheck("globalIonEnterpriseInstalled", GlobalIonEnterpriseInstalled, returnElement, true);
                SetValueWithNullCheck("globalPreviousIonInstalled", GlobalPreviousIonInstalled, returnElement, true);
                SetValueWithNullCheck("globalIsCurrentDataBackupFileExists", GlobalIsCurrentDataBackupFileExists, returnElement, true);
                SetValueWithNullCheck("globalIsSubscriptionAvailable", GlobalIsSubscriptionAvailable, returnElement, true);
                SetValueWithNullCheck("globalIsCurrentNetworkBackupFileExists", GlobalIsCurrentNetworkBackupFileExists, returnElement, true);
                SetValueWithNullCheck("globalIsCurrentSystemlogBackupFileExists", GlobalIsCurrentSystemlogBackupFileExists, returnElement, true);
                SetValueWithNullCheck("globalIsCurrentConfigFolderExists", GlobalIsCurrentConfigFolderExists, returnElement, true);
                // This is the local flag set while splitting GlobalSystemDatabaseServer, true only
                // when that name has no backslash. The GlobalIsDBServerDefault property is not
                // consulted, and the import does not read this attribute back.
                SetValueWithNullCheck("globalIsDBServerDefault", globalIsDBServerDefault, returnElement, true);
                SetValueWithNullCheck("globalIsCurrentVersionInstalled", GlobalIsCurrentVersionInstalled, returnElement, true);
                SetValueWithNullCheck("globalProgramFileFolder", GlobalProgramFileFolder, returnElement, true);
                SetValueWithNullCheck("globalDatabaseFolder", GlobalDatabaseFolder, returnElement);
                SetValueWithNullCheck("globalSystemDriveFolder", GlobalSystemDriveFolder, returnElement);
                // The data and network connection strings are written as stored in every mode.
                // Neither the encrypt flag nor the suppress flag changes them.
                SetValueWithNullCheck("globalIonDataConnectionString", GlobalIonDataConnectionString, returnElement);
                SetValueWithNullCheck("globalIonNetworkConnectionString", GlobalIonNetworkConnectionString, returnElement);
                SetValueWithNullCheck("globalWebReportAddress", GlobalWebReportAddress, returnElement);
                SetValueWithNullCheck("globalVirtualRoot", GlobalVirtualRoot, returnElement);
                SetValueWithNullCheck("globalSecondaryVirtualRoot", GlobalSecondaryVirtualRoot, returnElement);
                SetValueWithNullCheck("globalNetworkShareName", GlobalNetworkShareName, returnElement, true);
                SetValueWithNullCheck("globalApplicationLanguage", GlobalApplicationLanguage, returnElement, true);
                SetValueWithNullCheck("globalApplicationLanguageId", GlobalApplicationLanguageID, returnElement, true);
                SetValueWithNullCheck("globalLanguageSpecificCulture", GlobalLanguageSpecificCulture, returnElement, true);
                SetValueWithNullCheck("globalRegionalSetting", GlobalRegionalSetting, returnElement, true);
                SetValueWithNullCheck("globalSupportedLanguages", GlobalSupportedLanguages, returnElement, true);
                SetValueWithNullCheck("globalRemoteServer", GlobalRemoteServer, returnElement);
                SetValueWithNullCheck("globalDatabaseBackupFolder", GlobalDatabaseBackupFolder, returnElement);
                SetValueWithNullCheck("globalIsDatabaseBackupEnabled", GlobalIsDatabaseBackupEnabled, returnElement);
                SetValueWithNullCheck("globalGenericFileDestination", GlobalGenericFileLocation, returnElement);
                SetValueWithNullCheck("globalValidUser", GlobalValidUser, returnElement, true);
                SetValueWithNullCheck("globalLocalUser", GlobalLocalUser, returnElement, true);
                SetValueWithNullCheck("globalShowHelp", GlobalShowHelp, returnElement, true);
                SetValueWithNullCheck("globalCopySetupFile", CopySetupFile, returnElement, true);
                SetValueWithNullCheck("globalCopyright", GlobalCopyright, returnElement, true);
                SetValueWithNullCheck("globalCopyUninstallFile", CopyUninstallFile, returnElement);
                SetValueWithNullCheck("globalValidOperatingSystem", GlobalValidOperatingSystem, returnElement, true);
                SetValueWithNullCheck("globalDatabaseDetachOnUninstall", GlobalDatabaseDetachOnUninstall, returnElement, true);

                // An unset login id or external database name is written as an empty string, so
                // these attributes always exist. An import therefore turns a null property into an
                // empty one.
                if (GlobalLogOn != null)
                {
                    SetValueWithNullCheck("globalLoginId", GlobalLogOn, returnElement);
                }
                else
                {
                    SetValueWithNullCheck("globalLoginId", "", returnElement);
                }

                if (GlobalExternalDBName != null)
                {
                    SetValueWithNullCheck("globalIONDBName", GlobalExternalDBName, returnElement);
                }
                else
                {
                    SetValueWithNullCheck("globalIONDBName", "", returnElement);
                }

                // When GlobalDBPassword is set, only the plain export writes it; the encrypting
                // modes leave it out rather than encrypting it. When it is null, an empty
                // attribute is written in every mode. On import, an empty attribute becomes an
                // empty password without calling the decryptor.
                if (GlobalDBPassword != null)
                {
                    if (!encryptSensitiveData)
                    {
                        SetValueWithNullCheck("globalDbPassword", GlobalDBPassword, returnElement, true);
                    }
                }
                else
                {
                    SetValueWithNullCheck("globalDbPassword", "", returnElement);
                }

                // The database and Windows account passwords are written as stored unless
                // suppressSensitiveData is set. GlobalEncrypted does not apply EncryptString to
                // them, and SetValueByXml reads them without decryption, so the two sides agree. A
                // null password is written as an empty attribute in every mode.
                if (GlobalDatabaseAccountPassword != null)
                {
                    if (!suppressSensitiveData)
                    {
                        SetValueWithNullCheck("globalDatabaseAccountPassword", GlobalDatabaseAccountPassword, returnElement, true);
                    }
                }
                else
                {
                    SetValueWithNullCheck("globalDatabaseAccountPassword", string.Empty, returnElement);
                }

                if (GlobalWindowsAccountPassword != null)
                {
                    if (!suppressSensitiveData)
                    {
                        SetValueWithNullCheck("globalWindowsAccountPassword", GlobalWindowsAccountPassword, returnElement, true);
                    }
                }
                else
                {
                    SetValueWithNullCheck("globalWindowsAccountPassword", string.Empty, returnElement);
                }

                // The main connection string appears only in the plain export. The import still
                // accepts it in encrypted form when isEncrypted is true.
                if (GlobalConnectionString != null && !suppressSensitiveData && !encryptSensitiveData)
                {
                    SetValueWithNullCheck("globalConnectionString", GlobalConnectionString, returnElement, true);
                }

                // The encrypted form is produced even when suppressSensitiveData is set, so
                // GlobalProtected still carries this connection string.
                if (GlobalAppModsConnectionString != null)
                {
                    if (encryptSensitiveData)
                    {
                        SetValueWithNullCheck("globalAppModsConnectionString", EncryptDecrypt.EncryptString(GlobalAppModsConnectionString),
                                              returnElement, true);
                    }
                    else
                    {
                        SetValueWithNullCheck("globalAppModsConnectionString", GlobalAppModsConnectionString, returnElement, true);
                    }
                }

                // These derived SQL Server names are skipped when null, so a store without a
                // system database server exports none of them. SetValueByXml rebuilds
                // GlobalSystemDatabaseServer from globalEEMDBName and globalEEMSqlInstanceName.
                SetValueWithNullCheck("globalEEMDBName", eemDbName, returnElement, false);
                SetValueWithNullCheck("globalEEMAgent", eemAgentName, returnElement, false);
                SetValueWithNullCheck("globalSQLServiceName", sqlServiceName, returnElement, false);
                SetValueWithNullCheck("globalIsSelectedSqlInstanceLocal", GlobalIsSelectedSqlInstanceLocal, returnElement, true);
                SetValueWithNullCheck("globalEEMSqlInstanceName", eemDbInstName, returnElement, false);
                SetValueWithNullCheck("globalReportServer", GlobalReportServer, returnElement);
                SetValueWithNullCheck("globalReportServerVersion", GlobalReportServerVersion, returnElement, false);
                SetValueWithNullCheck("globalEEMDbServer", GlobalSystemDatabaseServer, returnElement);
                SetValueWithNullCheck("globalSystemServerMachine", GlobalSystemServerMachine, returnElement);

                SetValueWithNullCheck("globalNetworkServiceLocalizedName", GlobalNetworkServiceLocalizedName, returnElement);
                SetValueWithNullCheck("globalNetworkServiceLocalizedNameNoDomain", GlobalNetworkServiceLocalizedNameNoDomain, returnElement);
                SetValueWithNullCheck("globalLocalSystemLocalizedName", GlobalLocalSystemLocalizedName, returnElement);
                SetValueWithNullCheck("globalLocalSystemLocalizedNameNoDomain", GlobalLocalSystemLocalizedNameNoDomain, returnElement);
                SetValueWithNullCheck("globalLocalServiceLocalizedName", GlobalLocalServiceLocalizedName, returnElement);
                SetValueWithNullCheck("globalLocalServiceLocalizedNameNoDomain", GlobalLocalServiceLocalizedNameNoDomain, returnElement);

                // Service Logon Account Global variables
                SetValueWithNullCheck("globalApplicationCoreServicesDefaultAccount", GlobalApplicationCoreServicesDefaultAccount, returnElement);
                SetValueWithNullCheck("globalPMLQueryServerDefaultAccount", GlobalPMLQueryServerDefaultAccount, returnElement);
                SetValueWithNullCheck("globalPMLOPCDefaultAccount", GlobalPMLOPCDefaultAccount, returnElement);
                SetValueWithNullCheck("globalPMLNetmanDefaultAccount", GlobalPMLNetmanDefaultAccount, returnElement);
                SetValueWithNullCheck("globalPMLSSDefaultAccount", GlobalPMLSSDefaultAccount, returnElement);
                SetValueWithNullCheck("globalEEMDbLoginId", GlobalSystemDatabaseLogOn, returnElement);
                SetValueWithNullCheck("globalPMLLogServerDefaultAccount", GlobalPMLLogServerDefaultAccount, returnElement);
                SetValueWithNullCheck("globalPMLCMDefaultAccount", GlobalPMLCMDefaultAccount, returnElement);

                if (GlobalSystemDatabasePassword != null)
                {
                    if (!encryptSensitiveData && !suppressSensitiveData)
                    {
                        SetValueWithNullCheck("globalEEMDbLoginPassword", GlobalSystemDatabasePassword, returnElement, true);
                    }
                }
                // The supervisor password has three outcomes: plain text in GlobalElement,
                // EncryptDecrypt.EncryptString output in GlobalEncrypted, and no attribute in
                // GlobalProtected. A null password writes nothing in any mode.
                if (GlobalSupervisorPassword != null)
                {
                    if (!suppressSensitiveData)
                    {
                        if (encryptSensitiveData)
                        {
                            SetValueWithNullCheck("globalSupervisorPassword", EncryptDecrypt.EncryptString(GlobalSupervisorPassword), returnElement, true);
                        }
                        else
                        {
                            SetValueWithNullCheck("globalSupervisorPassword", GlobalSupervisorPassword, returnElement, true);
                        }
                    }
                }

                SetValueWithNullCheck("globalIonNetworkDBSize", GlobalIonNetworkDBSize, returnElement, true);
                SetValueWithNullCheck("globalIonDataDBSize", GlobalIonDataDBSize, returnElement, true);
                SetValueWithNullCheck("globalIonSystemLogDBSize", GlobalIonSystemLogDBSize, returnElement, true);
                SetValueWithNullCheck("globalIonConfigFolderSize", GlobalIonConfigFolderSize, returnElement, true);
                SetValueWithNullCheck("globalSpaceRequired", GlobalSpaceRequired, returnElement, true);
                SetValueWithNullCheck("globalEEMDataGrowDataFile", GlobalDataGrowDataFile, returnElement, true);
                SetValueWithNullCheck("globalEEMDataGrowLogFile", GlobalDataGrowLogFile, returnElement, true);
                SetValueWithNullCheck("globalEEMSyslogGrowDataFile", GlobalSystemLogGrowDataFile, returnElement, true);
                SetValueWithNullCheck("globalEEMSyslogGrowLogFile", GlobalSystemLogGrowLogFile, returnElement, true);
                SetValueWithNullCheck("globalEEMDataMDFLocation", GlobalDataFileLocation, returnElement);
                SetValueWithNullCheck("globalEEMDataLDFLocation", GlobalDataLogFileLocation, returnElement);
                SetValueWithNullCheck("globalEEMSyslogMDFlocation", GlobalSystemLogDataLocation, returnElement);
                SetValueWithNullCheck("globalEEMSyslogLDFLocation", GlobalSystemLogLocation, returnElement);
                SetValueWithNullCheck("globalEEMBackupDir", GlobalBackupDir, returnElement);
                SetValueWithNullCheck("globalSQLDataRoot", GlobalSQLDataRoot, returnElement);
                // globalEEMArchieveDir is spelled exactly this way in both the export and the
                // import. Changing the name on only one side would drop the archive directory from
                // a round trip.
                SetValueWithNullCheck("globalEEMArchieveDir", GlobalArchiveDir, returnElement);
                SetValueWithNullCheck("globalBrandRegistryRoot", GlobalBrandRegistryRoot, returnElement);
                SetValueWithNullCheck("globalRegistryUninstallRoot", GlobalRegistryUninstallRoot, returnElement);
                SetValueWithNullCheck("globalBrandEEMUser", GlobalBrandSystemUser, returnElement);
                SetValueWithNullCheck("globalBrandCompanyName", GlobalBrandCompanyName, returnElement);
                SetValueWithNullCheck("globalBrandPreviousCompanyName", GlobalBrandPreviousCompanyName, returnElement);
                SetValueWithNullCheck("globalBrandProductName", GlobalBrandProductName, returnElement);
                SetValueWithNullCheck("globalBrandPreviousProductName", GlobalBrandPreviousProductName, returnElement);
                SetValueWithNullCheck("globalBrandProductFormalName", GlobalBrandProductFormalName, returnElement);
                SetValueWithNullCheck("globalBrandProductRangeName", GlobalBrandProductRangeName, returnElement);
                SetValueWithNullCheck("globalBrandProductRangeAndFormalName", GlobalBrandProductRangeAndFormalName, returnElement);
                SetValueWithNullCheck("globalBrandProductTitle", GlobalBrandProductTitle, returnElement);
                SetValueWithNullCheck("globalBrandSQLUser", GlobalBrandSqlUser, returnElement);
                SetValueWithNullCheck("globalEstimatedSize", GlobalEstimatedSize, returnElement, true);

                if (GlobalBrandSqlPassword != null && GlobalBrandIonSqlPassword != null)
                {
                    if (!encryptSensitiveData)
                    {
                        SetValueWithNullCheck("globalBrandSQLPwd", GlobalBrandSqlPassword, returnElement, true);
                        SetValueWithNullCheck("globalBrandIONSQLPwd", GlobalBrandIonSqlPassword, returnElement, true);
                    }
                }

                // globalUpgradeFromRegKey, and every later attribute written through
                // SetValueWithNullEmptyCheck, is omitted when null or empty, so an import leaves
                // the matching property unchanged. A non-empty key also makes Upgrade the first
                // globalAction written.
                SetValueWithNullEmptyCheck("globalUpgradeFromRegKey", GlobalUpgradeFromRegKey, returnElement);
                // upgrading from previous version to this one.
                if (!String.IsNullOrEmpty(GlobalUpgradeFromRegKey))
                {
                    string[] previousSender = GlobalUpgradeFromRegKey.Split(new Char[] { '\\' });
                    // Stores the key's last backslash-separated segment, for example '9.1' from
                    // 'A\B\9.1'. Custom entries were already written at the top, so this entry
                    // first appears in the next export. SetValueByXml loads only Custom_
                    // attributes into the dictionary, so the entry does not come back from XML
                    // under this name.
                    CustomPropertiesDictionary["globalPreviousVersion"] = previousSender[previousSender.Count() - 1];
                    SetValueWithNullEmptyCheck("globalAction", "Upgrade", returnElement);
                }
                else
                {
                    SetValueWithNullEmptyCheck("globalAction", GlobalAction, returnElement);
                }

                // This block can overwrite the globalAction written above. A setup type found in
                // the Backup list gives Backup, one found in the Restore list gives Restore, and
                // anything else writes GlobalAction again. Empty values are skipped, so with a
                // non-empty upgrade key and an empty GlobalAction the attribute stays 'Upgrade'
                // unless a Backup or Restore type matched.
                if (!String.IsNullOrEmpty(GlobalSetupType))
                {
                    // ... get backup and restore actions from new GlobalAction
                    if (IsCurrentSetupType("Backup|BackupDatabase|BackupFiles"))
                    {
                        SetValueWithNullEmptyCheck("globalAction", "Backup", returnElement);
                    }
                    else if (IsCurrentSetupType("Restore|RestoreDatabase|RestoreFiles"))
                    {
                        SetValueWithNullEmptyCheck("globalAction", "Restore", returnElement);
                    }
                    else
                    {
                        SetValueWithNullEmptyCheck("globalAction", GlobalAction, returnElement);
                    }
                }

                // These installer metadata values are omitted rather than written empty, so
                // importing the result into another store never blanks the values already there.
                SetValueWithNullEmptyCheck("globalUpgradeInstLangGuid", GlobalUpgradeInstLangGuid, returnElement);
                SetValueWithNullEmptyCheck("globalUpgradeLangPackGuid", GlobalUpgradeLangPackGuid, returnElement);
                SetValueWithNullEmptyCheck("globalUpgradeInstLangCultureName", GlobalUpgradeInstLangCultureName, returnElement);
                SetValueWithNullEmptyCheck("globalSetupPath", GlobalSetupPath, returnElement);
                SetValueWithNullEmptyCheck("globalProductGuid", GlobalProductGuid, returnElement);
                SetValueWithNullEmptyCheck("globalWindowsInstallerGuids", GlobalWindowsInstallerGuids, returnElement);
                SetValueWithNullEmptyCheck("globalPublisher", GlobalPublisher, returnElement);
                SetValueWithNullEmptyCheck("globalDisplayVersion", GlobalDisplayVersion, returnElement);
                SetValueWithNullEmptyCheck("globalInstallProductName", GlobalInstallProductName, returnElement);
                SetValueWithNullCheck("globalPreviousInstallProductName", GlobalPreviousInstallProductName, returnElement);
                // GlobalUrlInfoAbout is written as its Uri.ToString text.
                // GlobalPreviousInstallProductName uses the plain null check, so unlike its
                // neighbours an empty name is still written.
                SetValueWithNullCheck("globalURLInfoAbout", GlobalUrlInfoAbout, returnElement);
                SetValueWithNullCheck("globalIsx64", GlobalIs64Bit, returnElement, true);
                SetValueWithNullEmptyCheck("globalValidUpgradeGuids", GlobalValidUpgradeGuids, returnElement);
                SetValueWithNullEmptyCheck("globalValidUpgradeVersions", GlobalValidUpgradeVersions, returnElement);
                SetValueWithNullEmptyCheck("globalValidUpgradeServicePacks", GlobalValidUpgradeServicePacks, returnElement);
                SetValueWithNullEmptyCheck("globalIgnoreServicePackCheck", GlobalIgnoreServicePackCheck, returnElement);
                SetValueWithNullEmptyCheck("globalValidUpgradeServicePack", GlobalValidUpgradeServicePack, returnElement);
                SetValueWithNullEmptyCheck("globalInvalidUpgradeVersions", GlobalInvalidUpgradeVersions, returnElement);
                SetValueWithNullEmptyCheck("globalInvalidUpgradeGuids", GlobalInvalidUpgradeGuids, returnElement);
                SetValueWithNullEmptyCheck("globalUpgradeFromVersion", GlobalUpgradeFromVersion, returnElement);
                SetValueWithNullEmptyCheck("globalUpgradeFromGuid", GlobalUpgradeFromGuid, returnElement);
                SetValueWithNullEmptyCheck("globalInvalidProductFound", GlobalInvalidProductFound, returnElement);
                // The OS edition and type are detected only when not already known, and the
                // results are kept on the properties, so later exports reuse them. The service
                // pack is read again on every export.
                if (string.IsNullOrWhiteSpace(GlobalOSProductType))
                {
                    string osEdition = TargetSystemInfomation.GetOperatingSystemEdition();
                    GlobalOSProductType = osEdition;
                }
                SetValueWithNullCheck("globalOSEdition", GlobalOSProductType, returnElement, true);
                
                if (GlobalSystemType == OSType.NotSet)
                {
                    OSType ostype = TargetSystemInfomation.GetOperatingSystemType();
                    GlobalSystemType = ostype;
                }
                // The enum is written by its name, for example Windows10, which is the text
                // SetGlobalOSType matches on import.
                SetValueWithNullCheck("globalOSType", GlobalSystemType, returnElement, true);
                GlobalOSServicePack = TargetSystemInfomation.GetOsServicePack();
                SetValueWithNullCheck("globalOsServicePack", GlobalOSServicePack, returnElement, true);
                // Reads MainPath from the WPF Application.Current properties. If there is no
                // current Application object, the access throws NullReferenceException, which the
                // catch below logs and turns into a null result. A MainPath entry that is absent
                // yields null, so no globalSRCDIR attribute is written.
                SetValueWithNullCheck("globalSRCDIR", (string)System.Windows.Application.Current.Properties["MainPath"], returnElement, true);
                SetValueWithNullEmptyCheck("globalBuildNumber", GlobalBuildNumber, returnElement);
                SetValueWithNullCheck("SpecifyDBServerCheckBox", SpecifyDBServerCheckBox, returnElement, true);
                SetValueWithNullCheck("SpecifyDsdDBServerCheckBox", SpecifyDsdDBServerCheckBox, returnElement, true);
                SetValueWithNullCheck("globalCustomerExperienceProgramOptIn", GlobalCustomerExperienceProgramOptIn, returnElement);
                // A null GlobalCloudAgentAllowConnection boxes to null and is skipped, so the
                // attribute appears only while the property holds true or false.
                SetValueWithNullCheck("globalCloudAgentAllowConnection", GlobalCloudAgentAllowConnection, returnElement);
                SetValueWithNullCheck("globalSQLIntegratedAuthEnabled", GlobalSQLIntegratedAuthEnabled, returnElement);
                SetValueWithNullCheck("globalSQLIntegratedAuthUserName", GlobalSQLIntegratedAuthUserName, returnElement);
                SetValueWithNullCheck("globalSQLIntegratedAuthUserFullyQualifiedName", GlobalSQLIntegratedAuthUserFullyQualifiedName, returnElement);
                // The integrated authentication password is written only when it is set, and only
                // by the plain export.
                if (GlobalSQLIntegratedAuthPassword != null)
                {
                    if (!encryptSensitiveData && !suppressSensitiveData)
                    {
                        SetValueWithNullCheck("globalSQLIntegratedAuthPassword", GlobalSQLIntegratedAuthPassword, returnElement, true);
                    }
                }

                return returnElement;
            }
            catch (NullReferenceException e)
            {
                // Only these two exception types are caught. Any other exception, for example an
                // InvalidCastException from the MainPath cast or an XmlException from an invalid
                // custom key, propagates to the caller of the view property.
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, "ExportGlobalToXml has Null Reference exception: " + e, null);
                return null;
            }
            catch (ApplicationException e)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, "ExportGlobalToXml has exception: " + e, null);
                return null;
            }
        }

        /// <summary>
        /// Writes the value through XElement.SetAttributeValue, which turns a bool into 'true' or
        /// 'false', an enum into its name, and other objects into their ToString text. A null value
        /// is skipped unless ignoreNull is true. In that case the null reaches SetAttributeValue,
        /// which removes any attribute already carrying that name. Example: a null GlobalCopyright
        /// with ignoreNull true leaves no globalCopyright attribute, even one set earlier from the
        /// custom dictionary.
        /// </summary>
        private static void SetValueWithNullCheck(string valueToSet, object attibuteObject, XElement returnElement, bool ignoreNull = false)
        {
            if (attibuteObject != null || ignoreNull)
            {
                returnElement.SetAttributeValue(valueToSet, attibuteObject);
            }
        }

        #region Xml helpers

        /// <summary>
        /// Copies each given attribute into the dictionary under its full name, prefix included,
        /// replacing any entry with the same key. Entries already in the dictionary that are absent
        /// from the XML are kept, so repeated imports accumulate custom values.
        /// </summary>
        private void LoadCustomValuesToDictionary(IEnumerable<XAttribute> customValuesX, Dictionary<string, string> customPropertiesDictionary)
        {
            foreach (var customValue in customValuesX)
            {
                customPropertiesDictionary[customValue.Name.ToString()] = customValue.Value;
            }
        }

        /// <summary>
        /// Writes every dictionary entry as an attribute, in enumeration order. A key that is not a
        /// valid XML name makes the string-to-XName conversion throw XmlException, which is not
        /// among the exceptions ExportGlobalToXml catches.
        /// </summary>
        private static void ExportCustomValues(Dictionary<string, string> customValues, XElement returnElement)
        {
            foreach (var customValue in customValues)
            {
                returnElement.SetAttributeValue(customValue.Key, customValue.Value);
            }
        }

        /// <summary>
        /// Skips both null and empty strings, so unlike SetValueWithNullCheck it never writes an
        /// empty attribute and never removes one. An attribute already on the element, such as an
        /// earlier globalAction, stays when a later call is skipped.
        /// </summary>
        private static void SetValueWithNullEmptyCheck(string valueToSet, string attibuteString, XElement returnElement)
        {
            if (!string.IsNullOrEmpty(attibuteString))
            {
                returnElement.SetAttributeValue(valueToSet, attibuteString);
            }
        }

        /// <summary>
        /// Returns true only when the attribute text equals 'True' ignoring case, compared after
        /// invariant upper-casing. Any other text, such as '1', 'yes' or 'true ' with a trailing
        /// space, gives false. A missing attribute returns defaultValue; callers pass the
        /// property's current value, so an absent attribute leaves it unchanged. The export's
        /// lowercase 'true' and 'false' are accepted.
        /// </summary>
        private bool SetBooleanValue(XElement globalProperty, string propertyName, bool defaultValue)
        {
            var myString = true.ToString();

            if (globalProperty.Attribute(propertyName) != null)
            {
                return globalProperty.Attribute(propertyName).Value.ToUpper(CultureInfo.InvariantCulture) == myString.ToUpper(CultureInfo.InvariantCulture);
            }
            return defaultValue;
        }

        /// <summary>
        /// Returns the attribute text whenever the attribute exists, even if it is empty; otherwise
        /// it returns the supplied fallback. Callers pass the property's current value as the
        /// fallback, so a missing attribute keeps the value, while an empty one replaces it with an
        /// empty string.
        /// </summary>
        private static string SetNonNullProperty(XElement globalProperty, string attributeString, string attributeValue)
        {
            return globalProperty.Attribute(attributeString) == null ? attributeValue : globalProperty.Attribute(attributeString).Value;
        }

        // set a value when converting a string to int
        private static int SetNonNullPropertyInt(XElement globalProperty, string attributeString, int attributeValue)
        {
            // Uses the same presence rule, with int.Parse applied using the current culture. A
            // present but empty attribute therefore throws FormatException instead of falling
            // back.
            return globalProperty.Attribute(attributeString) == null ? attributeValue : int.Parse(globalProperty.Attribute(attributeString).Value);
        }

        // parse and store the OS type
        private void SetGlobalOSType(XElement globalProperty)
        {
            // Matches the exact, case-sensitive enum names that the export writes. A missing
            // attribute leaves GlobalSystemType unchanged. Any text not listed in the switch,
            // including a case variant, throws NotImplementedException, which SetValueByXml does
            // not catch.
            if (globalProperty.Attribute("globalOSType") != null)
            {
                // parse the value into an enum
                switch (globalProperty.Attribute("globalOSType").Value)
                {
                    case "NotSet":
                        GlobalSystemType = OSType.NotSet;
                        break;
                    case "WindowsXP":
                        GlobalSystemType = OSType.WindowsXP;
                        break;
                    case "WindowsServer2003":
                        GlobalSystemType = OSType.WindowsServer2003;
                        break;
                    case "WindowsVista":
                        GlobalSystemType = OSType.WindowsVista;
                        break;
                    case "WindowsServer2008":
                        GlobalSystemType = OSType.WindowsServer2008;
                        break;
                    case "Windows7":
                        GlobalSystemType = OSType.Windows7;
                        break;
                    case "WindowsServer2008R2":
                        GlobalSystemType = OSType.WindowsServer2008R2;
                        break;
                    case "Windows8":
                        GlobalSystemType = OSType.Windows8;
                        break;
                    case "Windows8_1":
                        GlobalSystemType = OSType.Windows8_1;
                        break;
                    case "WindowsServer2012":
                        GlobalSystemType = OSType.WindowsServer2012;
                        break;
                    case "WindowsServer2012R2":
                        GlobalSystemType = OSType.WindowsServer2012R2;
                        break;
                    case "Windows10":
                        GlobalSystemType = OSType.Windows10;
                        break;
                    case "WindowsServer2016":
                        GlobalSystemType = OSType.WindowsServer2016;
                        break;
                    default:
                        throw new NotImplementedException("Operating System type enum value not handled");
                }
            }
        }

        // set all the Report Server Values in GlobalPropretyStore
        private void SetReportServerValues(XElement globalProperty, string globalRSDBName, string globalRSTempDBName)
        {
            // derive the Report instance name from the database names
            if (globalRSDBName != null && globalRSTempDBName != null)
            {
                // Rebuilds GlobalReportServer from the machine and instance names loaded just
                // before this call, but only when both database name attributes were present.
                // Default database names mean a default instance, so only the machine name is
                // used; other names give machine\instance. Example: globalRSDBName
                // 'ReportServer$RS1', machine 'localhost' and instance 'RS1' give 'localhost\RS1'.
                // SetValueByXml later lets a globalReportServer attribute replace this result.
                if ("ReportServer" == globalRSDBName && "ReportServerTempDB" == globalRSTempDBName)
                {
                    GlobalReportServer = GlobalReportServerMachineName;
                }
                else
                {
                    GlobalReportServer = GlobalReportServerMachineName + "\\" + GlobalReportServerInstanceName;
                }
            }

            // The remaining lines restore boolean flags. Each passes the current value as the
            // default, so a flag absent from the XML keeps its value. None of these assignments
            // reads another flag, so their order has no effect.
            GlobalForceReportServerConfiguration = SetBooleanValue(globalProperty, "globalForceRSConfiguration", GlobalForceReportServerConfiguration);
            GlobalEnableInstallationModification = SetBooleanValue(globalProperty, "globalEnableInstallationModification",
                                                                   GlobalEnableInstallationModification);
            GlobalEnableRetryConfigurationStep = SetBooleanValue(globalProperty, "globalEnableRetryConfigurationStep", GlobalEnableRetryConfigurationStep);
            GlobalEnableSkipConfigurationStep = SetBooleanValue(globalProperty, "globalEnableSkipConfigurationStep", GlobalEnableSkipConfigurationStep);
            GlobalEnableRetryPreUpgradeStep = SetBooleanValue(globalProperty, "globalEnableRetryPreUpgradeStep", GlobalEnableRetryPreUpgradeStep);
            GlobalEnableSkipPreUpgradeStep = SetBooleanValue(globalProperty, "globalEnableSkipPreUpgradeStep", GlobalEnableSkipPreUpgradeStep);
            GlobalEnablePasswordReset = SetBooleanValue(globalProperty, "globalEnablePasswordReset", GlobalEnablePasswordReset);
            GlobalEnableContinueOnPreupgradeFailure = SetBooleanValue(globalProperty, "globalEnableContinueOnPreupgradeFailure",
                                                                      GlobalEnableContinueOnPreupgradeFailure);
            GlobalDisableInstallationModification = SetBooleanValue(globalProperty, "globalDisableInstallationModification", GlobalDisableInstallationModification);
            GlobalInstallationRestartEnabled = SetBooleanValue(globalProperty, "globalInstallationRestartEnabled", GlobalInstallationRestartEnabled);
            GlobalIsCurrentVersionInstalled = SetBooleanValue(globalProperty, "globalIsCurrentVersionInstalled", GlobalIsCurrentVersionInstalled);
            GlobalReportServerSelected = SetBooleanValue(globalProperty, "globalRSSelected", GlobalReportServerSelected);
            GlobalSystemManagerSoftwareInstalled = SetBooleanValue(globalProperty, "globalSystemManagerSoftwareInstalled",
                                                                   GlobalSystemManagerSoftwareInstalled);
            GlobalPowerLogicInstalled = SetBooleanValue(globalProperty, "globalPowerLogicScadaInstalled",
                                                        GlobalPowerLogicInstalled);
            GlobalIsIonLangPackInstalled = SetBooleanValue(globalProperty, "globalIsIonLangPackInstalled",
                                                           GlobalIsIonLangPackInstalled);
            GlobalIonEnterpriseInstalled = SetBooleanValue(globalProperty, "globalIonEnterpriseInstalled",
                                                           GlobalIonEnterpriseInstalled);
            GlobalValidOperatingSystem = SetBooleanValue(globalProperty, "globalValidOperatingSystem", GlobalValidOperatingSystem);
            GlobalValidUser = SetBooleanValue(globalProperty, "globalValidUser", GlobalValidUser);
            GlobalLocalUser = SetBooleanValue(globalProperty, "globalLocalUser", GlobalLocalUser);
            GlobalShowHelp = SetBooleanValue(globalProperty, "globalShowHelp", GlobalShowHelp);
            CopySetupFile = SetBooleanValue(globalProperty, "globalCopySetupFile", CopySetupFile);
            CopyUninstallFile = SetBooleanValue(globalProperty, "globalCopyUninstallFile", CopyUninstallFile);
            GlobalPreviousIonInstalled = SetBooleanValue(globalProperty, "globalPreviousIonInstalled", GlobalPreviousIonInstalled);
            GlobalIsCurrentDataBackupFileExists = SetBooleanValue(globalProperty, "globalIsCurrentDataBackupFileExists",
                                                                  GlobalIsCurrentDataBackupFileExists);
            GlobalIsSubscriptionAvailable = SetBooleanValue(globalProperty, "globalIsSubscriptionAvailable",
                                                            GlobalIsSubscriptionAvailable);
            GlobalIsCurrentNetworkBackupFileExists = SetBooleanValue(globalProperty, "globalIsCurrentNetworkBackupFileExists",
                                                                     GlobalIsCurrentNetworkBackupFileExists);
            GlobalIsCurrentSystemlogBackupFileExists = SetBooleanValue(globalProperty, "globalIsCurrentSystemlogBackupFileExists",
                                                                       GlobalIsCurrentSystemlogBackupFileExists);
            GlobalIsCurrentConfigFolderExists = SetBooleanValue(globalProperty, "globalIsCurrentConfigFolderExists",
                                                                GlobalIsCurrentConfigFolderExists);
        }

        #endregion

        // This method loads the global properties from an XML document 
        public void SetValueByXml(XElement globalProperty, bool isEncrypted)
        {
            // Applies the element's attributes to this store in place, one property at a time,
            // without clearing anything first. A missing attribute leaves the current value, and
            // most present ones replace it, even when empty. isEncrypted decides whether password
            // and connection string attributes go through EncryptDecrypt.DecryptString. A null
            // element throws before anything changes. A NullReferenceException or
            // ApplicationException is logged and swallowed, and properties assigned before the
            // failure keep their new values.
            if (globalProperty == null)
            {
                throw new ArgumentNullException("globalProperty");
            }

            // Only attributes whose names start with Custom_, in that exact case, enter the
            // dictionary. Every other attribute is read, if at all, by the fixed assignments
            // below.
            try
            {
                // figure out the custom property values
                var customValuesX = globalProperty.Attributes().Where(attribute => attribute.Name.ToString().StartsWith(@"Custom_"));

                // store the custom properties into the custom dictionary
                LoadCustomValuesToDictionary(customValuesX, CustomPropertiesDictionary);

                // Most assignments from here on follow one pattern: the property receives the
                // attribute text if the attribute is present, and otherwise its own current value
                // again.
                GlobalProductGuid = SetNonNullProperty(globalProperty, "globalProductGuid", GlobalProductGuid);
                GlobalWindowsInstallerGuids = SetNonNullProperty(globalProperty, "globalWindowsInstallerGuids", GlobalWindowsInstallerGuids);
                // These change-checked assignments raise GlobalPropChangedEvent for each value
                // that differs, so listeners are notified in the order of these lines while the
                // rest of the element is not yet applied.
                GlobalSetupType = SetNonNullProperty(globalProperty, "globalSetupType", GlobalSetupType);
                GlobalServerType = SetNonNullProperty(globalProperty, "globalServerType", GlobalServerType);
                GlobalSqlType = SetNonNullProperty(globalProperty, "globalSqlType", GlobalSqlType);
                GlobalSqlLogOnMode = SetNonNullProperty(globalProperty, "globalSqlLogOnMode", GlobalSqlLogOnMode);
                GlobalDsdSqlLogOnMode = SetNonNullProperty(globalProperty, "GlobalDsdSqlLogOnMode", GlobalDsdSqlLogOnMode);
                GlobalUserName = SetNonNullProperty(globalProperty, "globalUserName", GlobalUserName);
                GlobalSupervisorName = SetNonNullProperty(globalProperty, "globalSupervisorName", GlobalSupervisorName);
                GlobalUserName1 = SetNonNullProperty(globalProperty, "globalUserName1", GlobalUserName1);
                GlobalUserName2 = SetNonNullProperty(globalProperty, "globalUserName2", GlobalUserName2);
                GlobalUserName3 = SetNonNullProperty(globalProperty, "globalUserName3", GlobalUserName3);
                GlobalUserPassword1 = SetNonNullProperty(globalProperty, "globalUserPassword1", GlobalUserPassword1);
                GlobalUserPassword2 = SetNonNullProperty(globalProperty, "globalUserPassword2", GlobalUserPassword2);
                GlobalUserPassword3 = SetNonNullProperty(globalProperty, "globalUserPassword3", GlobalUserPassword3);
                GlobalCompanyName = SetNonNullProperty(globalProperty, "globalCompanyName", GlobalCompanyName);
                // Setting the product key through its property resets the verification status to
                // NeedVerify whenever the imported key differs from the current one.
                GlobalProductKey = SetNonNullProperty(globalProperty, "globalProductKey", GlobalProductKey);
                GlobalAppModsUserPassword = SetNonNullProperty(globalProperty, "globalAppModsUserPassword", GlobalAppModsUserPassword);
                GlobalPreviousIonVersion = SetNonNullProperty(globalProperty, "globalPreviousIonVersion", GlobalPreviousIonVersion);
                GlobalPreviousIonVersionOnRestore = SetNonNullProperty(globalProperty, "globalPreviousIonVersionOnRestore", GlobalPreviousIonVersionOnRestore);
                GlobalPreviousIonServerName = SetNonNullProperty(globalProperty, "globalPreviousIonServerName", GlobalPreviousIonServerName);
                GlobalPreviousIonServicePack = SetNonNullProperty(globalProperty, "globalPreviousIonServicePack", GlobalPreviousIonServicePack);
                GlobalPreviousIonServicePackOnRestore = SetNonNullProperty(globalProperty, "globalPreviousIonServicePackOnRestore", GlobalPreviousIonServicePackOnRestore);
                GlobalPreviousIonReportServerPath = SetNonNullProperty(globalProperty, "globalPreviousIonReportServerPath", GlobalPreviousIonReportServerPath);
                GlobalPreviousIonSystemPath = SetNonNullProperty(globalProperty, "globalPreviousIonSystemPath", GlobalPreviousIonSystemPath);
                GlobalPreviousIonConfigPath = SetNonNullProperty(globalProperty, "globalPreviousIonConfigPath", GlobalPreviousIonConfigPath);
                GlobalIonDataDBPhysicalPath = SetNonNullProperty(globalProperty, "globalIonDataDBPhysicalPath", GlobalIonDataDBPhysicalPath);
                GlobalPreviousDBServer = SetNonNullProperty(globalProperty, "globalPreviousDBServer", GlobalPreviousDBServer);
                GlobalDBNameSuffix = SetNonNullProperty(globalProperty, "globalDBNameSuffix", GlobalDBNameSuffix);
                GlobalIonNetworkDBPhysicalPath = SetNonNullProperty(globalProperty, "globalIonNetworkDBPhysicalPath",
                                                                    GlobalIonNetworkDBPhysicalPath);
                GlobalIonSystemLogDBPhysicalPath = SetNonNullProperty(globalProperty, "globalIonSystemLogDBPhysicalPath",
                                                                      GlobalIonSystemLogDBPhysicalPath);
                GlobalIonDataDBLogicalDataName = SetNonNullProperty(globalProperty, "globalIonDataDBLogicalDataName",
                                                                    GlobalIonDataDBLogicalDataName);
                GlobalIonNetworkDBLogicalDataName = SetNonNullProperty(globalProperty, "globalIonNetworkDBLogicalDataName",
                                                                       GlobalIonNetworkDBLogicalDataName);
                GlobalIonSystemLogDBLogicalDataName = SetNonNullProperty(globalProperty, "globalIonSystemLogDBLogicalDataName",
                                                                         GlobalIonSystemLogDBLogicalDataName);
                GlobalIonDataDBLogicalLogName = SetNonNullProperty(globalProperty, "globalIonDataDBLogicalLogName",
                                                                   GlobalIonDataDBLogicalLogName);
                GlobalIonNetworkDBLogicalLogName = SetNonNullProperty(globalProperty, "globalIonNetworkDBLogicalLogName",
                                                                      GlobalIonNetworkDBLogicalLogName);
                GlobalIonSystemLogDBLogicalLogName = SetNonNullProperty(globalProperty, "globalIonSystemLogDBLogicalLogName",
                                                                        GlobalIonSystemLogDBLogicalLogName);
                GlobalDetectedSetupType = SetNonNullProperty(globalProperty, "globalDetectedSetupType", GlobalDetectedSetupType);

                GlobalUseAdvancedEncryption = SetBooleanValue(globalProperty, "globalUseAdvancedEncryption", GlobalUseAdvancedEncryption);
                GlobalHideExportKeyPage = SetBooleanValue(globalProperty, "globalHideExportKeyPage", GlobalHideExportKeyPage);
                GlobalHideImportKeyPage = SetBooleanValue(globalProperty, "globalHideImportKeyPage", GlobalHideImportKeyPage);
                GlobalIsOverwritingKey = SetBooleanValue(globalProperty, "globalIsOverwritingKey", GlobalIsOverwritingKey);
                GlobalChangeSupervisorPassword = SetBooleanValue(globalProperty, "globalChangeSupervisorPassword", GlobalChangeSupervisorPassword);
                GlobalChangeDatabaseAccountPassword = SetBooleanValue(globalProperty, "globalChangeDatabaseAccountPassword", GlobalChangeDatabaseAccountPassword);
                GlobalChangeWindowsAccountPassword = SetBooleanValue(globalProperty, "globalChangeWindowsAccountPassword", GlobalChangeWindowsAccountPassword);
                GlobalSecurityKeyFilename = SetNonNullProperty(globalProperty, "globalSecurityKeyFilename", GlobalSecurityKeyFilename);
                // GlobalDatabaseServer is set from globalDBServer here. The globalDBName and
                // globalSqlInstanceName pair read further down replaces it whenever
                // globalSqlInstanceName is present.
                GlobalDatabaseServer = SetNonNullProperty(globalProperty, "globalDBServer", GlobalDatabaseServer);
                GlobalValidUpgradeGuids = SetNonNullProperty(globalProperty, "globalValidUpgradeGuids", GlobalValidUpgradeGuids);
                GlobalValidUpgradeVersions = SetNonNullProperty(globalProperty, "globalValidUpgradeVersions",
                                                                GlobalValidUpgradeVersions);
                GlobalValidUpgradeServicePacks = SetNonNullProperty(globalProperty, "globalValidUpgradeServicePacks",
                                                                    GlobalValidUpgradeServicePacks);
                GlobalIgnoreServicePackCheck = SetNonNullProperty(globalProperty, "globalIgnoreServicePackCheck",
                                                                    GlobalIgnoreServicePackCheck);
                GlobalValidUpgradeServicePack = SetNonNullProperty(globalProperty, "globalValidUpgradeServicePack",
                                                                   GlobalValidUpgradeServicePack);
                GlobalInvalidUpgradeVersions = SetNonNullProperty(globalProperty, "globalInvalidUpgradeVersions",
                                                                  GlobalInvalidUpgradeVersions);
                GlobalInvalidUpgradeGuids = SetNonNullProperty(globalProperty, "globalInvalidUpgradeGuids",
                                                               GlobalInvalidUpgradeGuids);
                GlobalUpgradeFromVersion = SetNonNullProperty(globalProperty, "globalUpgradeFromVersion", GlobalUpgradeFromVersion);
                // GlobalUpgradeFromRegKey must be loaded before the globalAction logic below,
                // because that logic tests it.
                GlobalUpgradeFromRegKey = SetNonNullProperty(globalProperty, "globalUpgradeFromRegKey", GlobalUpgradeFromRegKey);
                GlobalUpgradeInstLangGuid = SetNonNullProperty(globalProperty, "globalUpgradeInstLangGuid", GlobalUpgradeInstLangGuid);
                GlobalUpgradeLangPackGuid = SetNonNullProperty(globalProperty, "globalUpgradeLangPackGuid", GlobalUpgradeLangPackGuid);
                GlobalUpgradeInstLangCultureName = SetNonNullProperty(globalProperty, "globalUpgradeInstLangCultureName",
                                                                      GlobalUpgradeInstLangCultureName);
                GlobalInvalidSetupTypes = SetNonNullProperty(globalProperty, "globalInvalidSetupTypes",
                                                             GlobalInvalidSetupTypes);
                GlobalNonInstallSetupTypes = SetNonNullProperty(globalProperty, "globalNonInstallSetupTypes",
                                                                GlobalNonInstallSetupTypes);
                GlobalCopyright = SetNonNullProperty(globalProperty, "globalCopyright", GlobalCopyright);


                // Upgrade, Backup and Restore are only fallbacks here: whenever the XML has a
                // globalAction attribute, SetNonNullProperty returns that value and it wins.
                // Example: with no globalAction attribute, a non-empty upgrade key and a setup
                // type found in the Restore list, GlobalAction ends as 'Restore', because the
                // setup type check runs after the upgrade check.
                if (!String.IsNullOrEmpty(GlobalUpgradeFromRegKey))
                {
                    // upgrading from previous version to this one.
                    GlobalAction = SetNonNullProperty(globalProperty, "globalAction", "Upgrade");
                }
                else
                {
                    GlobalAction = SetNonNullProperty(globalProperty, "globalAction", GlobalAction);
                }

                if (!String.IsNullOrEmpty(GlobalSetupType))
                {
                    // ... get backup and restore actions from new GlobalAction
                    if (IsCurrentSetupType("Backup|BackupDatabase|BackupFiles"))
                    {
                        GlobalAction = SetNonNullProperty(globalProperty, "globalAction", "Backup");
                    }
                    else if (IsCurrentSetupType("Restore|RestoreDatabase|RestoreFiles"))
                    {
                        GlobalAction = SetNonNullProperty(globalProperty, "globalAction", "Restore");
                    }
                    else
                    {
                        GlobalAction = SetNonNullProperty(globalProperty, "globalAction", GlobalAction);
                    }
                }

                GlobalUpgradeFromGuid = SetNonNullProperty(globalProperty, "globalUpgradeFromGuid", GlobalUpgradeFromGuid);
                GlobalInvalidProductFound = SetNonNullProperty(globalProperty, "globalInvalidProductFound",
                                                               GlobalInvalidProductFound);
                GlobalIsDsdConfigured = SetBooleanValue(globalProperty, "globalIsDsdConfigured",
                                                        GlobalIsDsdConfigured);

                // use the database name instance name to derive DatabaseServer name
                string systemDbName = null;
                string systemDbInstName = null;
                // These two attribute values are held in locals only. The store has no property
                // for the split name and instance, just the joined server name.
                systemDbName = SetNonNullProperty(globalProperty, "globalDBName", systemDbName);
                systemDbInstName = SetNonNullProperty(globalProperty, "globalSqlInstanceName", systemDbInstName);
                // An instance named MSSQLSERVER is treated as the default instance, so only the
                // host is kept; otherwise host and instance are joined with a backslash. Example:
                // globalDBName 'DBHOST' and globalSqlInstanceName 'SQL2' give 'DBHOST\SQL2'.
                // Without the instance attribute, the globalDBServer value assigned earlier stays.
                if (systemDbInstName != null)
                {
                    if (systemDbInstName == "MSSQLSERVER")
                    {
                        GlobalDatabaseServer = systemDbName;
                    }
                    else
                    {
                        GlobalDatabaseServer = systemDbName + "\\" + systemDbInstName;
                    }
                }

                // Use the database name instance name to derive Report Server name
                string globalRSDBName = null;
                string globalRSTempDBName = null;
                globalRSDBName = SetNonNullProperty(globalProperty, "globalRSDBName", globalRSDBName);
                globalRSTempDBName = SetNonNullProperty(globalProperty, "globalRSTempDBName", globalRSTempDBName);
                GlobalReportServerInstanceName = SetNonNullProperty(globalProperty, "globalRSInstanceName",
                                                                    GlobalReportServerInstanceName);
                // An empty imported instance name becomes MSSQLSERVER, the same name the export
                // treats as the default instance.
                if (GlobalReportServerInstanceName == string.Empty)
                {
                    GlobalReportServerInstanceName = "MSSQLSERVER";
                }
                GlobalReportServerMachineName = SetNonNullProperty(globalProperty, "globalRSMachineName",
                                                                   GlobalReportServerMachineName);
                GlobalReportServerVirtualDir = SetNonNullProperty(globalProperty, "globalEnteredRSVDir",
                                                                  GlobalReportServerVirtualDir);
                GlobalReportServerVersion = SetNonNullProperty(globalProperty, "globalReportServerVersion", GlobalReportServerVersion);
                // Called after the machine name, instance name and virtual directory are loaded,
                // because it reads the first two to rebuild GlobalReportServer.
                SetReportServerValues(globalProperty, globalRSDBName, globalRSTempDBName);

                // Assigned on every import, so the PM_INST_PROGRAM_FOLDER AppDomain entry is
                // refreshed even when the attribute is absent.
                GlobalProgramFileFolder = SetNonNullProperty(globalProperty, "globalProgramFileFolder", GlobalProgramFileFolder);
                GlobalDatabaseFolder = SetNonNullProperty(globalProperty, "globalDatabaseFolder", GlobalDatabaseFolder);
                GlobalSystemDriveFolder = SetNonNullProperty(globalProperty, "globalSystemDriveFolder", GlobalSystemDriveFolder);
                GlobalDatabaseBackupFolder = SetNonNullProperty(globalProperty, "globalDatabaseBackupFolder", GlobalDatabaseBackupFolder);
                GlobalIsDatabaseBackupEnabled = SetBooleanValue(globalProperty, "globalIsDatabaseBackupEnabled", GlobalIsDatabaseBackupEnabled);
                GlobalGenericFileLocation = SetNonNullProperty(globalProperty, "globalGenericFileDestination", GlobalGenericFileLocation);
                GlobalIonDataConnectionString = SetNonNullProperty(globalProperty, "globalIonDataConnectionString",
                                                                   GlobalIonDataConnectionString);
                GlobalIonNetworkConnectionString = SetNonNullProperty(globalProperty, "globalIonNetworkConnectionString",
                                                                      GlobalIonNetworkConnectionString);
                GlobalWebReportAddress = SetNonNullProperty(globalProperty, "globalWebReportAddress", GlobalWebReportAddress);
                GlobalVirtualRoot = SetNonNullProperty(globalProperty, "globalVirtualRoot", GlobalVirtualRoot);
                GlobalSecondaryVirtualRoot = SetNonNullProperty(globalProperty, "globalSecondaryVirtualRoot",
                                                                GlobalSecondaryVirtualRoot);
                GlobalNetworkShareName = SetNonNullProperty(globalProperty, "globalNetworkShareName", GlobalNetworkShareName);
                GlobalApplicationLanguage = SetNonNullProperty(globalProperty, "globalApplicationLanguage", GlobalApplicationLanguage);
                GlobalApplicationLanguageID = SetNonNullProperty(globalProperty, "globalApplicationLanguageId", GlobalApplicationLanguageID);
                GlobalLanguageSpecificCulture = SetNonNullProperty(globalProperty, "globalLanguageSpecificCulture", GlobalLanguageSpecificCulture);
                GlobalRegionalSetting = SetNonNullProperty(globalProperty, "globalRegionalSetting", GlobalRegionalSetting);
                GlobalRegionalSetting = SetNonNullProperty(globalProperty, "globalRegionalSetting", GlobalRegionalSetting);
                GlobalSupportedLanguages = SetNonNullProperty(globalProperty, "globalSupportedLanguages", GlobalSupportedLanguages);
                GlobalRemoteServer = SetNonNullProperty(globalProperty, "globalRemoteServer", GlobalRemoteServer);
                GlobalSQLEdition = SetNonNullProperty(globalProperty, "globalSQLEdition", GlobalSQLEdition);
                GlobalExternalDBName = SetNonNullProperty(globalProperty, "globalIONDBName", GlobalExternalDBName);
                GlobalLogOn = SetNonNullProperty(globalProperty, "globalLoginId", GlobalLogOn);
                GlobalDatabaseDetachOnUninstall = SetBooleanValue(globalProperty, "globalDatabaseDetachOnUninstall", GlobalDatabaseDetachOnUninstall);
                // The password attributes below share one pattern. Only a present attribute is
                // applied. With isEncrypted, empty text becomes an empty string without
                // decryption, and other text goes through EncryptDecrypt.DecryptString. Without
                // isEncrypted, the text is used as it is.
                if (globalProperty.Attribute("globalDbPassword") != null)
                {
                    if (isEncrypted)
                    {
                        String tempString = globalProperty.Attribute("globalDbPassword").Value;
                        if (string.IsNullOrEmpty(tempString))
                        {
                            GlobalDBPassword = string.Empty;
                        }
                        else
                        {
                            GlobalDBPassword = EncryptDecrypt.DecryptString(tempString);
                        }
                    }
                    else
                    {
                        GlobalDBPassword = globalProperty.Attribute("globalDbPassword").Value;
                    }
                }

                GlobalWindowsAccountPassword = SetNonNullProperty(globalProperty, "globalWindowsAccountPassword", GlobalWindowsAccountPassword);
                GlobalDatabaseAccountPassword = SetNonNullProperty(globalProperty, "globalDatabaseAccountPassword", GlobalDatabaseAccountPassword);

                // GlobalConnectionString is write-once, so this assignment takes effect only while
                // the store has no main connection string. Otherwise the setter logs an info line
                // and keeps the existing one.
                if (globalProperty.Attribute("globalConnectionString") != null)
                {
                    if (isEncrypted)
                    {
                        String tempString = globalProperty.Attribute("globalConnectionString").Value;
                        if (string.IsNullOrEmpty(tempString))
                        {
                            GlobalConnectionString = string.Empty;
                        }
                        else
                        {
                            GlobalConnectionString = EncryptDecrypt.DecryptString(tempString);
                        }
                    }
                    else
                    {
                        GlobalConnectionString = globalProperty.Attribute("globalConnectionString").Value;
                    }
                }

                if (globalProperty.Attribute("globalAppModsConnectionString") != null)
                {
                    if (isEncrypted)
                    {
                        String tempString = globalProperty.Attribute("globalAppModsConnectionString").Value;
                        if (string.IsNullOrEmpty(tempString))
                        {
                            GlobalAppModsConnectionString = string.Empty;
                        }
                        else
                        {
                            GlobalAppModsConnectionString = EncryptDecrypt.DecryptString(tempString);
                        }
                    }
                    else
                    {
                        GlobalAppModsConnectionString = globalProperty.Attribute("globalAppModsConnectionString").Value;
                    }
                }

                // Initialize these variables to null so that they stay null
                // if we can't find them in the Xml.
                string eemDbName = null;
                string eemDbInstName = null;

                // use the database name and instance name to derive DatabaseServer name
                eemDbName = SetNonNullProperty(globalProperty, "globalEEMDBName", eemDbName);
                eemDbInstName = SetNonNullProperty(globalProperty, "globalEEMSqlInstanceName", eemDbInstName);
                if (eemDbInstName != null)
                {
                    if (eemDbInstName == "MSSQLSERVER")
                    {
                        GlobalSystemDatabaseServer = eemDbName;
                    }
                    else
                    {
                        GlobalSystemDatabaseServer = eemDbName + "\\" + eemDbInstName;
                    }
                }

                // A globalReportServer attribute replaces the value SetReportServerValues derived
                // from the database names, so an explicit server name has the last word.
                GlobalReportServer = SetNonNullProperty(globalProperty, "globalReportServer", GlobalReportServer);
                GlobalSystemDatabaseServer = SetNonNullProperty(globalProperty, "globalEEMDbServer",
                                                                GlobalSystemDatabaseServer);
                GlobalSystemServerMachine = SetNonNullProperty(globalProperty, "globalSystemServerMachine", GlobalSystemServerMachine);

                GlobalNetworkServiceLocalizedName = SetNonNullProperty(globalProperty, "globalNetworkServiceLocalizedName", GlobalNetworkServiceLocalizedName);
                GlobalNetworkServiceLocalizedNameNoDomain = SetNonNullProperty(globalProperty, "globalNetworkServiceLocalizedNameNoDomain", GlobalNetworkServiceLocalizedNameNoDomain);
                GlobalLocalServiceLocalizedName = SetNonNullProperty(globalProperty, "globalLocalServiceLocalizedName", GlobalLocalServiceLocalizedName);
                GlobalLocalServiceLocalizedNameNoDomain = SetNonNullProperty(globalProperty, "globalLocalServiceLocalizedNameNoDomain", GlobalLocalServiceLocalizedNameNoDomain);
                GlobalLocalSystemLocalizedName = SetNonNullProperty(globalProperty, "globalLocalSystemLocalizedName", GlobalLocalSystemLocalizedName);
                GlobalLocalSystemLocalizedNameNoDomain = SetNonNullProperty(globalProperty, "globalLocalSystemLocalizedNameNoDomain", GlobalLocalSystemLocalizedNameNoDomain);

                // Service Logon Account Global variables
                GlobalApplicationCoreServicesDefaultAccount = SetNonNullProperty(globalProperty, "globalApplicationCoreServicesDefaultAccount", GlobalApplicationCoreServicesDefaultAccount);
                GlobalPMLQueryServerDefaultAccount = SetNonNullProperty(globalProperty, "globalPMLQueryServerDefaultAccount", GlobalPMLQueryServerDefaultAccount);
                GlobalPMLOPCDefaultAccount = SetNonNullProperty(globalProperty, "globalPMLOPCDefaultAccount", GlobalPMLOPCDefaultAccount);
                GlobalPMLNetmanDefaultAccount = SetNonNullProperty(globalProperty, "globalPMLNetmanDefaultAccount", GlobalPMLNetmanDefaultAccount);
                GlobalPMLSSDefaultAccount = SetNonNullProperty(globalProperty, "globalPMLSSDefaultAccount", GlobalPMLSSDefaultAccount);
                GlobalSystemDatabaseLogOn = SetNonNullProperty(globalProperty, "globalEEMDbLoginId", GlobalSystemDatabaseLogOn);
                GlobalPMLLogServerDefaultAccount = SetNonNullProperty(globalProperty, "globalPMLLogServerDefaultAccount", GlobalPMLLogServerDefaultAccount);
                GlobalPMLCMDefaultAccount = SetNonNullProperty(globalProperty, "globalPMLCMDefaultAccount", GlobalPMLCMDefaultAccount);

                if (globalProperty.Attribute("globalEEMDbLoginPassword") != null)
                {
                    if (isEncrypted)
                    {
                        string encryptedInput = globalProperty.Attribute("globalEEMDbLoginPassword").Value;

                        if (string.IsNullOrEmpty(encryptedInput))
                        {
                            GlobalSystemDatabasePassword = string.Empty;
                        }
                        else
                        {
                            GlobalSystemDatabasePassword = EncryptDecrypt.DecryptString(encryptedInput);
                        }
                    }
                    else
                    {
                        GlobalSystemDatabasePassword = globalProperty.Attribute("globalEEMDbLoginPassword").Value;
                    }
                }

                if (globalProperty.Attribute("globalSupervisorPassword") != null)
                {
                    if (isEncrypted)
                    {
                        String tempString = globalProperty.Attribute("globalSupervisorPassword").Value;
                        if (string.IsNullOrEmpty(tempString))
                        {
                            GlobalSupervisorPassword = string.Empty;
                        }
                        else
                        {
                            GlobalSupervisorPassword = EncryptDecrypt.DecryptString(tempString);
                        }
                    }
                    else
                    {
                        GlobalSupervisorPassword = globalProperty.Attribute("globalSupervisorPassword").Value;
                    }
                }

                // Inside this class, only this import assigns the Dsd password. The export writes
                // no attribute for it, so when the attribute is present it replaces the initial
                // text.
                if (globalProperty.Attribute("globalDsdDbLoginPassword") != null)
                {
                    if (isEncrypted)
                    {
                        string encryptedInput = globalProperty.Attribute("globalDsdDbLoginPassword").Value;

                        if (string.IsNullOrEmpty(encryptedInput))
                        {
                            GlobalDsdSystemDatabasePassword = string.Empty;
                        }
                        else
                        {
                            GlobalDsdSystemDatabasePassword = EncryptDecrypt.DecryptString(encryptedInput);
                        }
                    }
                    else
                    {
                        GlobalDsdSystemDatabasePassword = globalProperty.Attribute("globalDsdDbLoginPassword").Value;
                    }
                }

                // Sizes and locations are copied as plain text. Only the four growth values and
                // the estimated size go through int.Parse.
                GlobalIonNetworkDBSize = SetNonNullProperty(globalProperty, "globalIonNetworkDBSize", GlobalIonNetworkDBSize);
                GlobalIonDataDBSize = SetNonNullProperty(globalProperty, "globalIonDataDBSize", GlobalIonDataDBSize);
                GlobalIonSystemLogDBSize = SetNonNullProperty(globalProperty, "globalIonSystemLogDBSize", GlobalIonSystemLogDBSize);
                GlobalIonConfigFolderSize = SetNonNullProperty(globalProperty, "globalIonConfigFolderSize", GlobalIonConfigFolderSize);
                GlobalSpaceRequired = SetNonNullProperty(globalProperty, "globalSpaceRequired", GlobalSpaceRequired);
                GlobalDataGrowDataFile = SetNonNullPropertyInt(globalProperty, "globalEEMDataGrowDataFile", GlobalDataGrowDataFile);
                GlobalDataGrowLogFile = SetNonNullPropertyInt(globalProperty, "globalEEMDataGrowLogFile", GlobalDataGrowLogFile);
                GlobalSystemLogGrowDataFile = SetNonNullPropertyInt(globalProperty, "globalEEMSyslogGrowDataFile",
                                                                    GlobalSystemLogGrowDataFile);
                GlobalSystemLogGrowLogFile = SetNonNullPropertyInt(globalProperty, "globalEEMSyslogGrowLogFile",
                                                                   GlobalSystemLogGrowLogFile);
                GlobalDataFileLocation = SetNonNullProperty(globalProperty, "globalEEMDataMDFLocation", GlobalDataFileLocation);
                GlobalDataLogFileLocation = SetNonNullProperty(globalProperty, "globalEEMDataLDFLocation", GlobalDataLogFileLocation);
                GlobalSystemLogDataLocation = SetNonNullProperty(globalProperty, "globalEEMSyslogMDFlocation",
                                                                 GlobalSystemLogDataLocation);
                GlobalSystemLogLocation = SetNonNullProperty(globalProperty, "globalEEMSyslogLDFLocation",
                                                             GlobalSystemLogLocation);
                GlobalBackupDir = SetNonNullProperty(globalProperty, "globalEEMBackupDir", GlobalBackupDir);
                GlobalSQLDataRoot = SetNonNullProperty(globalProperty, "globalSQLDataRoot", GlobalSQLDataRoot);
                GlobalArchiveDir = SetNonNullProperty(globalProperty, "globalEEMArchieveDir", GlobalArchiveDir);
                GlobalBrandRegistryRoot = SetNonNullProperty(globalProperty, "globalBrandRegistryRoot", GlobalBrandRegistryRoot);
                GlobalRegistryUninstallRoot = SetNonNullProperty(globalProperty, "globalRegistryUninstallRoot",
                                                                 GlobalRegistryUninstallRoot);
                GlobalBrandSystemUser = SetNonNullProperty(globalProperty, "globalBrandEEMUser", GlobalBrandSystemUser);
                GlobalBrandSqlUser = SetNonNullProperty(globalProperty, "globalBrandSQLUser", GlobalBrandSqlUser);
                GlobalEstimatedSize = SetNonNullPropertyInt(globalProperty, "globalEstimatedSize", GlobalEstimatedSize);

                // Both brand password attributes must be present for either to be applied. A
                // single one on its own is ignored and both properties keep their values.
                if (globalProperty.Attribute("globalBrandSQLPwd") != null && globalProperty.Attribute("globalBrandIONSQLPwd") != null)
                {
                    if (isEncrypted)
                    {
                        String encryptedInput = globalProperty.Attribute("globalBrandSQLPwd").Value;

                        if (string.IsNullOrEmpty(encryptedInput))
                        {
                            GlobalBrandSqlPassword = string.Empty;
                        }
                        else
                        {
                            GlobalBrandSqlPassword = EncryptDecrypt.DecryptString(encryptedInput);
                        }

                        encryptedInput = globalProperty.Attribute("globalBrandIONSQLPwd").Value;

                        if (string.IsNullOrEmpty(encryptedInput))
                        {
                            GlobalBrandIonSqlPassword = string.Empty;
                        }
                        else
                        {
                            GlobalBrandIonSqlPassword = EncryptDecrypt.DecryptString(encryptedInput);
                        }
                    }
                    else
                    {
                        GlobalBrandSqlPassword = globalProperty.Attribute("globalBrandSQLPwd").Value;
                        GlobalBrandIonSqlPassword = globalProperty.Attribute("globalBrandIONSQLPwd").Value;
                    }
                }

                GlobalBrandCompanyName = SetNonNullProperty(globalProperty, "globalBrandCompanyName", GlobalBrandCompanyName);
                GlobalBrandPreviousCompanyName = SetNonNullProperty(globalProperty, "globalBrandPreviousCompanyName", GlobalBrandPreviousCompanyName);
                GlobalBrandProductName = SetNonNullProperty(globalProperty, "globalBrandProductName",
                                                            GlobalBrandProductName);
                GlobalBrandPreviousProductName = SetNonNullProperty(globalProperty, "globalBrandPreviousProductName", GlobalBrandPreviousProductName);
                GlobalBrandProductFormalName = SetNonNullProperty(globalProperty, "globalBrandProductFormalName",
                                                                  GlobalBrandProductFormalName);
                GlobalBrandProductRangeName = SetNonNullProperty(globalProperty, "globalBrandProductRangeName",
                                                                 GlobalBrandProductRangeName);
                GlobalBrandProductRangeAndFormalName = SetNonNullProperty(globalProperty,
                                                                          "globalBrandProductRangeAndFormalName",
                                                                          GlobalBrandProductRangeAndFormalName);
                GlobalBrandProductTitle = SetNonNullProperty(globalProperty, "globalBrandProductTitle",
                                                             GlobalBrandProductTitle);
                // GlobalDisplayVersion has to be loaded here, before the encryption key lookup
                // below, which uses it.
                GlobalSetupPath = SetNonNullProperty(globalProperty, "globalSetupPath", GlobalSetupPath);
                GlobalPublisher = SetNonNullProperty(globalProperty, "globalPublisher", GlobalPublisher);
                GlobalDisplayVersion = SetNonNullProperty(globalProperty, "globalDisplayVersion", GlobalDisplayVersion);
                GlobalInstallProductName = SetNonNullProperty(globalProperty, "globalInstallProductName",
                                                              GlobalInstallProductName);
                GlobalPreviousInstallProductName = SetNonNullProperty(globalProperty, "globalPreviousInstallProductName", GlobalPreviousInstallProductName);
                GlobalBuildNumber = SetNonNullProperty(globalProperty,"globalBuildNumber", GlobalBuildNumber);
                GlobalOSProductType = SetNonNullProperty(globalProperty, "globalOSEdition", GlobalOSProductType);

                GlobalAdvancedEncryptionKey = SetNonNullProperty(globalProperty, "globalAdvancedEncryptionKey", GlobalAdvancedEncryptionKey);
                // The lookup depends on GlobalBrandRegistryRoot and GlobalDisplayVersion having
                // already been loaded from this element. It runs only when advanced encryption is
                // on, no key was supplied, and both of those are non-empty. Example: root 'A\B'
                // and version '2.1' pass registryKey 'A\B\2.1' as the only named parameter.
                if (GlobalUseAdvancedEncryption &&
                    string.IsNullOrEmpty(GlobalAdvancedEncryptionKey)
                    && !string.IsNullOrEmpty(GlobalBrandRegistryRoot)
                    && !string.IsNullOrEmpty(GlobalDisplayVersion))
                {
                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    parameters.Add("registryKey", GlobalBrandRegistryRoot + @"\" + GlobalDisplayVersion);
                    // MethodHandler.RunStaticMethod receives three names as text plus the
                    // parameter dictionary, and its result is cast to string. A result of another
                    // type makes the cast throw InvalidCastException, which is not caught here.
                    GlobalAdvancedEncryptionKey = (string)MethodHandler.RunStaticMethod("Security.Cryptography",
                        "ValreNex.Security.Cryptography.DorroRix", "RetrieveSystemKey", parameters);
                }


                if (globalProperty.Attribute("globalURLInfoAbout") != null)
                {
                    GlobalUrlInfoAbout = new Uri(globalProperty.Attribute("globalURLInfoAbout").Value);
                }

                SetGlobalOSType(globalProperty);

                SpecifyDBServerCheckBox = GetSpecifyDbServerCheckBoxValue(globalProperty);
                SpecifyDsdDBServerCheckBox = SetBooleanValue(globalProperty, "SpecifyDsdDBServerCheckBox", SpecifyDsdDBServerCheckBox);
                GlobalCustomerExperienceProgramOptIn = SetBooleanValue(globalProperty, "globalCustomerExperienceProgramOptIn",
                                                                       GlobalCustomerExperienceProgramOptIn);
                if (globalProperty.Attribute("globalCloudAgentAllowConnection") != null)
                {
                    GlobalCloudAgentAllowConnection = SetBooleanValue(globalProperty, "globalCloudAgentAllowConnection", false);
                }
                GlobalSQLIntegratedAuthEnabled = SetBooleanValue(globalProperty, "globalSQLIntegratedAuthEnabled", GlobalSQLIntegratedAuthEnabled);
                GlobalSQLIntegratedAuthUserName = SetNonNullProperty(globalProperty, "globalSQLIntegratedAuthUserName", GlobalSQLIntegratedAuthUserName);
                GlobalSQLIntegratedAuthUserFullyQualifiedName = SetNonNullProperty(globalProperty, "globalSQLIntegratedAuthUserFullyQualifiedName", GlobalSQLIntegratedAuthUserFullyQualifiedName);
            }
            catch (NullReferenceException e)
            {
                // The element is handed to GlobalLog.Log together with the message. Nothing
                // assigned before the exception is rolled back.
                GlobalLog.Log(this, GlobalLog.LogLevel.Error,
                              "SetValueByXml Null Reference exception" + e, globalProperty);
            }
            catch (ApplicationException e)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error,
                              "SetValueByXml Application exception" + e, globalProperty);
            }
        }

        // This method returns value for SpecifyDBServerCheckBox parameter from Xml Command line argument
        private static bool GetSpecifyDbServerCheckBoxValue(XElement globalProperty)
        {
            // Uses bool.TryParse, which accepts 'True' or 'false' in any case and with surrounding
            // white space. A missing or unparsable attribute gives false instead of the current
            // property value.
            var specCheckAttributeValue = globalProperty.Attribute("SpecifyDBServerCheckBox");

            if (specCheckAttributeValue == null)
            {
                return false;
            }
            bool initialSpecValue;

            if (bool.TryParse(specCheckAttributeValue.Value, out initialSpecValue))
            {
                return initialSpecValue;
            }
            return false;
        }

        // This is a search method, the semantics when invoking this method is that
        // you are searching for the action type that is supplied in the par
        public bool IsCurrentSetupType(string setupTypes)
        {
            // Splits GlobalSetupType on '|' and, for each piece, asks
            // Compare.IsTargetStringInPipeSeparatedString whether it is in the setupTypes list.
            // One hit makes the result true, and the loop still visits the remaining pieces.
            // Example: GlobalSetupType 'Install|RestoreFiles' tested against
            // 'Restore|RestoreDatabase|RestoreFiles' checks 'Install', then 'RestoreFiles'. A null
            // or empty argument or setup type returns false without calling the helper.
            bool found = false;
            if (string.IsNullOrEmpty(setupTypes) || string.IsNullOrEmpty(GlobalSetupType))
            {
                return found;
            }
            string[] actionTypes = GlobalSetupType.Split(new Char[] { '|' });
            foreach (string action in actionTypes)
            {
                if (Compare.IsTargetStringInPipeSeparatedString(setupTypes, action))
                {
                    found = true;
                }
            }
            return found;
        }

        #endregion Public Methods and Functions

        #region Private Methods and Functions

        // Send event.
        private void FirePropChangedEvent(string propName, object newValue)
        {
            // If we have a RemotePropChanged Event registered, then let 
            // one know that a Remote Property has changed.
            if (GlobalPropChangedEvent != null)
            {
                // Listeners receive the property name and the new value as attributes of a single
                // element. The value is stored in its XML text form, a null value as empty text.
                XElement eventData = new XElement(
                    "GlobalPropChangedEvent",
                    new XAttribute("PropertyName", propName),
                    new XAttribute("PropertyValue", newValue ?? string.Empty)
                    );

                // Invoke Event containing propName/newValue so that listeners are notified about change
                GlobalPropChangedEvent(this, new XElementArgs(eventData));
            }
        }

        // get a GlobalPropertyStore field value via reflection, or by reading it from an internal XElement storage
        public object GetPropertyValue(string propertyName)
        {
            // Looks the name up among public instance properties, ignoring case, so
            // 'globalsetuptype' finds GlobalSetupType. A name that matches no property is looked
            // up as an attribute of GlobalElement, whose getter runs a full plain export, with its
            // side effects, on every such call; that attribute match is case-sensitive. Example:
            // 'globalRSDBName' has no property, so it returns the derived report server database
            // name as text, or null.
            object result = null;

            PropertyInfo propInfo = GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (propInfo != null)
            {
                // found a valid property on our class
                result = propInfo.GetValue(this);
            }
            else
            {
                // check to see if we were given an attribute
                result = GlobalElement.Attribute(propertyName)?.Value;
            }
            // The value is masked only in the log line, based on the name alone. The caller always
            // receives the real value.
            object loggedValue = IsSensitivePropertyName(propertyName) ? "********" : result;
            GlobalLog.LogInfo($"GlobalPropertyStore: read property {propertyName}='{loggedValue}' from instance {InstanceId}");
            return result;
        }

        // passwords, connection strings and keys are not written to the log
        private static bool IsSensitivePropertyName(string propertyName)
        {
            // Matches by substring of the upper-cased name. Example: 'globalBrandSQLPwd' matches
            // PWD and 'GlobalAdvancedEncryptionKey' matches ENCRYPTIONKEY, while
            // 'GlobalSecurityKeyFilename' matches nothing and is logged in full. A null or empty
            // name is treated as not sensitive.
            if (string.IsNullOrEmpty(propertyName))
            {
                return false;
            }
            string upperName = propertyName.ToUpperInvariant();
            return upperName.Contains("PASSWORD") || upperName.Contains("PWD") || upperName.Contains("CONNECTIONSTRING")
                   || upperName.Contains("ENCRYPTIONKEY") || upperName.Contains("PRODUCTKEY");
        }

        #endregion Private Methods and Functions

        #region Constructor

        /// <summary>
        /// Each construction overwrites the PM_INST_GET_GLOBAL AppDomain slot, so readers of that
        /// slot reach the most recently constructed instance. Earlier instances stay usable through
        /// their own references. Clone runs no constructor, so it leaves the slot pointing where it
        /// was.
        /// </summary>
        public GlobalPropertyStore()
        {
            // Pre-initialize Properties that have default values that should be other then NULL when instance is created.
            _customPropertiesDictionaryPriv = new Dictionary<string, string>();

            // allow generic get of any of our property values, rather than code having to know about this class
            Func<string, object> myGetter = new Func<string, object>(GetPropertyValue);
            AppDomain.CurrentDomain.SetData("PM_INST_GET_GLOBAL", myGetter);
            GlobalLog.LogInfo($"GlobalPropertyStore: set property accessor for instance {InstanceId}");
        }

        // Constructor that resets the global properties from previously parced Node.
        public GlobalPropertyStore(XElement globalProperty, bool isEncrypted) : this()
        {
            // No handler can be attached to GlobalPropChangedEvent before the constructor returns,
            // so the changes made by this load raise no events. Exceptions that SetValueByXml does
            // not catch make the constructor itself throw.
            SetValueByXml(globalProperty, isEncrypted);
        }

        #endregion Constructor

        /// <summary>
        /// Each read builds a new element from scratch, so every read costs a full export and
        /// returns an independent snapshot. A failure caught inside the export yields null.
        /// </summary>
        public XElement GlobalElement => ExportGlobalToXml(false, false);

        /// <summary>
        /// Reading this element back requires isEncrypted set to true, because the two encrypted
        /// values are decrypted only in that mode.
        /// </summary>
        public XElement GlobalEncrypted => ExportGlobalToXml(true, false);

        /// <summary>
        /// Like GlobalEncrypted, but the account passwords, the supervisor password and the
        /// key-related values are also left out. An import from it therefore keeps whatever the
        /// target store already holds for those.
        /// </summary>
        public XElement GlobalProtected => ExportGlobalToXml(true, true);

        /// <summary>
        /// MemberwiseClone makes a shallow copy. The clone gets the same InstanceId, the same
        /// CustomPropertiesDictionary and setup type dictionary objects, the current event
        /// subscribers, and every field value, including the write-once connection strings, so
        /// those are already set on the clone.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
