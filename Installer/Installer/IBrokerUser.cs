/*
 * Declares the contracts between a request broker and the code that uses it. IBrokerUser receives
 * broker and request start, progress and completion calls, queries and cancel requests.
 * IBrokerUserPage exposes a WPF dispatcher, completion and start notifications and a pass-mode
 * flag. Three enums give request outcome, SQL authentication mode and product-key check state.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using System.Windows.Threading;
using Installer;
using Installer.InstallerUtil;

namespace Installer
{
    public interface IBrokerUser
    {
        void BrokerRequestStart(XElement x);

        void BrokerProgress(XElement x);
        void BrokerProgress(XElement x, List<Request> requestList); //Used for InstallPrep Broker only

        void RequestStart(XElement x);

        void RequestComplete(RequestResult result);

        void BrokerRequestComplete(XElement x);

        void PromptContinueNextRequestOnFail();

        void QueryAndWait(QueryRequest xQueryRequest, XElement xQueryInformation);
        void PresetRequestList(XElement xBrokerRequest); //Used for InstallPrep Broker only

        
        bool RunBroker();

        void CancelBroker();
        void CancelRequest();
       
        void LocalizeXml(XContainer container);
      

    }
    /// <summary>
    /// Values are explicit, so their numbers don't depend on member order; a default-initialized
    /// value is InProgress.
    /// </summary>
    public enum RequestResultState{ InProgress=0, Cancelled=1, Successful=2, Fail=3,Warning=4,TimeOut=5}
    public enum SqlAuthentication{ NotSet=0, UseWindow=1, UsePassword=2}
    public enum ProductKeyVerifyStatus{ NotSet = 0, VerifiedOk = 1, VerifiedFail = 2, NeedVerify = 3, Verifying = 4}

    public interface IBrokerUserPage {
        Dispatcher GetDispatcher();
        void NotifyAllReqExecCompleted(XElement x = null);
        void NotifyBrokerRequestStarted();
        void SetPassedMode(RequestResult requestResult);
        bool GetPassedMode();
        void QueryAndWait(QueryRequest xQueryRequest, XElement xQueryInformation);



    };
}
