/*
 * Builds client and request XML the way the setup host would and runs one request through
 * RequestFactory. While the request runs, it answers SetGlobalProp queries by merging their
 * attributes into the client's InstallGlobal element, so later steps see the updated globals.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Installer.InstallRequests;

namespace Installer.Tests
{
    /// <summary>
    /// Builds requests the way the setup program does: a client request holding InstallGlobal,
    /// and a request element handed to RequestFactory.Create.
    /// </summary>
    internal static class Broker
    {
        public static XElement Client(params XAttribute[] globals)
        {
            return new XElement("ClientRequest", new XAttribute("FileName", "Broker.xml"), new XElement("InstallGlobal", globals));
        }

        public static Request Run(XElement client, XElement request, Action<Request> beforeRun = null)
        {
            Request created = RequestFactory.Create(client, request, 1);
            // beforeRun sees the request before the SetGlobalProp handler is attached and before
            // the job runs, so a test can subscribe to events that fire from the first step on.
            beforeRun?.Invoke(created);
            created.QueryAndWaitChangeEvent += (sender, args) =>
            {
                XElement query = args.QueryRequest.xQuery;
                // Query attributes replace InstallGlobal attributes of the same name and are
                // appended after the kept ones. For example, a=1,b=2 merged with a query b=3 gives
                // a=1,b=3.
                if (query.Name == "SetGlobalProp")
                    client.Element("InstallGlobal").ReplaceAttributes(client.Element("InstallGlobal").Attributes()
                        .Where(a => query.Attribute(a.Name) == null).Concat(query.Attributes()));
            };
            // A request that reports itself not applicable is returned without
            // DoJobExceptionHandler being called.
            if (created.IsApplicable)
                created.DoJobExceptionHandler();
            return created;
        }
    }
}
