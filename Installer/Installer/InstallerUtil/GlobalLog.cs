/*
 * Collects installer log entries as XML, keeps them in memory, writes a masked copy to a file and
 * forwards them to a registered handler. Every Log overload builds a Log element through GetLogXml
 * and passes it to FireLogEvent. FireLogEvent drops Debug or Msi entries whose switch is off. It
 * then appends the raw entry to one in-memory document and a copy with passwords, connection
 * strings and registered strings masked to another. Next it raises the handler on the registered
 * dispatcher's thread and rewrites the whole masked document to the log file.
 * SetLogOptionBySetupXml, SetTempLogFileName and AddStringToMask configure this shared static
 * state, and the file name is fixed by the first entry written or the first GetLogFileName call,
 * so name settings must come before any logging.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows; 
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Installer.InstallerUtil
{
    /// <summary>
    /// Implementers supply the text that the ILog overload of Log stores as Sender, in place of the
    /// full type name that the Object overload uses.
    /// </summary>
    public interface ILog { String GetClassName(); }

    public static class GlobalLog
    {
        /// <summary>
        /// Each level is written into the Level attribute by its member name, and FireLogEvent
        /// compares that text with "Debug" and "Msi", so renaming those two members would stop
        /// their filtering.
        /// </summary>
        public enum LogLevel
        {
            SetupLog = 0,
            Info,
            Warning,
            Error,
            Fatal,
            Msi,
            Debug,
            Alert,
            Critical,
            Fine,
            Status
        } ;
        /// <summary>
        /// Handlers get XElementArgs built from the raw entry, before stripping and masking, so
        /// sensitive values are still present in what they receive.
        /// </summary>
        public delegate void LogEventHandler(object sender, XElementArgs args);
        /// <summary>
        /// StartHandleLogEvent replaces every subscriber with its handler by assignment, and
        /// FinishHandleLogEvent removes all of them.
        /// </summary>
        public static event LogEventHandler logEventHandler;

        /// <summary>
        /// All switches default to on; SetLogOptionBySetupXml can change them, but FireLogEvent
        /// consults only IsLogDebug and IsLogMsi when deciding whether to drop an entry.
        /// </summary>
        public static bool IsLogDebug = true;
        public static bool IsLogMsi = true;
        public static bool IsLogSetupLog = true;
        public static bool IsLogInfo = true;
        public static bool IsLogWarning = true;
        public static bool IsLogFatal = true;
        public static bool IsLogError = true;

        private static ArrayList arrayTempLogBeforeUI = null;
        public static string tempLogBuffer = String.Empty;
        /// <summary>
        /// Overwritten by each LegacySetupLog call with the caller's flag, so it reflects the
        /// latest legacy message, not whether any error occurred earlier.
        /// </summary>
        public static bool Error = false;
        /// <summary>
        /// Each registered value is masked in the file copy of entries logged after registration;
        /// entries already stored are not revisited.
        /// </summary>
        private static readonly List<string> stringsToMask = new List<string>();
        // This variable will be reset when UI log is unregisted.
        private static Dispatcher dispatcher = null;

        /// <summary>
        /// Holds every accepted entry exactly as logged, unmasked; IsLogAttributeExist reads it,
        /// but FireLogEvent never writes it to the file.
        /// </summary>
        private static XElement xInstLog = new XElement("InstLog");
        /// <summary>
        /// The copy constructor gives a second, independent root named InstLog; it receives the
        /// masked copies and is the document FireLogEvent saves.
        /// </summary>
        private static XElement xInstLogStripped = new XElement(xInstLog);

        /// <summary>
        /// A missing or empty LogFileTemplate keeps the current prefix, and a new template only
        /// matters if no log file name exists yet. When a Switch element is present, all seven
        /// flags are reassigned, so a flag set to false earlier becomes true again if its child is
        /// missing from this Switch.
        /// </summary>
        public static void SetLogOptionBySetupXml(XElement xLogOption)
        {
            if (null == xLogOption) return;
            XElement tmp = xLogOption.Element("LogFileTemplate");
            string setvalue;
            if (null != tmp)
            {
                setvalue = tmp.Value;
                if (null != setvalue && setvalue != string.Empty)
                    logFileNameTemplate = setvalue;
            }

            XElement tmpSwitch = xLogOption.Element("Switch");
            if (null != tmpSwitch)
            {
                GlobalLog.IsLogDebug = CheckSwitchOnOff(tmpSwitch, "Debug");
                GlobalLog.IsLogMsi = CheckSwitchOnOff(tmpSwitch, "Msi");
                GlobalLog.IsLogSetupLog = CheckSwitchOnOff(tmpSwitch, "SetupLog");
                GlobalLog.IsLogInfo = CheckSwitchOnOff(tmpSwitch, "Info");
                GlobalLog.IsLogWarning = CheckSwitchOnOff(tmpSwitch, "Warning");
                GlobalLog.IsLogError = CheckSwitchOnOff(tmpSwitch, "Error");
                GlobalLog.IsLogFatal = CheckSwitchOnOff(tmpSwitch, "Fatal");
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "On" gives true and "Off" gives false. A missing
        /// or empty child gives true, and any other text logs an Error entry with the whole switch
        /// element attached and also gives true; for example, "off" is reported and leaves the
        /// switch on.
        /// </summary>
        private static bool CheckSwitchOnOff(XElement xLogSwitch, string NameOfSwitch)
        {
            XElement tmpDebug = xLogSwitch.Element(NameOfSwitch);
            if (null != tmpDebug)
            {
                string tmpSelfservice = tmpDebug.Value;
                if( null != tmpSelfservice && tmpSelfservice != string.Empty)
                {
                    if (tmpSelfservice == "On")
                    {
                        return true;
                    }
                    else if (tmpSelfservice == "Off")
                    {
                        return false;
                    }
                    else
                    {
                        Log("SetLogOptionBySetupXml function",LogLevel.Error, "In setup.xml. <Log> switch should contains value either On or Off, now it contains invalid value. Attach the LogSwitch part of setup.xml", xLogSwitch);
                        return true;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reading the name creates it on first use, so SetTempLogFileName has no effect after this
        /// call.
        /// </summary>
        public static string GetLogFileName()
        {
            return logFileName;
        }

        private static string logFileName_Priv = null;
        private static string logFileNameTemplate = "InstLog_";
        /// <summary>
        /// The first read builds the name from the temp folder, the template and the current local
        /// time, caches it, and every later read returns the cache. With the default template,
        /// which already ends in an underscore, the name begins "InstLog__". Parts are not
        /// zero-padded, so a time of 9:05:07 ends the name with "_9'5'7.xml".
        /// </summary>
        private static string logFileName
        {
            get
            {
                if (null != logFileName_Priv)
                    return logFileName_Priv;
                DateTimeOffset datatimeOffset = DateTime.Now;
                logFileName_Priv = System.IO.Path.GetTempPath() + string.Format("{0}_{1}-{2}-{3}_{4}'{5}'{6}.xml", logFileNameTemplate, datatimeOffset.Year, datatimeOffset.Month, datatimeOffset.Day, datatimeOffset.Hour, datatimeOffset.Minute, datatimeOffset.Second);
                return logFileName_Priv;
            }
            // Once a name exists, whether from an earlier set or from a read, set is ignored;
            // assigning null leaves the name to be generated on the next read.
            set
            {
                if (null != logFileName_Priv)
                {
                    return;
                }
                logFileName_Priv = value;
            }
        }

        //this is for porting mechine, setup only use GlobalLog
        public static void LegacySetupLog(string msg, bool errorFromCaller)
        {
            Error = errorFromCaller;
            // A true flag logs at Error; otherwise the message is logged at SetupLog, a level
            // FireLogEvent never filters.
            if (true == Error)
            {
                GlobalLog.Log("LegacySetupLog",GlobalLog.LogLevel.Error, msg, null);
            }
            else
            {
                GlobalLog.Log("LegacySetupLog",GlobalLog.LogLevel.SetupLog, msg, null);
            }
        }

        /// <summary>
        /// The same attribute object is added to both roots, and LINQ to XML clones an attribute
        /// that already has a parent, so each root keeps its own. These attributes bypass stripping
        /// and masking. A name already present, or a null value, throws, and the exception is
        /// logged as a Debug entry instead of propagating.
        /// </summary>
        public static void AddLogAttribute(string propertyName, string propertyValue)
        {
            try
            {
                XAttribute PropertyAttribute = new XAttribute(propertyName, propertyValue);
                xInstLog.Add(PropertyAttribute);
                xInstLogStripped.Add(PropertyAttribute);
            }
            catch (Exception e)
            {
                Log("LogSystem", LogLevel.Debug, "AddLogAttribute has exception" + e, null);
            }
        }

        /// <summary>
        /// Checks only the unmasked root; AddLogAttribute gives both roots the same attributes.
        /// </summary>
        public static bool IsLogAttributeExist(string propertyName)
        {
            if (xInstLog.Attribute(propertyName) != null)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Entries logged through this overload carry the sender name "Anonymous".
        /// </summary>
        public static void Log(LogLevel level, string msg, XElement attached)
        {
            XElement LogReport = GetLogXml("Anonymous", level, msg, attached);
            FireLogEvent(null, LogReport, dispatcher);
        }

        //A simple and reliable loging method that suitable to dump low level message or suspect code
        public static void Log(string senderName, LogLevel level, string msg, XElement attached)
        {
            XElement LogReport = GetLogXml(senderName, level, msg, attached);
            FireLogEvent(null, LogReport, dispatcher);
        }

        public static void Log(LogLevel level, string msg)
        {
            Log(level, msg, null);
        }

        // The first argument stands apart so that Log(level, msg, null) keeps binding to the
        // XElement overload.
        public static void Log(LogLevel level, string format, object arg0, params object[] args)
        {
            // The format is always applied, so literal braces must be escaped even here; for
            // example, ("{0} of {1}", 3, 5) builds the array {3, 5} and logs "3 of 5".
            Log(level, string.Format(format, new[] { arg0 }.Concat(args).ToArray()), null);
        }

        public static void Log(LogLevel level, Exception e, string format, params object[] args)
        {
            // String concatenation uses the exception's ToString text, so its type, message and
            // stack trace follow the formatted line on a new line.
            Log(level, FormatMessage(format, args) + Environment.NewLine + e, null);
        }

        public static void LogError(string format, params object[] args)
        {
            Log(LogLevel.Error, FormatMessage(format, args), null);
        }

        public static void LogError(Exception e, string format, params object[] args)
        {
            Log(LogLevel.Error, e, format, args);
        }

        public static void LogInfo(string msg)
        {
            Log(LogLevel.Info, msg);
        }

        public static void Log(Object caller, LogLevel level, string msg)
        {
            Log(caller, level, msg, null);
        }

        // Text without arguments is not formatted, so braces in it are kept as they are.
        private static string FormatMessage(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        /// <summary>
        /// The value is masked wherever it appears in the entries written to the log file.
        /// </summary>
        public static void AddStringToMask(string value)
        {
            if (!string.IsNullOrEmpty(value) && !stringsToMask.Contains(value))
                stringsToMask.Add(value);
        }

        //A overload using @this to identify class that this method was call from
        public static void Log(Object caller, LogLevel level, string msg, XElement attached)
        {
            // The sender becomes the full type name including its namespace, and a null caller
            // throws here before anything is logged.
            String Sender = caller.GetType().ToString();
            XElement LogReport = GetLogXml(Sender, level, msg, attached);
            FireLogEvent(null, LogReport, dispatcher);
        }

        // For Class that implements ILog, use this method can output Class name like "ExecutePackage", instead of "Executor.ExecutePackage"
        public static void Log(ILog caller, LogLevel level, string msg, XElement attached)
        {
            // Unlike the other overloads, this one always stores a Message attribute and always
            // attaches an element, an empty Attached one when none is given.
            if (null == msg)
                msg = string.Empty;
            XElement LogAttached = attached == null ? new XElement("Attached") : attached;
            XElement LogReport = GetLogXml(caller.GetClassName(), level, msg, LogAttached);
            FireLogEvent(null, LogReport, dispatcher);
        }

        /// <summary>
        /// Only one dispatcher can be registered at a time; while one is set, later calls return
        /// false and change nothing.
        /// </summary>
        public static bool StartHandleLogEvent(Dispatcher UiDispatcher, LogEventHandler UiLogEventHandler)
        {
            if (null != dispatcher)
            {
                return false;
            }
            dispatcher = UiDispatcher;
            logEventHandler = UiLogEventHandler;
            return true;
        }

        /// <summary>
        /// Only the registered dispatcher can unregister, and the handler argument is not compared.
        /// On success, both the dispatcher and every handler are cleared, so later entries go only
        /// to memory and the file.
        /// </summary>
        public static bool FinishHandleLogEvent(Dispatcher UiDispatcher, LogEventHandler UiLogEventHandler)
        {
            if (dispatcher != UiDispatcher)
            {
                return false;
            }
            else
            {
                dispatcher = null;
                logEventHandler = null;
                return true;
            }
        }

        /// <summary>
        /// Takes effect only before the name is first read, which every written entry and
        /// GetLogFileName do, so it must run before the first Log call.
        /// </summary>
        public static void SetTempLogFileName(string tempLogFileNameFullpath)
        {
            logFileName = tempLogFileNameFullpath;
        }

        private static XElement GetLogXml(string CallerName, LogLevel level, string msg, XElement xAttach)
        {
            // Parts are not zero-padded, so 9:05:07 is written as "9:5:7".
            string datetimeString = string.Format("{0}-{1}-{2} {3}:{4}:{5}", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
            // Level is stored as the enum member's name, the text FireLogEvent tests. A null
            // message leaves out the Message attribute, and the attached element becomes a child,
            // cloned by LINQ to XML if it already has a parent.
            XElement xLog = new XElement("Log",
                                         new XAttribute("Sender", CallerName),
                                         new XAttribute("Level", level),
                                         new XAttribute("Time", datetimeString));
            if (null != msg)
                xLog.Add(new XAttribute("Message", msg));
            if (null != xAttach)
                xLog.Add(xAttach);
            return xLog;
        }

        /// <summary>
        /// Works on a copy of the entry and recurses into every child element. An attribute whose
        /// Name="value" text contains a pattern is replaced whole, so a Message of
        /// "Server=x;Pwd=abc" becomes "*****". An element whose name contains a listed word, such
        /// as DbPassword or Passphrase, has its content replaced, and any exception is reported as
        /// an Error entry.
        /// </summary>
        private static void StripSensitiveContent(XElement msg)
        {
            try
            {
                if (msg != null)
                {
                    foreach (XAttribute attrib in msg.Attributes())
                    {
                        // Data Attributes
                        StripXAttribute(attrib, "Password=\"");
                        StripXAttribute(attrib, "Password1=\"");
                        StripXAttribute(attrib, "Password2=\"");
                        StripXAttribute(attrib, "Password3=\"");
                        StripXAttribute(attrib, "Pwd=\"");
                        StripXAttribute(attrib, "ConnectionString=\"");
                        StripXAttribute(attrib, "Password>");
                        StripXAttribute(attrib, "Pwd>");
                        StripXAttribute(attrib, "connectionString>");
                        StripXAttribute(attrib, "Pwd=");
                    }
                    // Setting Value replaces every child node with one text node, so a matching
                    // element loses its child elements too, and later steps see only the mask.
                    StripXElement(msg, "Password");
                    StripXElement(msg, "Password1");
                    StripXElement(msg, "Password2");
                    StripXElement(msg, "Password3");
                    StripXElement(msg, "Pwd");
                    StripXElement(msg, "connectionString");
                    StripXElement(msg, "phrase");
                    {
                        // Value joins all descendant text, so this runs when any text exists
                        // below. A leaf whose text contains a pattern, such as "sqlcmd -U sa -P
                        // x", is masked whole, and leaves are checked again when the recursion
                        // below reaches them.
                        if (!String.IsNullOrWhiteSpace(msg.Value))
                        {
                            List<XElement> childs = GetListOfChildElements(msg);
                            if (childs.Count > 0)
                            {
                                foreach (XElement child in childs)
                                {
                                    StripXElementValue(child, "Password=");
                                    StripXElementValue(child, "Pwd=");
                                    StripXElementValue(child, "Password=N'");
                                    StripXElementValue(child, "User Id=");
                                    StripXElementValue(child, "Uid=");
                                    StripXElementValue(child, "-P ");
                                    StripXElementValue(child, "-U ");
                                }
                            }
                        }
                        foreach (XElement subMsg in msg.Elements())
                        {
                            StripSensitiveContent(subMsg);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // This runs inside FireLogEvent's lock, which is re-entrant on the same thread, so
                // the nested entry lands in the masked document ahead of the entry being cleaned.
                GlobalLog.Log(LogLevel.Error, "Error Cleaning Log Strings", null);
            }
        }

        /// <summary>
        /// Runs after stripping, over the element and all its descendants, replacing each
        /// occurrence in attribute values and text nodes with ordinal, case-sensitive matching;
        /// with "abc" registered, "key abc1" becomes "key *****1".
        /// </summary>
        private static void MaskRegisteredStrings(XElement msg)
        {
            foreach (string value in stringsToMask)
            {
                foreach (XAttribute attrib in msg.DescendantsAndSelf().Attributes())
                    attrib.Value = attrib.Value.Replace(value, "*****");
                foreach (XText text in msg.DescendantNodes().OfType<XText>())
                    text.Value = text.Value.Replace(value, "*****");
            }
        }

        /// <summary>
        /// Returns the element itself when it has no child elements, otherwise every leaf element
        /// below it in document order; text sitting directly inside a non-leaf element belongs to
        /// no returned leaf.
        /// </summary>
        private static List<XElement> GetListOfChildElements(XElement inElement)
        {
            List<XElement> outList = new List<XElement>();
            if (inElement.HasElements == false)
            {
                outList.Add(inElement);
            }
            else
            {
                foreach (XElement theChild in inElement.Elements())
                {
                    outList.AddRange(GetListOfChildElements(theChild));
                }
            }
            return outList;
        }

        /// <summary>
        /// XAttribute.ToString gives the Name="value" form, so a pattern ending in =" matches
        /// attribute names as a suffix (UserPassword also matches), while a pattern without the
        /// quote can also match inside the value. Empty values are left unchanged.
        /// </summary>
        private static void StripXAttribute(XAttribute inAttribute, string stripString)
        {
            try
            {
                if ((inAttribute.ToString().IndexOf(stripString, StringComparison.OrdinalIgnoreCase) >= 0) && (string.IsNullOrEmpty(inAttribute.Value) == false))
                {
                    inAttribute.Value = "*****";
                }
            }
            catch (Exception e)
            {
                GlobalLog.Log(LogLevel.Error, e.Message + " " + e.InnerException, null);
                GlobalLog.Log(LogLevel.Error, "Error Cleaning Log Strings (StripXAttribute) " + inAttribute.Name + " --> " + stripString, null);
            }
        }

        /// <summary>
        /// Matches the element's name as a case-insensitive substring; an element with no text
        /// below it stays unchanged even if it has child elements.
        /// </summary>
        private static void StripXElement(XElement inElement, string stripString)
        {
            try
            {
                if ((inElement.Name.ToString().IndexOf(stripString, StringComparison.OrdinalIgnoreCase) >= 0) && (string.IsNullOrEmpty(inElement.Value) == false))
                {
                    inElement.Value = "*****";
                }
            }
            catch (Exception e)
            {
                GlobalLog.Log(LogLevel.Error, e.Message + " " + e.InnerException, null);
                GlobalLog.Log(LogLevel.Error, "Error Cleaning Log Strings (StripXElement) " + inElement.Name + " --> " + stripString, null);
            }
        }

        /// <summary>
        /// Unlike StripXElement, this tests the text content rather than the name, and skips
        /// elements whose text is only whitespace.
        /// </summary>
        private static void StripXElementValue(XElement inElement, string stripString)
        {
            try
            {
                if (!String.IsNullOrWhiteSpace(inElement.Value) )
                {
                    if (inElement.Value.IndexOf(stripString, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        inElement.Value = "*****";
                    }
                }
            }
            catch (Exception e)
            {
                GlobalLog.Log(LogLevel.Error, e.Message + " " + e.InnerException, null);
                GlobalLog.Log(LogLevel.Error, "Error Cleaning Log Strings (StripXElementValue) " + inElement.Name + " --> " + stripString, null);
            }
        }

        private static void FireLogEvent(object sender, XElement xLog, Dispatcher needDispatch)
        {
            // Dropped entries never reach either document, the handler or the file.
            if (xLog.Attribute("Level").Value == "Debug" && !IsLogDebug)
                return;
            if (xLog.Attribute("Level").Value == "Msi" && !IsLogMsi)
                return;

            // The documents change under the same lock as the file write below, so an entry
            // logged on another thread never changes them while they are written.
            lock (typeof(GlobalLog))
            {
                xInstLog.Add(xLog);
                // Stripping and masking work on a deep copy, so the stored raw entry and the one
                // passed to the handler keep their real values.
                XElement strippedMsg = new XElement(xLog);
                StripSensitiveContent(strippedMsg);
                MaskRegisteredStrings(strippedMsg);
                xInstLogStripped.Add(strippedMsg);
            }

            // Copying the field first keeps a concurrent FinishHandleLogEvent from clearing it
            // between the check and the call. The handler runs outside the lock, and through
            // BeginInvoke the call is queued without waiting for it to finish.
            LogEventHandler handler = logEventHandler;
            if (handler != null)
            {
                // An entry logged on another thread reaches the handler on the dispatcher's thread.
                Action raise = () => handler(sender, new XElementArgs(xLog));
                if (needDispatch == null || needDispatch.CheckAccess())
                    raise();
                else
                    needDispatch.BeginInvoke(DispatcherPriority.Normal, raise);
            }

            XmlWriter writer = null;

            try
            {
                // NewLineOnAttributes puts each attribute on its own line, and turning
                // CheckCharacters off lets characters invalid in XML be written instead of
                // throwing.
                XmlWriterSettings StringWriterSettings = new XmlWriterSettings();
                StringWriterSettings.Indent = true;
                StringWriterSettings.IndentChars = "\t";
                StringWriterSettings.NewLineChars = "\r\n";
                StringWriterSettings.NewLineOnAttributes = true;
                StringWriterSettings.CheckCharacters = false;
                // The whole masked document is rewritten for every entry, replacing the existing
                // file, so the file always holds all entries so far and each write grows with the
                // log.
                lock (typeof(GlobalLog))
                {
                    writer = XmlWriter.Create(logFileName, StringWriterSettings);
                    xInstLogStripped.WriteTo(writer);
                    writer.Close();
                }
            }

            catch (Exception)
            {
                // Any failure, such as an unwritable path, is swallowed; the entry stays in
                // memory, and the next successful write includes it.
                if (writer != null)
                {
                    writer.Close();
                }
                // We can't log here because that would create a recursive issue
            }
        }
    }
}
