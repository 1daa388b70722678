/*
 * Applies a list of edits to XML files on disk as one install request. For each document element
 * in the request, after variable resolution, it loads the file at its path. It then passes each
 * child of that element's operations element to a handler looked up by the child's element name,
 * and saves the file. Element handlers take the operation's own child elements as content, and
 * attribute handlers take its name and value attributes. Each operation and each document fails on
 * its own: the error is logged, later operations and documents still run, and the request reports
 * failure at the end.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Installer.InstallerUtil;

namespace Installer.InstallRequests {
    public class UpdateXmlDocumentRequest : Request {

        /// <summary>
        /// Maps an operation element's name, matched case-insensitively, to a handler. The handler
        /// takes the loaded document, its path for logging, the prefix resolver, the rewritten
        /// xPath, the throwError text and the operation's child elements as content. Each handler
        /// edits the document in place and returns it.
        /// </summary>
        private static IDictionary<string,Func<XDocument, string, IXmlNamespaceResolver, string, string, IEnumerable<XElement>, XDocument>> ElementOperationHandlers =
            new Dictionary<string, Func<XDocument, string, IXmlNamespaceResolver, string, string, IEnumerable<XElement>, XDocument>>(StringComparer.InvariantCultureIgnoreCase) {
                {"insertBefore", DoXmlInsertBefore},
                {"insertAfter", DoXmlInsertAfter},
                {"addFirst", DoXmlAddFirst },
                {"addLast", DoXmlAddLast},
                {"replace", DoXmlReplace},
                {"remove", DoXmlRemove}
            };

        /// <summary>
        /// Same lookup for operations that edit one attribute; the last two strings are the name
        /// and value attributes of the operation element.
        /// </summary>
        private static IDictionary<string, Func<XDocument, string, IXmlNamespaceResolver, string, string, string, string, XDocument>> AttributeOperationHandlers =
            new Dictionary<string, Func<XDocument, string, IXmlNamespaceResolver, string, string, string, string, XDocument>>(StringComparer.InvariantCultureIgnoreCase) {
                {"setAttribute", DoXmlSetAttribute},
                {"removeAttribute", DoXmlRemoveAttribute},
            };

        /// <summary>
        /// Prefixes bound per operation: 'default' to the target root's default namespace, and
        /// 'custom' to an operation's customNamespace attribute when present.
        /// </summary>
        private const string DefaultNamespacePrefix = "default";
        private const string CustomNamespacePrefix = "custom";


        public UpdateXmlDocumentRequest(XElement xmlRequest, XElement clientRequest, int sequenceId) : base(xmlRequest, clientRequest, sequenceId) {
        }

        public override void DoJob() {
            bool failures = false;
            string targetDocumentPath = string.Empty;
            string op = string.Empty;
            string xPath = string.Empty;
            try {

                // Set before any work, so the rest of this method runs under the request's
                // cultures.
                Thread.CurrentThread.CurrentCulture = Culture;
                Thread.CurrentThread.CurrentUICulture = UiCulture;


                InitReturnElement();
                // Cancellation is checked only once, before any document is touched; a cancel
                // during processing does not stop it.
                if (IsCanceled) {
                    SetReturnElementCancelled("User Clicked Cancel");
                   return;
                }
                var xVariableLookup = new XmlVariableLookup(ClientRequestElement);
                var documents = xVariableLookup.ResolveVariable(RequestElement.Elements("document"));
                foreach (var element in documents) {
                    try {
                        // Reset per document so that an error log for this document never shows
                        // the previous document's path, operation or xPath.
                        targetDocumentPath = string.Empty;
                        op = string.Empty;
                        xPath = string.Empty;
                        // A missing path attribute, or a file that fails to load, throws into the
                        // document catch, so that document is skipped and nothing is saved for it.
                        targetDocumentPath = element.Attribute("path").Value;
                        XDocument document = XDocument.Load(targetDocumentPath);


                        // Operations run in document order on the same in-memory XDocument, so a
                        // later xPath sees the result of earlier edits.
                        foreach (var operation in element.Elements("operations").Elements()) {
                            try {
                                // Name.ToString() includes any namespace in braces, so only
                                // operation elements with no namespace can match a handler key:
                                // setAttribute matches, but {urn:x}setAttribute does not.
                                op = operation.Name.ToString();
                                // A fresh resolver per operation keeps one operation's
                                // customNamespace from carrying over to the next.
                                XmlNamespaceManager namespaceMgr = new XmlNamespaceManager(new NameTable());
                                XNamespace defaultXNamespace = document.Root.GetDefaultNamespace();
                                namespaceMgr.AddNamespace(DefaultNamespacePrefix, defaultXNamespace.NamespaceName);
                                // XPath 1.0 has no default namespace, so unprefixed names match
                                // only elements in no namespace. The xPath attribute (empty when
                                // missing) therefore goes through InsertDefaultNamespacePrefix
                                // with the 'default' prefix bound above to the root's default
                                // namespace.
                                xPath = InstallerUtil.XPathUtilities.InsertDefaultNamespacePrefix(BrokerXml.GetAttributeValue(operation,  "xPath",String.Empty), DefaultNamespacePrefix);
                                XAttribute customNamespace = operation.Attribute("customNamespace");
                                if (customNamespace != null) {
                                    namespaceMgr.AddNamespace(CustomNamespacePrefix,customNamespace.Value);
                                }
                                // Kept as text: ThrowOrLogError compares it case-insensitively to
                                // 'true' and 'false' and warns on anything else.
                                string throwError = BrokerXml.GetAttributeValue(operation,  "throwError","false");

                               
                                if (ElementOperationHandlers.ContainsKey(op)) {
                                    document = ElementOperationHandlers[op].Invoke(document, targetDocumentPath, namespaceMgr, xPath,throwError,operation.Elements());
                                } else if (AttributeOperationHandlers.ContainsKey(op)) {
                                    document = AttributeOperationHandlers[op].Invoke(document, targetDocumentPath, namespaceMgr, xPath, throwError, BrokerXml.GetAttributeValue(operation, "name",null), BrokerXml.GetAttributeValue(operation, "value",string.Empty));
                                } else {
                                    // Unknown names throw, so they are logged below and mark the
                                    // request failed, while the remaining operations still run.
                                    throw new Exception(string.Format("Operation \"{0}\" not recognized.",op));
                                }
                            }
                            catch (Exception exOperation) {
                                GlobalLog.Log(this, GlobalLog.LogLevel.Error, string.Format("UpdateXmlDocumentRequest:  Could not update the target xml document: {0}\r\nOperation: {1},  xPath: {2}\r\nMessage: {3}",targetDocumentPath,op,xPath,exOperation.Message));
                                failures = true;
                            }
                        }

                        // The file is saved even when some operations failed, so successful edits
                        // before and after a failed one are kept.
                        document.Save(targetDocumentPath);
                    }
                    catch (Exception exDocument) {
                        GlobalLog.Log(this, GlobalLog.LogLevel.Error, string.Format("UpdateXmlDocumentRequest:  Could not update the target xml document: {0}\r\nOperation: {1},  xPath: {2}\r\nMessage: {3}", targetDocumentPath, op, xPath, exDocument.Message));
                        failures = true;
                    }
                }
            }
            catch (Exception e) {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, string.Format("UpdateXmlDocumentRequest:  Could not update the target xml document: {0}\r\nOperation: {1},  xPath: {2}\r\nMessage: {3}", targetDocumentPath, op, xPath, e.Message));
                failures = true;
            }
            // Any logged error in any document or operation fails the whole request; files already
            // saved stay changed.
            if(failures) {
                SetReturnElementFail("One or more errors occurred during UpdateXmlDocumentRequest.", RequestElement);
                return;
            }

            SetReturnElementSuccessful(LocalizationString.GetGeneralString("Success"), RequestElement);
        }



        /// <summary>
        /// Renames every descendant of element, depth first, to the same local name in ns,
        /// replacing whatever namespace it had. The element itself and all attributes are left
        /// alone.
        /// </summary>
        private static void SetNamespaceOnChildrenRecursive(XElement element, XNamespace ns) {
            foreach (var child in element.Elements()) {
                SetNamespaceOnChildrenRecursive(child, ns);
                child.Name = XName.Get(child.Name.LocalName, ns.NamespaceName);
            }
        }

        /// <summary>
        /// This is a lazy iterator: the renaming happens only when an Add or ReplaceWith call
        /// enumerates the result, so when the target is not found the operation's elements are left
        /// unchanged. It renames the request's own elements in place. Example: with root
        /// xmlns="urn:a", an inserted &lt;add key="k"/&gt; becomes {urn:a}add and saves as &lt;add
        /// key="k"/&gt; instead of &lt;add xmlns="" key="k"/&gt;.
        /// </summary>
        private static IEnumerable<XElement> SetDefaultNamespaceOnUnboundElements(IEnumerable<XElement> elements, XNamespace ns) {
            foreach (var e in elements) {
                // Make sure all namespaces of children/descendents are correct.
                // It is an anomaly that the default NS of the element AND it's children need adjusted to the root,
                // however it seems that all of these elements need to be adjusted to insert properly.
                SetNamespaceOnChildrenRecursive(e, ns);
                e.Name = XName.Get(e.Name.LocalName, ns.NamespaceName);
                yield return e;
            }
        }

        #region attributes operations

        /// <summary>
        /// Selects only the first match of xPath, evaluated with the root element as context;
        /// SetAttributeValue adds the attribute or overwrites an existing value.
        /// </summary>
        private static XDocument DoXmlSetAttribute(XDocument document,string targetDocumentPath ,IXmlNamespaceResolver namespaces, string xPathExpression, string throwError,string attributeName, string attributeValue) {
            XElement element = document.Root.XPathSelectElement(xPathExpression, namespaces);
            if (element != null) {
                element.SetAttributeValue(attributeName, attributeValue);
            }
            else {
                ThrowOrLogError("UpdateXmlDocumentRequest: DoXmlSetAttribute",xPathExpression, targetDocumentPath, throwError);
            }

            return document;
        }

        private static XDocument DoXmlRemoveAttribute(XDocument document, string targetDocumentPath, IXmlNamespaceResolver namespaces, string xPathExpression, string throwError,string attributeName, string attributeValue) {
            XElement element = document.Root.XPathSelectElement(xPathExpression, namespaces);
            if (element != null) {
                // A null value removes the attribute, and does nothing if the attribute is absent.
                element.SetAttributeValue(attributeName, null);
            }
            else {
                ThrowOrLogError("UpdateXmlDocumentRequest: DoRemoveAttribute", xPathExpression ,targetDocumentPath, throwError);
            }

            return document;
        }

        #endregion
        #region element operations

        private static XDocument DoXmlInsertBefore(XDocument document, string targetDocumentPath, IXmlNamespaceResolver namespaces, string xPathExpression, string throwError, IEnumerable<XElement> xmlToInsert) {
            XElement element = document.Root.XPathSelectElement(xPathExpression, namespaces);
            // Both calls only build lazy sequences. When customNamespace is set, the first
            // sequence is never enumerated and the inserted elements take the custom namespace
            // instead of the root's.
            IEnumerable<XElement> elementsToInsert = SetDefaultNamespaceOnUnboundElements(xmlToInsert, document.Root.GetDefaultNamespace());
            if (namespaces.LookupNamespace(CustomNamespacePrefix) != null) {
                elementsToInsert = SetDefaultNamespaceOnUnboundElements(xmlToInsert, namespaces.LookupNamespace(CustomNamespacePrefix));
            }
            if (element != null) {
                // Inserts the elements as preceding siblings of the first match, in their original
                // order.
                element.AddBeforeSelf(elementsToInsert);
            }
            else {
                ThrowOrLogError("UpdateXmlDocumentRequest: DoXmlInsertBefore", xPathExpression, targetDocumentPath, throwError);
            }

            return document;
        }

        private static XDocument DoXmlInsertAfter(XDocument document, string targetDocumentPath, IXmlNamespaceResolver namespaces, string xPathExpression, string throwError, IEnumerable<XElement> xmlToInsert) {
            XElement element = document.Root.XPathSelectElement(xPathExpression, namespaces);
            IEnumerable<XElement> elementsToInsert = SetDefaultNamespaceOnUnboundElements(xmlToInsert, document.Root.GetDefaultNamespace());
            if (namespaces.LookupNamespace(CustomNamespacePrefix) != null) {
                elementsToInsert = SetDefaultNamespaceOnUnboundElements(xmlToInsert, namespaces.LookupNamespace(CustomNamespacePrefix));
            }
            if (element != null) {
                // Inserts the elements as following siblings of the first match, keeping the
                // operation's order.
                element.AddAfterSelf(elementsToInsert);
            }
            else {
                ThrowOrLogError("UpdateXmlDocumentRequest: DoXmlInsertAfter", xPathExpression, targetDocumentPath, throwError);
            }

            return document;
        }

        private static XDocument DoXmlAddFirst(XDocument document, string targetDocumentPath, IXmlNamespaceResolver namespaces, string xPathExpression, string throwError, IEnumerable<XElement> xmlToAppend) {
            XElement element = document.Root.XPathSelectElement(xPathExpression, namespaces);
            IEnumerable<XElement> elementsToAppend = SetDefaultNamespaceOnUnboundElements(xmlToAppend, document.Root.GetDefaultNamespace()); 
            if (namespaces.LookupNamespace(CustomNamespacePrefix) != null) {
                elementsToAppend = SetDefaultNamespaceOnUnboundElements(xmlToAppend, namespaces.LookupNamespace(CustomNamespacePrefix));
            }
            if (element != null) {
                // Puts the elements before the first match's existing child nodes.
                element.AddFirst(elementsToAppend);
            }
            else {
                ThrowOrLogError("UpdateXmlDocumentRequest: DoXmlAddFirst", xPathExpression, targetDocumentPath, throwError);
            }

            return document;
        }

        private static XDocument DoXmlAddLast(XDocument document, string targetDocumentPath, IXmlNamespaceResolver namespaces, string xPathExpression, string throwError, IEnumerable<XElement> xmlToAppend) {
            XElement element = document.Root.XPathSelectElement(xPathExpression, namespaces);
            IEnumerable<XElement> elementsToAppend = SetDefaultNamespaceOnUnboundElements(xmlToAppend, document.Root.GetDefaultNamespace());
            if (namespaces.LookupNamespace(CustomNamespacePrefix) != null) {
                elementsToAppend = SetDefaultNamespaceOnUnboundElements(xmlToAppend, namespaces.LookupNamespace(CustomNamespacePrefix));
            }
            if (element != null) {
                // Appends the elements after the match's existing children.
                element.Add(elementsToAppend);
            }
            else {
                ThrowOrLogError("UpdateXmlDocumentRequest: DoXmlAddLast", xPathExpression, targetDocumentPath, throwError);
            }

            return document;
        }


        private static XDocument DoXmlReplace(XDocument document, string targetDocumentPath, IXmlNamespaceResolver namespaces, string xPathExpression, string throwError, IEnumerable<XElement> xmlToReplace) {
            XElement element = document.Root.XPathSelectElement(xPathExpression, namespaces);
            IEnumerable<XElement> elementsToReplace = SetDefaultNamespaceOnUnboundElements(xmlToReplace, document.Root.GetDefaultNamespace());
            if (namespaces.LookupNamespace(CustomNamespacePrefix) != null) {
                elementsToReplace = SetDefaultNamespaceOnUnboundElements(xmlToReplace, namespaces.LookupNamespace(CustomNamespacePrefix));
            }
            if (element != null) {
                // The first match is swapped for all of the operation's child elements; if there
                // are none, the match is simply removed.
                element.ReplaceWith(elementsToReplace);
            }
            else {
                ThrowOrLogError("UpdateXmlDocumentRequest: DoXmlReplace", xPathExpression, targetDocumentPath, throwError);
            }

            return document;
        }

        private static XDocument DoXmlRemove(XDocument document, string targetDocumentPath, IXmlNamespaceResolver namespaces, string xPathExpression, string throwError,IEnumerable<XElement> xmlToReplace) {
            XElement element = document.Root.XPathSelectElement(xPathExpression, namespaces);
            IEnumerable<XElement> elementsToReplace = SetDefaultNamespaceOnUnboundElements(xmlToReplace, document.Root.GetDefaultNamespace());
            if (namespaces.LookupNamespace(CustomNamespacePrefix) != null) {
                elementsToReplace = SetDefaultNamespaceOnUnboundElements(xmlToReplace, namespaces.LookupNamespace(CustomNamespacePrefix));
            }
            if (element != null) {
                // Same call as replace: an operation with no child elements removes the match, and
                // one with children puts them in its place.
                element.ReplaceWith(elementsToReplace);
            }
            else {
                ThrowOrLogError("UpdateXmlDocumentRequest: DoXmlRemove", xPathExpression, targetDocumentPath, throwError);
            }

            return document;
        }
        #endregion


        /// <summary>
        /// Handles a missing xPath match. 'true' throws, which DoJob logs as an operation failure
        /// that fails the request. 'false' or any other value only logs a warning, and the
        /// operation counts as done.
        /// </summary>
        private static void ThrowOrLogError(string caller, string xPathExpression, string targetDocumentPath, string throwError) {
            switch (throwError.ToLowerInvariant()) {
                case "true":
                    throw new Exception("No element matching xPath found in document.");
                case "false":
                    GlobalLog.Log(GlobalLog.LogLevel.Warning, "{0}: element {1} does not exist in document {2}.", caller, xPathExpression, targetDocumentPath);
                    break;
                default:
                    GlobalLog.Log(GlobalLog.LogLevel.Warning, "{0}: throwError=\"{1}\" not recognized.", caller, throwError);
                    break;

            }
        }


    }
}
