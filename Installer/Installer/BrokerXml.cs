using System;
using System.Xml.Linq;

namespace Installer
{
    /// <summary>
    /// Defines elements and attributes in Broker.xml.
    /// </summary>
    public static class BrokerXml
    {
        /// <summary>
        /// The name of the broker XML configuration file (including the extension).
        /// </summary>
        public const string FileName = "Broker.xml";

        /// <summary>
        /// These names match Broker.xml case-sensitively, since LINQ to XML lookups compare names
        /// exactly.
        /// </summary>
        public const string BrokerRequestsElement = "BrokerRequests";
        public const string BrokerRequestElement = "BrokerRequest";
        public const string RequestElement = "Request";
        public const string ConditionTrueElement = "ConditionTrue";
        public const string ConditionFalseElement = "ConditionFalse";
        public const string ImportElement = "Import";

        /// <summary>
        /// Element names for individual request kinds that may appear in Broker.xml.
        /// </summary>
        public const string BackupRestoreDatabaseRequestElement = "BackupRestoreDatabaseRequest";
        public const string CheckAvailableDiskSpaceElement = "CheckAvailableDiskSpace";
        public const string CheckDiskSpaceGenericRequestElement = "CheckDiskSpaceGenericRequest";
        public const string CheckOSElement = "CheckOS";
        public const string CheckReportingServicesElement = "CheckReportingServices";
        public const string CheckVirtualDirectoryElement = "CheckVirtualDirectory";
        public const string ConfigureDBUpgradeRequestElement = "ConfigureDBUpgradeRequest";
        public const string ConfigureDundasRSElement = "ConfigureDundasRS";
        public const string ConfigureRegistryElement = "ConfigureRegistry";
        public const string ConfigureReportingServicesElement = "ConfigureReportingServices";
        public const string ConfigureUninstallRequestElement = "ConfigureUninstallRequest";
        public const string RunUninstallRequestElement = "RunUninstallRequest";
        public const string ConfigureWebControlRequestElement = "ConfigureWebControlRequest";
        public const string GetLocalSqlServerListElement = "GetLocalSqlServerList";
        public const string GetSQLServerListElement = "GetSQLServerList";
        public const string LaunchMsiRequestElement = "LaunchMsiRequest";
        public const string LogExceptionTestingRequestElement = "LogExceptionTestingRequest";

        /// <summary>
        /// Attribute names are looked up without a namespace, so namespaced attributes with the
        /// same local name are not matched.
        /// </summary>
        public const string NameAttribute = "Name";
        public const string FileNameAttribute = "FileName";
        public const string SourceFileAttribute = "Source";

        /// <summary>
        /// Gets the name attribute value from the specified element.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns></returns>
        public static string GetName(this XElement element)
        {
            // Name is required: a missing attribute throws InvalidOperationException, never
            // returns null.
            return GetAttributeValue(element, NameAttribute);
        }

        /// <summary>
        /// Gets the filename attribute from the specified element.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns></returns>
        public static string GetFileName(this XElement element)
        {
            // FileName is required here too, unlike in GetBrokerRequestList, where a missing
            // FileName is allowed and yields null.
            return GetAttributeValue(element, FileNameAttribute);
        }

        /// <summary>
        /// Gets the value of the specified attribute.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>The value of the attribute specified or the default value.</returns>
        /// <exception cref="System.ArgumentException">attributeName must have a value.;attributeName</exception>
        /// <exception cref="System.InvalidOperationException">
        /// Invalid Broker.xml format: element ' + element.Name.LocalName + ' requires a ' + attributeName + ' attribute.
        /// </exception>
        public static string GetAttributeValue(
            this XElement element,
            string attributeName,
            string defaultValue = null)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            // Both null and empty attribute names are rejected before the lookup.
            if (string.IsNullOrEmpty(attributeName))
            {
                throw new ArgumentException("attributeName must have a value.", "attributeName");
            }

            string value = defaultValue;
            var attribute = element.Attribute(attributeName);
            if (attribute != null)
            {
                // An attribute present with an empty value is returned as an empty string, not
                // replaced by the default.
                value = attribute.Value;
            }
            else if (defaultValue == null)
            {
                // The message names the element's local name and the attribute, e.g. element
                // 'Import' requires a 'Source' attribute.
                throw new InvalidOperationException(
                    "Invalid Broker.xml format: element '" + element.Name.LocalName + "' requires a '" + attributeName + "' attribute.");
            }

            return value;
        }
    }
}
