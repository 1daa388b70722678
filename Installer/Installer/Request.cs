/*
 * Defines the base type for installer steps and the result object they report. A Request is built
 * from its XML element and the client's request. Its constructor decides right away whether the
 * step applies, using ConditionFalse and ConditionTrue checks against the client's InstallGlobal
 * attributes and VariableStore. A runner then calls DoJobExceptionHandler, which calls the
 * subclass's DoJob and turns exceptions or a missing result into a Fail result. Subclasses report
 * status through the SetReturnElement helpers, raise progress events, and exchange XML with the
 * host through QueryAndWait. Once a timeout is recorded, further result changes are ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Xml.Linq;
using Installer.InstallerUtil;
using InstallTools;
using InstallTools.Utility;

namespace Installer
{
    /// <summary>
    ///     Request base class encapsulating a Request.
    /// </summary>
    public abstract class Request
    {
        // Subclass should implement DoJob().
        // Subclass should override ToString() to provide more meaningful log
        public event EventHandler ProgressChangeEvent;
        /// <summary>
        /// Raised when TotalNumberOfProgressSteps should be re-read; the two events below do the
        /// same for ProgressInfoText and for queries.
        /// </summary>
        public event EventHandler ProgressTotalChangeEvent;
        public event EventHandler ProgressInfoTextChangeEvent;
        /// <summary>
        /// The handler must fill QueryRequest.xResult before returning, because QueryAndWait reads
        /// it as soon as the event call ends.
        /// </summary>
        public event EventHandler<QueryRequestArgs> QueryAndWaitChangeEvent;

        /// <summary>
        /// This request's own definition, including its Name attribute and condition elements.
        /// </summary>
        public XElement RequestElement { get; private set; }
        /// <summary>
        /// The client's request, whose InstallGlobal child supplies global properties for the
        /// condition checks and for GetGlobalProperty.
        /// </summary>
        public XElement ClientRequestElement { get; private set; }
        /// <summary>
        /// Copied into each RequestResult so results can be matched back to this request.
        /// </summary>
        public int SequenceId { get; set; }
        public bool IsCanceled { get; set; }
        /// <summary>
        /// Once set, SetReturnResult ignores every later result, so the TimeOut result stays in
        /// place.
        /// </summary>
        public bool IsTimedOut { get; private set; }
        /// <summary>
        /// Computed once in the constructor; changes to global properties after construction do not
        /// change it.
        /// </summary>
        public bool IsApplicable { get; protected set; }
        public string ReasonForNotApplicable { get; protected set; }

        protected void SetReturnElementCancelled(string reason)
        {
            SetReturnResult(RequestResultState.Cancelled, reason, null);
        }

        /// <summary>
        ///     SetReturnElementSuccessful. attachedXElement could be NULL, if null, don't add to the result element.
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="attachedXElement"></param>
        protected void SetReturnElementSuccessful(string reason, XElement attachedXElement = null)
        {
            SetReturnResult(RequestResultState.Successful, reason, attachedXElement);
        }

        /// <summary>
        ///     SetReturnElementFail. attachedXElement could be NULL, if null, don't add to the result element.
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="attachedXElement"></param>
        protected void SetReturnElementFail(string reason, XElement attachedXElement = null)
        {
            // Failures are logged with the attached element's XML before the result is stored.
            var elementString = attachedXElement != null ? attachedXElement.ToString() : string.Empty;
            GlobalLog.LogError("Request.SetReturnElementFail: {0}  attachedXElement: {1}", reason, elementString);

            SetReturnResult(RequestResultState.Fail, reason, attachedXElement);
        }

        /// <summary>
        ///     SetReturnElementWarn. attachedXElement could be NULL, if null, don't add to the result element.
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="attachedXElement"></param>
        protected void SetReturnElementWarn(string reason, XElement attachedXElement)
        {
            var elementString = attachedXElement != null ? attachedXElement.ToString() : string.Empty;
            GlobalLog.Log(GlobalLog.LogLevel.Warning, "Request.SetReturnElementWarn: {0}  attachedXElement: {1}", reason,
                elementString);

            SetReturnResult(RequestResultState.Warning, reason, attachedXElement);
        }

        /// <summary>
        ///     SetReturnElementTimedOut. Clients can stop querying for a result and just assume it has timed out.
        /// </summary>
        public void SetRequestTimedOut()
        {
            // The TimeOut result must be written before IsTimedOut is set, because SetReturnResult
            // returns early once the flag is true.
            SetReturnResult(RequestResultState.TimeOut, string.Empty, null);
            IsTimedOut = true;
            // Marking the request canceled as well lets any code that checks IsCanceled stop its
            // work.
            IsCanceled = true;
        }

        /// <summary>
        ///     The return code is initialized to "keep waiting" so if exception or request doesn't update, future requests will
        ///     not be execute.
        /// </summary>
        protected void InitReturnElement()
        {
            // Subclasses call this from DoJob; DoJobExceptionHandler treats a result left
            // InProgress as an error.
            SetReturnResult(RequestResultState.InProgress, string.Empty, null);
        }

        private void SetReturnResult(RequestResultState state, string reason, XElement data)
        {
            // Freezes the result after a timeout, so a late DoJob cannot overwrite the TimeOut
            // state.
            if (IsTimedOut)
                return;
            // A new RequestResult object is created each time rather than changing the old one, so
            // a result already handed out keeps its values.
            RequestResult = new RequestResult
            {
                Result = state,
                Reason = reason,
                RequestElement = RequestElement,
                SequenceId = SequenceId,
                ReturnData = data
            };
        }

        protected XElement QueryAndWait(XElement xQuery)
        {
            // Sent synchronously through QueryAndWaitChangeEvent; if nothing is subscribed, the
            // method returns null.
            var req = new InstallerUtil.QueryRequest {xQuery = xQuery, xResult = null};
            if (QueryAndWaitChangeEvent != null) QueryAndWaitChangeEvent(this, new QueryRequestArgs(req));
            return req.xResult;
        }

        protected void FireProgressTotalChangeEvent()
        {
            if (ProgressTotalChangeEvent != null) ProgressTotalChangeEvent(this, new EventArgs());
        }

        protected void FireProgressInfoTextChangedEvent()
        {
            if (ProgressInfoTextChangeEvent != null) ProgressInfoTextChangeEvent(this, new EventArgs());
        }

        protected void FireProgressChangeEvent()
        {
            if (ProgressChangeEvent != null)
                ProgressChangeEvent(this, new EventArgs());
        }

        /// <summary>
        /// Both the attribute value and checkValue are '|'-separated lists, and the check is true
        /// when any item of one equals any item of the other, trimmed and compared ignoring case.
        /// ReasonForNotApplicable is overwritten on every path, including success.
        /// </summary>
        protected bool CheckGlobalProp(string globalProp, string checkValue)
        {
            var clientRequest = ClientRequestElement.Element("InstallGlobal");
            if (clientRequest == null)
            {
                ReasonForNotApplicable = "Cannot find InstallGlobal from clientRequest";
                return false;
            }
            var attribute = clientRequest.Attribute(globalProp);
            if (attribute == null)
            {
                ReasonForNotApplicable = "Cannot find " + globalProp + " from clientRequest";
                return false;
            }
            // For example, the attribute "x64 | x86" and the checkValue "X86" match on "x86", so
            // the method returns true.
            var currArray = attribute.Value.Split('|');
            var testArray = checkValue.Split('|');
            foreach (var t1 in testArray)
                foreach (var t in currArray)
                    if (string.Equals(t1.Trim(), t.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        ReasonForNotApplicable = "In clientRequest, the property " + globalProp +
                                                 " is found in " + checkValue;
                        return true; // found one in the list
                    }
            ReasonForNotApplicable = "In clientRequest, the property " + globalProp + " is not found in" + checkValue;
            return false;
        }

        /// <summary>
        /// Same list matching as CheckGlobalProp, but the current value comes from the process-wide
        /// VariableStore instead of the client request.
        /// </summary>
        protected bool CheckVariableStore(string variableName, string checkValue)
        {
            var attribute = VariableStore.Instance[variableName];
            if (attribute == null)
            {
                ReasonForNotApplicable = "Cannot find " + variableName + " in VariableStore";
                return false;
            }
            var currArray = attribute.Split('|');
            var testArray = checkValue.Split('|');
            foreach (var t1 in testArray)
                foreach (var t in currArray)
                    if (string.Equals(t1.Trim(), t.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        ReasonForNotApplicable = "In VariableStore, the property " + variableName +
                                                 " is found in " + checkValue;
                        return true; // found one in the list
                    }
            ReasonForNotApplicable = "In VariableStore, the property " + variableName + " is not found in" + checkValue;
            return false;
        }

        /// <summary>
        /// Returns false without setting a reason when InstallGlobal itself is missing.
        /// </summary>
        protected bool GlobalPropExists(string globalProp)
        {
            var clientRequest = ClientRequestElement.Element("InstallGlobal");
            if (clientRequest == null) return false;
            if (clientRequest.Attribute(globalProp) != null) return true;
            ReasonForNotApplicable = "Cannot find " + globalProp + " from clientRequest";
            return false;
        }

        public int TotalNumberOfProgressSteps { get; protected set; }
        public int CurrentProgressStep { get; protected set; }
        public string ProgressInfoText { get; protected set; }
        /// <summary>
        /// Returns an empty string when the attribute is absent; the constructor rejects such
        /// requests.
        /// </summary>
        public string Name
        {
            get
            {
                var att = RequestElement.Attribute("Name");
                if (att != null) return att.Value;
                return string.Empty;
            }
        }
        /// <summary>
        /// Null until a SetReturnElement helper, InitReturnElement or SetRequestTimedOut is called.
        /// </summary>
        public RequestResult RequestResult { get; private set; }
        public CultureInfo Culture { get; protected set; }
        public CultureInfo UiCulture { get; protected set; }

        protected Request(XElement xmlRequest, XElement clientRequest, int sequenceId)
        {
            // Captures the culture of the thread that constructs the request, not of the thread
            // that later runs DoJob.
            Culture = new CultureInfo(Thread.CurrentThread.CurrentCulture.Name);
            UiCulture = new CultureInfo(Thread.CurrentThread.CurrentUICulture.Name);
            SequenceId = sequenceId;
            TotalNumberOfProgressSteps = 0;
            CurrentProgressStep = 0;
            RequestResult = null;
            ProgressInfoText = string.Empty;
            IsCanceled = false;

            RequestElement = xmlRequest;
            ClientRequestElement = clientRequest;
            // The reason is cleared before the condition is evaluated, so it keeps what the
            // condition checks wrote.
            ReasonForNotApplicable = string.Empty;
            // Evaluated before the Name check, so a condition error or an exception thrown by a
            // condition check surfaces from the constructor first.
            IsApplicable = CheckRequestCondition();

            if (string.IsNullOrEmpty(Name))
                throw new InvalidOperationException("Request element missing Name attribute.");
        }

        /// <summary>
        /// ConditionFalse is checked first and vetoes: if any child matches, the request does not
        /// apply. Then every child of ConditionTrue must match, either as a global property or in
        /// VariableStore. Missing or empty condition elements count as passing. Each child
        /// element's name is the property name and its text is the '|'-list of accepted values.
        /// </summary>
        public bool CheckRequestCondition()
        {
            var conditionTrue = RequestElement.Element("ConditionTrue");
            var conditionFalse = RequestElement.Element("ConditionFalse");
            if (conditionFalse != null && conditionFalse.HasElements)
            {
                if (ExpressionBuilder.IsExpression(conditionFalse))
                {
                    if (ProcessConditionExpression(conditionFalse))
                    {
                        return false;
                    }
                }
                else
                {
                    foreach (var condition in conditionFalse.Elements())
                    {
                        var name = condition.Name.ToString();
                        var compareString = condition.Value;
                        // The VariableStore check runs only when the global property check fails,
                        // so ReasonForNotApplicable ends up describing whichever check ran last.
                        if (CheckGlobalProp(name, compareString) || CheckVariableStore(name, compareString))
                        {
                            return false;
                        }
                    }
                }
            }
            if (conditionTrue != null && conditionTrue.HasElements)
            {
                if (ExpressionBuilder.IsExpression(conditionTrue))
                {
                    return ProcessConditionExpression(conditionTrue);
                }
                foreach (var condition in conditionTrue.Elements())
                {
                    var name = condition.Name.ToString();
                    var compareString = condition.Value;
                    // One unmatched child makes the whole ConditionTrue fail.
                    if (!CheckGlobalProp(name, compareString) && !CheckVariableStore(name, compareString))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Collects the Name of each globalProperty descendant, fails as soon as one is absent from
        /// InstallGlobal, and passes the values to ExpressionBuilder. The expression root is the
        /// first child of the first child of xConditions; it is compiled into a Func of bool and
        /// run once.
        /// </summary>
        protected bool ProcessConditionExpression(XElement xConditions)
        {
            // get a dictionary of variable buckets.
            var globalProps = (from myVals in xConditions.Descendants("globalProperty")
                               let name = myVals.Attribute("Name").Value
                               select name);
            var d = new Dictionary<string, string>();

            foreach (var item in globalProps)
            {
                if (!GlobalPropExists(item)) return false;

                d[item] = GetGlobalProperty(item, "");
            }

            var exp = new ExpressionBuilder(d);
            // Only the first child and its first child are used; any further siblings are not
            // evaluated.
            var expr = exp.CreateFromXElement(xConditions.Elements().First().Elements().First());
            var lambda = Expression.Lambda<Func<bool>>(expr);
            var compiled = lambda.Compile();
            return compiled();
        }

        /// <summary>
        /// Every exception from DoJob becomes a Fail result, so the runner always gets a finished
        /// state. If DoJob never set any result, RequestResult is null, reading it throws, and that
        /// also ends as Fail.
        /// </summary>
        public void DoJobExceptionHandler()
        {
            // Utility function that performs DoJob and generic catch exception
            try
            {
                DoJob();
                // A result still InProgress means DoJob returned without reporting, which is
                // treated like an exception.
                if (RequestResult.Result == RequestResultState.InProgress)
                {
                    throw new Exception(string.Format(
                        "Request name={0} returns before set the returnElement value. It is now marked 'Inprocess'. Check the code and fix",
                        ToString()));
                }
            }
            catch (Exception e)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, "Catch Exception in Request.DoJob(). See attachment",
                    new XElement("Exception", e));
                // If the request has timed out, this Fail result is ignored and TimeOut remains.
                SetReturnElementFail("Exception! Check Log File. Exception is " + e.Message, null);
            }
        }

        /// <summary>
        /// Resets only IsCanceled; IsTimedOut and the stored result stay as they are.
        /// </summary>
        public void CleanUp()
        {
            IsCanceled = false;
        }

        public abstract void DoJob();

        /// <summary>
        /// Sends the property to the host as an attribute of a SetGlobalProp element; the reply is
        /// ignored.
        /// </summary>
        protected void SetGlobalProperty(string propertyName, object propertyValue)
        {
            var qry = new XElement("SetGlobalProp");
            qry.SetAttributeValue(propertyName, propertyValue);
            QueryAndWait(qry);
        }

        /// <summary>
        /// Returns defaultValue when there is no client request, no InstallGlobal element, or no
        /// attribute of that name, and logs each case at a lower level in that order (error,
        /// warning, info).
        /// </summary>
        protected string GetGlobalProperty(string propertyName, string defaultValue)
        {
            if (ClientRequestElement == null)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error,
                    string.Format("brokerElement is null. Cannot find GlobalProperty {0} from brokerElement. Return DefaultValue {1}",
                        propertyName, defaultValue), null);
                return defaultValue;
            }
            var installGlobal = ClientRequestElement.Element("InstallGlobal");
            if (installGlobal == null)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Warning,
                    string.Format(
                        "brokerElement doesn't contain InstallGlobal. Cannot find GlobalProperty {0} from brokerElement. Default value {1} is used. Attach brokerElement",
                        propertyName, defaultValue), ClientRequestElement);
                return defaultValue;
            }

            var att = installGlobal.Attribute(propertyName);
            if (att == null)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Info,
                    string.Format(
                        "Cannot find this global property {0} from brokerElement. Default value {1} is used. Attach brokerElement",
                        propertyName, defaultValue), ClientRequestElement);
                return defaultValue;
            }
            return att.Value;
        }
    }

    /// <summary>
    ///     RequestResult is used to communicate all information between Request object OR the requestQueue for a request.
    /// </summary>
    public class RequestResult
    {
        public RequestResultState Result { get; set; }
        public string Reason { get; set; }
        public int SequenceId { get; set; }
        public XElement RequestElement { get; set; }
        public XElement ReturnData { get; set; }

        /// <summary>
        /// Formats as "RequestResult: Name (SequenceId) Source State Reason". For example, Name
        /// "Copy", SequenceId 3, Source "Main" and a Fail with reason "x" give "RequestResult: Copy
        /// (3) Main Fail x".
        /// </summary>
        public override string ToString()
        {
            // Successful results omit the reason, and an empty Source adds no extra space.
            var reasonString = Result == RequestResultState.Successful ? string.Empty : " " + Reason;
            var sourceRequest = BrokerXml.GetAttributeValue(RequestElement, "Source", string.Empty);
            if (sourceRequest.Length > 0)
                sourceRequest = " " + sourceRequest;

            var requestName = RequestElement != null
                ? BrokerXml.GetAttributeValue(RequestElement, "Name", string.Empty)
                : null;
            return string.Format("RequestResult: {0} ({1}){2} {3}{4}", requestName, SequenceId,
                sourceRequest, Result, reasonString);
        }
    }

    /// <summary>
    /// Event data that carries a RequestResult to subscribers.
    /// </summary>
    public class RequestResultArgs : EventArgs
    {
        public RequestResultArgs(RequestResult result)
        {
            Result = result;
        }

        public RequestResult Result { get; }
    }
}
