/*
 * Builds the Request object for one request element. When the element names both an assembly and a
 * class that derives from Request, that type is loaded and constructed by reflection; otherwise a
 * GeneralRequest is made. If loading or constructing the named type fails, the error is logged and
 * GeneralRequest is used instead. A failure outside that step is logged and null is returned.
 */
using System;
using System.Reflection;
using System.Xml.Linq;

namespace Installer.InstallRequests {
    public static class RequestFactory {
        private const string LibraryAttributeName = "Library";
        private const string ClassAttributeName = "Class";

        public static Request Create(XElement clientRequest, XElement requestElement, int sequenceId) {
            Request newRequest = null;

            try {
                // ReSharper disable once UnusedVariable
                string requestName = BrokerXml.GetName(requestElement);

                if (requestElement.Attribute(LibraryAttributeName) != null && requestElement.Attribute(ClassAttributeName) != null ) {
                    try {
                        string library = requestElement.Attribute(LibraryAttributeName).Value;
                        string type = requestElement.Attribute(ClassAttributeName).Value;

                        // If the assembly has no such class, GetType returns null and the next
                        // line throws into the catch below, so GeneralRequest is used instead.
                        var requestType = Assembly.Load(library).GetType(type);
                        if (requestType.IsSubclassOf(typeof (Request))) {
                            // The target type needs a public constructor taking (XElement request,
                            // XElement client, int), in this order.
                            newRequest = (Request) Activator.CreateInstance(requestType, requestElement, clientRequest, sequenceId);
                        }
                    }
                    catch (Exception e) {
                        Installer.InstallerUtil.GlobalLog.Log(Installer.InstallerUtil.GlobalLog.LogLevel.Error, string.Format("Could not create instance of the request type specified in requestElement: {0}", e.Message), requestElement);
                    }
                }

               newRequest =  (newRequest == null) ? new GeneralRequest(requestElement, clientRequest, sequenceId) : newRequest;
            }
            catch (Exception e) {
                Installer.InstallerUtil.GlobalLog.Log(Installer.InstallerUtil.GlobalLog.LogLevel.Error, "Exception in constructor. This request will be skip. Message is \r\n" + e.Message, requestElement);
            }
            return newRequest;
        }

    }
}
