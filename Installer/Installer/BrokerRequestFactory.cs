/*
 * Builds a BrokerRequests XML list from a page configuration. GetBrokerRequestList reads the name
 * and file name of each request, from a BrokerRequests wrapper or a single bare BrokerRequest
 * element. ReadPresetRequestList writes each request back out with the caller's parameter element
 * attached, and logs any failure before rethrowing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Installer
{
    /// <summary>
    /// A broker request factory class.
    /// </summary>
    public static class BrokerRequestFactory
    {
        /// <summary>
        /// Reads the preset request list.
        /// </summary>
        /// <param name="xParam">The current parameters.</param>
        /// <param name="xmlPageConfig">The page configuration.</param>
        /// <returns></returns>
        public static XElement ReadPresetRequestList(XElement xParam, XElement xmlPageConfig)
        {
            XElement results = new XElement("BrokerRequests");

            try
            {
                // A page configuration without requests gives an empty list.
                foreach (BrokerRequest brokerRequest in GetBrokerRequestList(xmlPageConfig) ?? new List<BrokerRequest>())
                {
                    XElement xElement = new XElement("BrokerRequest");
                    xElement.Add(new XAttribute("Name", brokerRequest.RequestName));
                    // FileName is optional, so the attribute is written only when the source
                    // request had one.
                    if (brokerRequest.BrokerFileName != null)
                    {
                        xElement.Add(new XAttribute("FileName", brokerRequest.BrokerFileName));
                    }
                    xElement.Add(xParam);
                    results.Add(xElement);
                }
            }
            catch (Exception ex)
            {
                InstallerUtil.GlobalLog.LogError(ex, "ReadPresetRequestList encountered a problem");
                // Rethrowing with throw keeps the original stack trace after logging.
                throw;
            }
            return results;
        }

        /// <summary>
        /// Gets a list of broker requests based on Broker.xml
        /// </summary>
        public static List<BrokerRequest> GetBrokerRequestList(XElement xmlPageConfig)
        {

            var xBrokerRequests = xmlPageConfig.Element("BrokerRequests");
            if (xBrokerRequests == null)
            {
                // With no wrapper, only the first direct BrokerRequest child is used. It is placed
                // in a temporary wrapper so both layouts share the query below.
                xBrokerRequests = new XElement("BrokerRequests");
                var xBrokerRequest = xmlPageConfig.Element("BrokerRequest");
                xBrokerRequests.Add(xBrokerRequest);
                if (xBrokerRequest == null)
                    return null;

            }
            return (from x in xBrokerRequests.Elements("BrokerRequest")
                    select new BrokerRequest
                    {
                        // A missing attribute casts to null instead of throwing.
                        RequestName = (string)x.Attributes("Name").FirstOrDefault(),
                        BrokerFileName = (string)x.Attributes("FileName").FirstOrDefault()
                    }).ToList();
        }
    }
}
