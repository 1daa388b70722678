/*
 * Runs the ordered child elements of a request's Method element one at a time through a single
 * MethodHandler built from the client request. It stops at the first step that is cancelled,
 * returns null, leaves a logged error, or returns false without its result being stored. A step's
 * result can be written to the shared VariableStore or pushed back as a global property, so later
 * steps can use it. Progress events are raised per step only when there is more than one step.
 * When every step passes, it reports success with the last step's return value wrapped in an
 * element named after the request plus "Result".
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Threading;
using Installer.InstallerUtil;
using InstallTools;

namespace Installer.InstallRequests
{
    /// <summary>
    /// The main class used for executing method lists
    /// </summary>
    public class GeneralRequest : Request
    {
        public GeneralRequest(XElement xmlRequest, XElement clientRequest, int sequenceId)
            : base(xmlRequest, clientRequest, sequenceId)
        {
        }

        /// <summary>
        /// Main worker method for this class - loops thru the methods 
        /// in the request and calls the corresponding methods in the 
        /// method handlers.
        /// </summary>
        public override void DoJob()
        {
            // Applies the request's cultures to the worker thread before any localized message is
            // built below.
            Thread.CurrentThread.CurrentCulture = Culture;
            Thread.CurrentThread.CurrentUICulture = UiCulture;

            InitReturnElement();
            XElement methods = RequestElement.Element("Method");
            // A request without a Method element fails at once, with the whole request element
            // passed as context.
            if ( methods == null )
            {
                SetReturnElementFail(LocalizationString.GetGeneralString("NoMethodInXml"), RequestElement);
                return;
            }

            // A cancel that arrives before any step runs is reported without creating the handler.
            if ( IsCanceled )
            {
                SetReturnElementCancelled(LocalizationString.GetGeneralString("UserClickCancel") );
                return;
            }

            // setup progress tracking info
            TotalNumberOfProgressSteps = methods.Elements().Count();
            // Steps are the direct children of Method, so three children give a total of 3, and
            // CurrentProgressStep moves 0, 1, 2, 3 through the loop. With one step, no per-step
            // progress events are raised.
            if ( TotalNumberOfProgressSteps > 1 )
            {
                CurrentProgressStep = 0;
                ProgressInfoText = LocalizationString.GetGeneralString("Running");
                FireProgressTotalChangeEvent();
                FireProgressInfoTextChangedEvent();
                FireProgressChangeEvent();
            }

            // A single handler serves every step, so values given to UpdateGlobalVariable by one
            // step are visible to the ExecuteMethod calls that follow.
            MethodHandler methodHandler = new MethodHandler(ClientRequestElement);
            object returnValue = null;
            try
            {
                foreach ( XElement x in methods.Elements() )
                {
                    // Cancel is checked before each step, so a step already running finishes, but
                    // no further step starts.
                    if ( IsCanceled )
                    {
                        SetReturnElementCancelled("Configuration cancelled by user");
                        return;
                    }

                    // The result is declared outside the loop, so after the loop it still holds
                    // the last step's value.
                    returnValue = methodHandler.ExecuteMethod(x);


                    XElement ret = null;
                    // A null result is always a failure, whatever attributes the step carries.
                    if ( returnValue == null )
                    {
                        // method fail to execute, return null - kick it out of the loop
                        SetReturnElementFail(String.Format("Error encountered running {0}\r\n.  methodHandler.ExecuteMethod return null", x.Name), ret);
                        return;
                    }

                    // Check if any log errors occured while running this request
                    bool error = GlobalLog.Error;
                    GlobalLog.Error = false;

                    bool hasSetVar = false;
                    if ( error )
                    {
                        // Format the failure message depending on if a specific error message is provided in the xml
                        string brokerId = ClientRequestElement.Attribute("FileName") == null ? "(cannot determine broker)" : ClientRequestElement.Attribute("FileName").Value;
                        string failmsg = string.Format("Request: {0}\tfail at function call: {1}\tin broker: {2}", Name, x.Name, brokerId);
                        string retfail;
                        // The configured UIMessageOnFail text replaces the generated message in
                        // the returned status, but the log always gets the generated message.
                        if ( x.Attribute("UIMessageOnFail") == null )
                        {
                            retfail = failmsg;  // no configured fail message just display brief error info for the fail.
                        }
                        else
                        {
                            retfail = x.Attribute("UIMessageOnFail").Value;     // display configured error message
                        }

                        GlobalLog.Log(this, GlobalLog.LogLevel.Error, failmsg, ret);
                        SetReturnElementFail(retfail, ret);
                        return;
                    }

                    // method call execute successfuly without error
                    if ( x.Attribute("SetVariable") != null )
                    {
                        hasSetVar = true;
                        string setVar = x.Attribute("SetVariable").Value;
                        if ( !String.IsNullOrEmpty(setVar) && returnValue != null )
                        {
                            VariableStore.Instance[setVar] = returnValue.ToString();
                            GlobalLog.Log(this, GlobalLog.LogLevel.Debug, "Added variable " + setVar + " to variable store", ret);
                        }
                    }

                    // The property is set both on this request and on the handler, so later steps
                    // in this loop also see it.
                    if ( x.Attribute("SetReturnProperty") != null )
                    {
                        hasSetVar = true;
                        string retProp = x.Attribute("SetReturnProperty").Value;
                        if ( !String.IsNullOrEmpty(retProp) )
                        {
                            SetGlobalProperty(retProp, returnValue);
                            methodHandler.UpdateGlobalVariable(retProp, returnValue);
                        }
                    }

                    // if return value is false then report a fail.
                    if ( returnValue is bool && !hasSetVar && !(bool)returnValue )
                    {
                        string retfail = string.Empty;
                        string brokerId = ClientRequestElement.Attribute("FileName") == null ? "(cannot determine broker)" : ClientRequestElement.Attribute("FileName").Value;
                        string failmsg = string.Format("Request: {0} fail at function call: {1} in broker: {2}", Name, x.Name, brokerId);
                        if ( x.Attribute("UIMessageOnFail") == null )
                        {
                            retfail = failmsg;  // no configured fail message just display brief error info for the fail.
                        }
                        else
                        {
                            retfail = x.Attribute("UIMessageOnFail").Value;     // display configured error message
                        }

                        GlobalLog.Log(this, GlobalLog.LogLevel.Error, failmsg, x);

                        // Check if the fail is considered a fatal fail or downgraded to a warning
                        bool downGrade = false;
                        // Only "YES" in any letter case turns the failure into a warning. Either
                        // way, no further steps run.
                        if ( x.Attribute("TreatFailAsWarning") != null )
                        {
                            string down = x.Attribute("TreatFailAsWarning").Value;
                            if ( !String.IsNullOrEmpty(down) && down.ToUpperInvariant() == "YES" )
                            {
                                SetReturnElementWarn(retfail, ret);
                                downGrade = true;
                            }
                        }
                        if ( !downGrade )
                        {
                            SetReturnElementFail(retfail, ret);
                        }

                        return;
                    }


                    if ( TotalNumberOfProgressSteps > 1 )
                    {
                        CurrentProgressStep += 1;
                        FireProgressChangeEvent();
                    }
                }
            }
            catch ( Exception e )
            {
                GlobalLog.Log(GlobalLog.LogLevel.Error, String.Format("Exception in {0}: \r\n{1}", Name, e.Message), RequestElement);
                SetReturnElementFail("Exception encountered during processing", null);
                return;
            }

            // A cancel that arrives after the last step still overrides success.
            if ( IsCanceled )
            {
                SetReturnElementCancelled("Configuration cancelled by user");
                return;
            }

            // If Method has no children, the loop never runs and returnValue stays null, so
            // success is reported with an empty result element.
            XElement setret = new XElement(Name + "Result", returnValue);
            // if not cancelled or fail, set return to Successful
            SetReturnElementSuccessful(LocalizationString.GetGeneralString("Success"), setret);

            // Set to 100 regardless of the step total, and these events fire even when a single
            // step skipped the earlier ones.
            CurrentProgressStep = 100;
            ProgressInfoText = LocalizationString.GetGeneralString("Success");
            FireProgressChangeEvent();
            FireProgressInfoTextChangedEvent();
        }
    }
}
