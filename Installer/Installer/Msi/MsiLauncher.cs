/*
 * Runs a Windows Installer package on a worker thread with the installer's own dialogs turned off,
 * and turns the installer's callback messages into static events a UI can subscribe to.
 * DoInstallAsync queues DoInstallThread, which registers _OnExternalUI as the external UI handler,
 * calls MsiInstallProduct, then restores the previous handler and UI level and raises
 * InstallCompletedEvent with the result code. _OnExternalUI parses progress and common-data
 * records into iProgressTotal and iCurPos and raises progress, action and message-box events. For
 * error, warning and disk-space messages it blocks on the shared autoResetEvent until
 * UserClickButtonInMessageBox supplies the answer, and UserClickCancelButton makes later progress
 * replies ask the installer to cancel.
 */
using System;
using Installer.InstallerUtil;
using System.Text.RegularExpressions;
using System.Threading;
namespace Installer.Msi{
    public class MsiLauncher {
        private MsiInstallUIHandler msiUiHandler;

        public delegate void MessageReceivedHandler(object sender, EventMessageArgs args);
        /// <summary>
        /// Static, so subscribers receive log text from every launcher; DoInstallThread and
        /// _OnExternalUI call it directly, so a handler has to be attached before an install
        /// starts.
        /// </summary>
        public static event MessageReceivedHandler MessageReceived;

        public delegate void UnhandledMessageReceivedHandler(object sender, EventMessageArgs args);
        /// <summary>
        /// Receives installer messages that get no event of their own, such as Info, ResolveSource,
        /// ShowDialog and CommonData records, and any exception caught in _OnExternalUI; it is
        /// called directly, so it also needs a subscriber.
        /// </summary>
        public static event UnhandledMessageReceivedHandler UnhandledMessageReceived;



        //UI Message related
        private static MsiMessageBoxEventArgs.MessageBoxResult uiMessageBoxResult;
        /// <summary>
        /// Static and assigned only by UserClickCancelButton, so once true every later progress
        /// reply is Cancel, for any launcher.
        /// </summary>
        private static bool cancelClicked = false;

        /// <summary>
        /// Cleared by the first accepted callback, which sets the internal UI level to Basic once
        /// per launcher.
        /// </summary>
        internal bool bFirstTime = true;
        /// <summary>
        /// Set by each progress reset, true when its direction field is 0; decides whether tick
        /// counts add to or subtract from iCurPos.
        /// </summary>
        internal bool bForwardProgress = true;
        /// <summary>
        /// Gate for tick records: set by ActionStart and by each progress reset, cleared when
        /// iCurPos reaches iProgressTotal; while false, '1' and '2' progress records are ignored.
        /// </summary>
        private bool progressBarReset = false;

        public delegate void ActionMessageEventHandler(object sender, EventMessageArgs args);
        /// <summary>
        /// Raised with the ActionData text, but only while iProgressTotal is non-zero.
        /// </summary>
        public static event ActionMessageEventHandler actionEvent;

        public delegate void ActionStartEventHandler(object sender, EventMessageArgs args);
        /// <summary>
        /// Raised on each ActionStart with the text after the action name.
        /// </summary>
        public static event ActionStartEventHandler actionStartEvent;


        public delegate void ResetProgressBarEventHandler(object sender, ResetProgressBarEventArgs args);

        public delegate void ResetProgressBarTotalTicksEventHandler(object sender, ResetProgressBarTotalTicksEventArgs args);

        /// <summary>
        /// Raised on each '0' progress record with the new total, direction and display choice.
        /// </summary>
        public static event ResetProgressBarEventHandler resetProgressBarEvent;

        /// <summary>
        /// Raised on each '3' progress record with the enlarged total.
        /// </summary>
        public static event ResetProgressBarTotalTicksEventHandler resetProgressBarTotalTicksEvent;



        // the idea is to pass ProgressBarReport.progress, and progressBarReset.totalTicks into the snap-in to be used for calculation
        public delegate void ProgressReportEventHandler(object sender, ProgressReportEventArgs args);

        /// <summary>
        /// Raised after a reset and after each applied tick update with (iCurPos, iProgressTotal);
        /// (0, 0) follows completion.
        /// </summary>
        public static event ProgressReportEventHandler progressReportEvent;

        public delegate void ProgressDotEventHandler(object sender, EventArgs args);
        /// <summary>
        /// Raised with null args when a progress message yields no fields.
        /// </summary>
        public static event ProgressDotEventHandler ProgressDotEvent;


        public delegate void ProgressBarCompleteEventHandler(object sender, EventArgs args);
        /// <summary>
        /// Raised when a '2' record moves iCurPos to or past the total, before the (0, 0) report.
        /// </summary>
        public static event ProgressBarCompleteEventHandler ProgressBarCompleteEvent;

        public delegate void ProgressTextInfoEventHandler(object sender, ProgressTextInfoEventArgs args);

        private delegate void DoInstallThreadDelegate(DoInstallThreadArgs args);
        public delegate void InstallCompletedEventHandler(object sender, InstallCompletedEventArgs args);
        /// <summary>
        /// Raised once per DoInstallThread from its finally block on the worker thread, including
        /// early returns and exceptions.
        /// </summary>
        public static event InstallCompletedEventHandler InstallCompletedEvent;


        public delegate void MsiMessageBoxEventHandler(object sender, MsiMessageBoxEventArgs args);
        /// <summary>
        /// The subscriber shows the box and later calls UserClickButtonInMessageBox; until then the
        /// installer thread waits.
        /// </summary>
        public static event MsiMessageBoxEventHandler MsiMessageBoxEvent;


        public delegate void InstallInitializeEventHandler(object sender, EventArgs args);
        public delegate void InstallTerminateEventHandler(object sender, EventArgs args);
        /// <summary>
        /// Raised for Initialize messages; with no subscriber the message goes to
        /// UnhandledMessageReceived instead.
        /// </summary>
        public static event InstallInitializeEventHandler InstallInitializeEvent;
        /// <summary>
        /// Raised for Terminate messages; with no subscriber the message goes to
        /// UnhandledMessageReceived instead.
        /// </summary>
        public static event InstallTerminateEventHandler InstallTerminiateEvent;

        public class EventMessageArgs : EventArgs
        {
            public string content { get; set; }
            public EventMessageArgs() { }
            public EventMessageArgs(string content)
            {
                this.content = content;
            }

        }
        /// <summary>
        /// Describes a '0' progress record: Direction comes from its third field (0 forward, else
        /// backward) and DisplayInfo from its fourth (0 calculate time, else please wait).
        /// </summary>
        public class ResetProgressBarEventArgs : EventArgs
        {
            public enum Direction
            {
                directionForward = 0,
                directionBackward =1
            }
            public enum DisplayInfo
            {
                displayCalculateTime = 0,
                displayPleaseWait =1
            }
            public int totalTicks { get; set; }
            public Direction direction { get; set; }
            public DisplayInfo displayInfo { get; set; }
            public ResetProgressBarEventArgs(int totalTicks, Direction direction, DisplayInfo displayInfo)
            {
                this.totalTicks = totalTicks;
                this.direction = direction;
                this.displayInfo = displayInfo;
            }
        }
        public class ResetProgressBarTotalTicksEventArgs : EventArgs
        {
            public int totalTicks { get; set; }
            public ResetProgressBarTotalTicksEventArgs(int totalTicks)
            {
                this.totalTicks = totalTicks;
            }
        }
        public class ProgressTextInfoEventArgs : EventArgs
        {
            public string progressInfo;
            public ProgressTextInfoEventArgs(string progressInfo)
            {
                this.progressInfo = progressInfo;
            }
        }

        /// <summary>
        /// progress is iCurPos and totalTicks is iProgressTotal at the time of the report; both are
        /// 0 once the bar has completed.
        /// </summary>
        public class ProgressReportEventArgs : EventArgs
        {
            public int progress;
            public int totalTicks;
            public ProgressReportEventArgs(int progress, int totalTicks)
            {
                this.progress = progress;
                this.totalTicks = totalTicks;
            }
        }
        /// <summary>
        /// Bundles the worker's inputs; err starts as NoError and is overwritten with
        /// MsiInstallProduct's result so the finally block can report it.
        /// </summary>
        private class DoInstallThreadArgs
        {
            public string msiFileName;
            public string param;
            public MsiError err;
            public MsiLauncher msiLauncherHandle;
            public MsiInstallUIHandler msiInstallUiHandler;
            public DoInstallThreadArgs(string msiFileName, string param, MsiError err, MsiLauncher msiLauncherHandle, MsiInstallUIHandler msiInstallUiHandler)
            {
                this.msiFileName = msiFileName;
                this.param = param;
                this.err = err;
                this.msiLauncherHandle = msiLauncherHandle;
                this.msiInstallUiHandler = msiInstallUiHandler;

            }
        }
        /// <summary>
        /// err stays NoError when the worker returned before installing or an exception arose
        /// before MsiInstallProduct returned.
        /// </summary>
        public class InstallCompletedEventArgs : EventArgs
        {
            public MsiError err { get; set; }
            public InstallCompletedEventArgs(MsiError err)
            {
                this.err = err;
            }
        }

        public class MsiMessageBoxEventArgs : EventArgs
        {
            /// <summary>
            /// Values equal the Win32 dialog result codes IDOK, IDCANCEL, IDYES and IDNO, so the
            /// cast in _OnExternalUI gives the installer a code it reads as that button; None, 0,
            /// is also the static field's value before any answer is stored.
            /// </summary>
            public enum MessageBoxResult
            {
                OK = 1,  //MessageBoxResult.OK;
                Cancel = 2,  //MessageBoxResult.Cancel;
                Yes = 6,  //MessageBoxResult.Yes;
                No = 7,   //MessageBoxResult.No;
                None = 0  //MessageBoxResult.None;
            }
            /// <summary>
            /// Error and OutOfDiskSpace messages use Error, Fatalexit uses Fatal_Error and Warning
            /// uses Warning.
            /// </summary>
            public enum MessageBoxLevel
            {
                Error,        //0
                Fatal_Error,  //1
                Warning       //2
            }
            public enum MessageBoxIcon
            {
                Exclamation,  //0
                Error,        //1
            }
            /// <summary>
            /// Every message box raised in _OnExternalUI asks for OK only.
            /// </summary>
            public enum MessageBoxButton
            {
                OK,           //0
                OKCancel,     //1
                YesNo,        //2
                YesNoCancel  //3
            }

            public string messageString { get; set; }
            public MessageBoxLevel messageBoxLevel { get; set; }
            public MessageBoxIcon icon { get; set; }
            public MessageBoxButton buttons { get; set; }

            public MsiMessageBoxEventArgs() { }
        }

        /// <summary>
        /// Keeping the callback delegate in a field stops it from being garbage-collected while
        /// Windows Installer can still call it.
        /// </summary>
        public MsiLauncher()
        {
            this.msiUiHandler = new MsiInstallUIHandler(_OnExternalUI);
        }

        /// <summary>
        /// Starts DoInstallThread on a thread-pool thread through BeginInvoke and returns 0 at
        /// once; the real outcome arrives later through InstallCompletedEvent.
        /// </summary>
        public int DoInstallAsync(string msiFileName, string param)
        {
            MsiError err = MsiError.NoError;
            DoInstallThreadArgs args = new DoInstallThreadArgs(msiFileName, param, err, this, this.msiUiHandler);
            DoInstallThreadDelegate doInstallThreadDelegate = new DoInstallThreadDelegate(DoInstallThread);
            doInstallThreadDelegate.BeginInvoke(args, null, null);
            return 0;
        }
        private void DoInstallThread(DoInstallThreadArgs args)
        {
            string msiFileName = args.msiFileName;
            string param = args.param;
            MsiLauncher msiLauncherHandle = args.msiLauncherHandle;
            MsiInstallUIHandler msiInstallUiHandler = args.msiInstallUiHandler;
            MsiLauncher.MessageReceived(msiLauncherHandle, new EventMessageArgs() { content = System.String.Format("Starting.. MSI file is {0}, params are {1}", msiFileName, param) });
            IntPtr prev = IntPtr.Zero;
            // Turns off the installer's own dialogs while this worker runs; the old level is kept
            // and restored in finally.
            MsiInstallUILevel oldUILevel = MsiInterop.MsiSetInternalUI(MsiInstallUILevel.None | MsiInstallUILevel.SourceResOnly, ref prev); //Disable MSI intrinsic UI

            MsiInstallUIHandler prevCallBack = null;
            bool externalUISet = false;
            try
            {
                // An empty name returns before any install; finally still runs, restoring the UI
                // level and raising InstallCompletedEvent with NoError.
                if (String.IsNullOrEmpty(msiFileName))
                {
                    GlobalLog.LogError("MsiLauncher was passed a null or empty Msi File Name. Unable to install it for obvious reasons.");
                    return;
                }
                if (msiInstallUiHandler == null)
                {
                    GlobalLog.Log(this, GlobalLog.LogLevel.Error, "msiInstallUiHandler null in DoInstallThread");
                    return;
                }
                // An empty parameter string is only logged; the install goes ahead.
                if (String.IsNullOrEmpty(param))
                {
                    GlobalLog.LogError("MSILauncher was passed an empty paramater string while installing {0}", new object[]{msiFileName});
                }
                // The context must match magicNumber, or the callback answers -1 to every message.
                // The previous handler is kept so it can be restored afterwards.
                prevCallBack = MsiInterop.MsiSetExternalUI(msiInstallUiHandler, MsiInstallLogMode.ExternalUI, (IntPtr)magicNumber);
                // Records that a handler was installed, so finally restores prevCallBack only in
                // that case.
                externalUISet = true;
                MsiLauncher.MessageReceived(msiLauncherHandle, new EventMessageArgs() { content = "Before MsiInstallProduct" });
                // Blocks until the install ends; while it runs, Windows Installer delivers its
                // messages to _OnExternalUI.
                args.err = MsiInterop.MsiInstallProduct(msiFileName, param);
                MsiLauncher.MessageReceived(msiLauncherHandle, new EventMessageArgs() { content = "After MsiInstallProduct" });
                // Codes other than NoError and SucessRebootRequired are logged and end the worker;
                // finally then passes the code on in InstallCompletedEvent.
                if (args.err != MsiError.NoError && args.err != MsiError.SucessRebootRequired)
                {
                    GlobalLog.LogError("MsiLauncher could not install {0} and recieved error code {1}", new object[] { msiFileName, args.err });
                    return; // early exit!
                }
                if (args.err == MsiError.SucessRebootRequired)
                {
                    GlobalLog.Log(GlobalLog.LogLevel.Status, "{0} was successfully installed, but one or more files could not be replaced and a reboot may be required.", msiFileName);
                }


            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "MsiLauncher.DoInstallThread encountered a problem while attempting to install {0}.",
                    new object[] { msiFileName });

            }
            finally
            {
                // Restores the previous external handler, none included, and the UI level before
                // raising InstallCompletedEvent.
                if (externalUISet)
                {
                    MsiInterop.MsiSetExternalUI(prevCallBack, MsiInstallLogMode.None, System.IntPtr.Zero);
                }
                // Puts back the level saved before the install, whichever path left the try block.
                MsiInterop.MsiSetInternalUI(oldUILevel, ref prev); //Enable MSI intrinsic UI

                if (InstallCompletedEvent != null)
                {
                    InstallCompletedEvent(this, new InstallCompletedEventArgs(args.err));
                }
            }
        }
        //UI External HandlerCode
        private const int magicNumber = 706;
        /// <summary>
        /// Current gauge maximum: set by a reset, raised by '3' records, zeroed when the bar
        /// completes; while 0, ActionData replies skip actionEvent and '2' records are ignored.
        /// </summary>
        internal int iProgressTotal;
        /// <summary>
        /// Start position of the last reset, 0 going forward or iProgressTotal going backward,
        /// copied into iCurPos.
        /// </summary>
        internal int iProgress;
        /// <summary>
        /// Position reported to progressReportEvent, moved by '1' and '2' records.
        /// </summary>
        internal int iCurPos;
        internal bool bCancelInstall;
        /// <summary>
        /// True when the reset record's fourth field starts with '1'.
        /// </summary>
        internal bool bScriptInProgress;

        /// <summary>
        /// Its return value is the handler's answer to Windows Installer: 0 for most messages, a
        /// dialog code from a message box, Cancel (2) on progress messages after
        /// UserClickCancelButton, or -1 for a wrong context.
        /// </summary>
        private int _OnExternalUI(IntPtr context, uint messageType, string message)
        {
            // Rejects calls whose context isn't the value passed to MsiSetExternalUI, before any
            // state changes.
            if (magicNumber != context.ToInt32())
            {
                Console.Out.WriteLine("_OnExternalUI, the magic number is not correct");
                return -1;
            }

            // On the first accepted message of this launcher, sets the internal UI level to Basic;
            // the old handle written to prev is discarded.
            if (bFirstTime)
            {
                IntPtr prev = IntPtr.Zero;
                MsiInterop.MsiSetInternalUI(MsiInstallUILevel.Basic, ref prev);
                bFirstTime = false;
            }
            // The top byte of messageType is the message kind, so any value with the same top byte
            // maps to the same kind whatever its low 24 bits hold.
            MsiInstallMessage msgId = (MsiInstallMessage)(messageType & 0xff000000);

            // Progress messages skip MessageReceived; every other kind is echoed there with its
            // text.
            if (MsiInstallMessage.Progress != msgId)
            {
                MsiLauncher.MessageReceived(this, new EventMessageArgs() { content = String.Format("{0} {1}", msgId, message) });
            }

            try
            {
                switch (msgId)
                {
                    case MsiInstallMessage.Initialize:
                        {
                            if (InstallInitializeEvent != null)
                            {
                                InstallInitializeEvent(this, new EventArgs());
                            }
                            else
                            {
                                UnhandledMessageReceived(this, new EventMessageArgs(String.Format("Initialize,  {0}", message)));
                            }
                            return 0;
                        }
                    case MsiInstallMessage.Terminate:
                        {
                            if (InstallTerminiateEvent != null)
                            {
                                InstallTerminiateEvent(this, new EventArgs());
                            }
                            else
                            {
                                UnhandledMessageReceived(this, new EventMessageArgs(String.Format("Terminate,  {0}", message)));
                            }
                            return 0;
                        }
                    case MsiInstallMessage.ActionData:
                        {
                            // While no gauge total is set, ActionData is answered OK (1) without
                            // reaching actionEvent.
                            if (iProgressTotal == 0)
                            {
                                return (int)MsiMessageBoxEventArgs.MessageBoxResult.OK;
                            }
                            actionEvent(this, new EventMessageArgs() { content = message });
                            break;
                        }
                    case MsiInstallMessage.ActionStart:
                        {
                            // Passes on the text after the first '.' and the space that follows
                            // it. For example, "Action 10:00:00: InstallFiles. Copying new files"
                            // gives "Copying new files". Without a '.', only the first character
                            // is dropped. A message ending in '.' gives an empty text.
                            actionStartEvent(this, new EventMessageArgs() { content = message.Substring(Math.Min(message.IndexOf(".") + 2, message.Length)) });
                            // Re-arms tick handling so '1' records after a new action are applied
                            // again; '2' records still need a non-zero total.
                            progressBarReset = true;
                            break;
                        }
                    case MsiInstallMessage.CommonData:
                        {
                            // Fields come back in order and the first field's first digit picks
                            // the record subtype; with no matches the first slot is null and
                            // nothing is raised.
                            string[] arrayResult = _ParseCommonData(message);
                            if (arrayResult != null && arrayResult[0] != null)
                            {
                                switch (arrayResult[0][0])
                                {
                                    case '0':
                                        {
                                            UnhandledMessageReceived(this, new EventMessageArgs() { content = String.Format("CommonData, Language ID is {0}, CodePage is {1}. This message is not handled yet", arrayResult[1], arrayResult[2]) });

                                        }
                                        break;
                                    case '1':
                                        {
                                            UnhandledMessageReceived(this, new EventMessageArgs() { content = String.Format("CommonData, Caption or title is {0}", arrayResult[1]) });
                                        }
                                        break;
                                    case '2':
                                        {
                                            // 0 means hidden
                                            // 1 means shown and enabled
                                            // If the cancel button is displayed, an IDABORT response from the handler will be equivalent to the user pressing the Cancel button. This can result in an error 1602 ("User cancelled") when embedded in other installation logic.
                                            if ("0" == arrayResult[1]) //value = 0, hide the cancel button
                                            {
                                                UnhandledMessageReceived(this, new EventMessageArgs() { content = String.Format("CommonData, Whether display or hide cancel button. value is {0}, if value == 1, show Cancel Button, if value == 0, hide cancel button", arrayResult[1]) });

                                            }
                                            else// value = 1, show the cancel button
                                            {
                                                UnhandledMessageReceived(this, new EventMessageArgs() { content = String.Format("CommonData, CancelShow, Show/Enable the cancel button {0}", arrayResult[1]) });

                                            }
                                        }
                                        break;
                                    default:
                                        {
                                            break;
                                        }

                                }
                            }
                            break;
                        }
                    // With a subscriber, the installer thread waits on autoResetEvent until
                    // UserClickButtonInMessageBox stores an answer, and that answer as its dialog
                    // code is the reply; without one the reply is 0.
                    case MsiInstallMessage.Error:
                        {
                            if (MsiMessageBoxEvent != null)
                            {
                                MsiMessageBoxEvent(this, new MsiMessageBoxEventArgs() { messageString = message, buttons = MsiMessageBoxEventArgs.MessageBoxButton.OK, icon = MsiMessageBoxEventArgs.MessageBoxIcon.Exclamation, messageBoxLevel = MsiMessageBoxEventArgs.MessageBoxLevel.Error });
                                // If UserClickButtonInMessageBox ran before this wait, the event
                                // is already signaled and that earlier answer is returned at once.
                                autoResetEvent.WaitOne();
                                return (int)uiMessageBoxResult;
                            }
                            return 0;
                        }
                    // Same wait-and-reply pattern as Error, with the Error icon and Fatal_Error
                    // level.
                    case MsiInstallMessage.Fatalexit:
                        {
                            if (MsiMessageBoxEvent != null)
                            {

                                MsiMessageBoxEvent(this, new MsiMessageBoxEventArgs() { messageString = message, buttons = MsiMessageBoxEventArgs.MessageBoxButton.OK, icon = MsiMessageBoxEventArgs.MessageBoxIcon.Error, messageBoxLevel = MsiMessageBoxEventArgs.MessageBoxLevel.Fatal_Error });
                                autoResetEvent.WaitOne();
                                return (int)uiMessageBoxResult;
                            }
                            return 0;
                        }
                    // Only reported; the reply is the final 0.
                    case MsiInstallMessage.FilesInUse:
                        UnhandledMessageReceived(this, new EventMessageArgs(String.Format("FileInUse,display in use files in a dialog, informing the user that they should close whatever applications are using them.  You must return the DialogResult to the service if displayed. We did not handle in this case {0}", message)));

                        break;
                    case MsiInstallMessage.Info:
                        {
                            UnhandledMessageReceived(this, new EventMessageArgs(String.Format("Info,  {0}", message)));
                            return 0;
                        }
                    // Same wait-and-reply pattern as Error, with the Error icon; without a
                    // subscriber it falls to the final 0.
                    case MsiInstallMessage.OutOfDiskSpace:
                        if (MsiMessageBoxEvent != null)
                        {
                            MsiMessageBoxEvent(this, new MsiMessageBoxEventArgs() { messageString = message, buttons = MsiMessageBoxEventArgs.MessageBoxButton.OK, icon = MsiMessageBoxEventArgs.MessageBoxIcon.Error, messageBoxLevel = MsiMessageBoxEventArgs.MessageBoxLevel.Error });
                            autoResetEvent.WaitOne();
                            return (int)uiMessageBoxResult;
                        }

                        break;
                    case MsiInstallMessage.Progress:
                        {
                            // Slot 0 holds the subtype digit, followed by up to three numbers.
                            string[] arrayResult = _ParseProgressString(message);
                            // A message with no matching fields still replies Cancel if
                            // cancellation was requested.
                            if (arrayResult == null || arrayResult[0] == null)
                            {
                                ProgressDotEvent(this, null);
                                return cancelClicked ? (int)MsiMessageBoxEventArgs.MessageBoxResult.Cancel : 0;
                            }
                            switch (arrayResult[0][0])
                            {
                                case '0':
                                    // case 0 messageId is Reset Progress. format is something like  0: total 0: forward/rollback 0: phase
                                    // For example: 0: 48  0: 1  0: 0
                                    {

                                        progressBarReset = true; // when ever resetProgress is called, the progress bar actually resets
                                        try
                                        {
                                            // For fields 0, 48, 0, 0 this gives total 48, forward,
                                            // script flag false, displayCalculateTime and iCurPos
                                            // 0, then events (48, forward, calculate) and (0, 48);
                                            // with direction 1, iCurPos starts at 48.
                                            this.iProgressTotal = int.Parse(arrayResult[1]); // internal member recording iProgressTotal
                                            ResetProgressBarEventArgs.Direction direction = ((int.Parse(arrayResult[2]) == 0) ? ResetProgressBarEventArgs.Direction.directionForward : ResetProgressBarEventArgs.Direction.directionBackward);
                                            if (ResetProgressBarEventArgs.Direction.directionForward == direction)
                                            {
                                                this.bForwardProgress = true;
                                            }
                                            else
                                            {
                                                this.bForwardProgress = false;
                                            }
                                            // With no fourth field, arrayResult[3] is null and the
                                            // catch logs it, yet iProgressTotal and
                                            // bForwardProgress keep their new values while neither
                                            // event fires.
                                            this.bScriptInProgress = (arrayResult[3][0] == '1');
                                            ResetProgressBarEventArgs.DisplayInfo disp;
                                            disp = (int.Parse(arrayResult[3]) == 0) ? ResetProgressBarEventArgs.DisplayInfo.displayCalculateTime : ResetProgressBarEventArgs.DisplayInfo.displayPleaseWait;
                                            this.iProgress = bForwardProgress ? 0 : this.iProgressTotal;
                                            this.iCurPos = this.iProgress;
                                            if (resetProgressBarEvent != null)
                                            {
                                                resetProgressBarEvent(this, new ResetProgressBarEventArgs(this.iProgressTotal, direction, disp));
                                            }
                                            if (progressReportEvent != null)
                                            {
                                               progressReportEvent(this, new ProgressReportEventArgs(this.iCurPos, this.iProgressTotal));
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Installer.InstallerUtil.GlobalLog.Log(this, GlobalLog.LogLevel.Error, ex.ToString());

                                            Console.Out.WriteLine("Error: Message has wrong parameter. ResetProgressBar message. Exp=" + ex);
                                        }

                                        break; // break out of case 0
                                    }
                                case '1':
                                    {
                                        // Ignored until the bar has been re-armed by ActionStart
                                        // or a reset.
                                        if (progressBarReset == true)
                                        {
                                            try
                                            {
                                                //do not set the this.iCurPos here,  because it will be folldowed by ProgressMessage all the time
                                                if (int.Parse(arrayResult[2]) == 0)
                                                    // case 1 messageId is ProgressReport "1: field 0: 0". Advance the progress gauge. field is the number of ticks to advance the progress gauge.
                                                {

                                                }
                                                else
                                                {
                                                    if (int.Parse(arrayResult[2]) == 1)
                                                    // case 1 messageId is "1: field 0: 1". ProgressAddition "1: field 0: 0" is preceeded by an ActionData message containing a format string for the record containing the ticks counts. The field is the actual number of ticks to add to the progress gauge maximum.
                                                    {
                                                        // Example: total 48, iCurPos 40, forward, field 10
                                                        // gives 50, at least 48, so position and total drop
                                                        // to 0, the gate closes and the report is (0, 0);
                                                        // reaching the total here raises no
                                                        // ProgressBarCompleteEvent.
                                                        int progressAddition = int.Parse(arrayResult[1]);
                                                        progressAddition = this.bForwardProgress ? progressAddition : -1 * progressAddition;
                                                        this.iCurPos += progressAddition;
                                                        if (this.iCurPos >= this.iProgressTotal)
                                                        {
                                                            this.iCurPos = 0;
                                                            progressBarReset = false; //progress is over, will wait for next reset
                                                            this.iProgressTotal = 0;
                                                        }


                                                        if (progressReportEvent != null)
                                                        {
                                                            progressReportEvent(this, new ProgressReportEventArgs(this.iCurPos, this.iProgressTotal));
                                                        }


                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Installer.InstallerUtil.GlobalLog.Log(this, GlobalLog.LogLevel.Error, ex.ToString());

                                                Console.Out.WriteLine("Error: Message has wrong parameter. Progress actioninfo message. Exp is " + ex);
                                            }
                                        }
                                        break;
                                    }
                                case '2': // messageId is "2: field 0". field is ticks.  iCurPos += ticks
                                    {
                                        // Needs both the gate and a non-zero total, so ticks after
                                        // completion or before any reset are dropped.
                                        if (progressBarReset == true && this.iProgressTotal != 0)
                                        {

                                            try
                                            {
                                                // Example: total 48, iCurPos 45, forward, 5 ticks
                                                // gives 50, so the bar completes: position and total
                                                // go to 0, ProgressBarCompleteEvent fires, then the
                                                // report is (0, 0); going backward, ticks move
                                                // iCurPos down from the total.
                                                int ticks = int.Parse(arrayResult[1]);
                                                if (bForwardProgress)
                                                {
                                                    this.iCurPos += ticks;
                                                }
                                                else
                                                {
                                                    this.iCurPos -= ticks;
                                                }
                                                if (this.iCurPos >= this.iProgressTotal)
                                                {
                                                    this.iCurPos = 0;
                                                    progressBarReset = false; //progress is over, will wait for next reset
                                                    this.iProgressTotal = 0;
                                                    ProgressBarCompleteEvent(this, new EventArgs());
                                                }


                                                if (progressReportEvent != null)
                                                {
                                                    progressReportEvent(this, new ProgressReportEventArgs(this.iCurPos, this.iProgressTotal));
                                                }

                                            }
                                            catch (Exception ex)
                                            {
                                                Installer.InstallerUtil.GlobalLog.Log(this, GlobalLog.LogLevel.Error, ex.ToString());

                                                Console.Out.WriteLine("Error: Message has wrong parameter. progress message. Exp is " + ex);
                                            }


                                        }
                                        break; // break out of case 2
                                    }
                                case '3': //messageId is"3: field". Insert progress information from the data record into the control text. For example: 3: the amount of work will be increased by 10 ticks
                                    {
                                        // Not gated by progressBarReset and outside the inner try:
                                        // total 48 plus 10 gives 58, which the event carries; a
                                        // non-numeric field is caught by the outer handler, which
                                        // replies 0.
                                        int iTickIncrement = int.Parse(arrayResult[1]);
                                        this.iProgressTotal += iTickIncrement;
                                        if (resetProgressBarTotalTicksEvent != null)
                                        {
                                            resetProgressBarTotalTicksEvent(this, new ResetProgressBarTotalTicksEventArgs(this.iProgressTotal));
                                        }

                                        break; // break out of case 3
                                    }
                            }
                            // Every progress message, handled or not, replies Cancel (2) once
                            // cancelClicked is set, otherwise 0.
                            if (cancelClicked == true)
                            {
                                return (int)MsiMessageBoxEventArgs.MessageBoxResult.Cancel;
                            }
                            return 0;

                        }
                    // ResolveSource, ShowDialog and User are only reported; default sits among
                    // them but, like any unlisted kind, ends in the final return 0.
                    case MsiInstallMessage.ResolveSource:
                        UnhandledMessageReceived(this, new EventMessageArgs(String.Format("ResolveSource,  {0}", message)));
                        break;
                    default:
                        break;
                    case MsiInstallMessage.ShowDialog:
                        UnhandledMessageReceived(this, new EventMessageArgs(String.Format("ShowDialog,  {0}", message)));
                        break;
                    case MsiInstallMessage.User:
                        UnhandledMessageReceived(this, new EventMessageArgs(String.Format("User,  {0}", message)));
                        break;
                    case MsiInstallMessage.Warning:
                        if (MsiMessageBoxEvent != null)
                        {
                            MsiMessageBoxEvent(this, new MsiMessageBoxEventArgs() { messageString = message, buttons = MsiMessageBoxEventArgs.MessageBoxButton.OK, icon = MsiMessageBoxEventArgs.MessageBoxIcon.Exclamation, messageBoxLevel = MsiMessageBoxEventArgs.MessageBoxLevel.Warning });
                            autoResetEvent.WaitOne();
                            return (int)uiMessageBoxResult;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception while dispatching is logged and reported, and the installer gets
                // 0.
                Installer.InstallerUtil.GlobalLog.Log(this, GlobalLog.LogLevel.Error, ex.ToString());

                UnhandledMessageReceived(this, new EventMessageArgs(String.Format("Exception!!!!!,  {0}", ex.ToString())));

            }

            return 0;
        }
        /// <summary>
        /// Collects the value after each single-digit label; a value must be word characters
        /// followed by whitespace, so a last field with no trailing space is missed. For "1: 2 2: 1
        /// " the result is {"2", "1", null}: subtype 2, cancel button, with value 1, shown.
        /// Unfilled slots stay null.
        /// </summary>
        private static string[] _ParseCommonData(string s)
        {
            string[] retStrArray = new string[3];
            string pattern = @"\d:\s+\w+\s";
            Regex r = new Regex(pattern);
            int count = 0;
            foreach (Match m in r.Matches(s))
            {
                if (count > 3)
                {
                    return null;
                }
                retStrArray[count++] = (m.Value.Substring(m.Value.IndexOf(":") + 1).Trim());
            }
            return retStrArray;
        }
        //return the string array for all the meesages
        //template is 8: 0 0: 0 0: 0 0: 0, or 2: 0, or 1: -1540677736 0: 1 0: 0
        private static string[] _ParseProgressString(string s)
        {
            // Each match is a digit, a colon, exactly one whitespace, digits and whitespace, and
            // Substring skips the colon and that one space. For "1: 0 2: 48 3: 0 4: 0 " the result
            // is {"0", "48", "0", "0"}, a reset to 48 ticks going forward.
            string[] retStrArray = new string[4];
            string pattern = @"\d:\s\d+\s";
            Regex r = new Regex(pattern);
            int count = 0;
            foreach (Match m in r.Matches(s))
            {
                if (count > 4)
                {
                    return null;
                }
                retStrArray[count++] = (m.Value.Substring(m.Value.IndexOf(":") + 2).Trim());
            }
            return retStrArray;
        }

        /// <summary>
        /// The answer is stored before Set, so the installer thread woken from WaitOne reads the
        /// new value.
        /// </summary>
        static public void UserClickButtonInMessageBox(MsiMessageBoxEventArgs.MessageBoxResult result)
        {
            uiMessageBoxResult = result;
            autoResetEvent.Set();
        }
        /// <summary>
        /// Only sets the flag; the installer sees it in the reply to its next progress message.
        /// </summary>
        static public void UserClickCancelButton()
        {
            cancelClicked = true;
        }
        /// <summary>
        /// Shared by all instances and created once, so UserClickButtonInMessageBox releases the
        /// install that waits, whichever launcher started it.
        /// </summary>
        public static AutoResetEvent autoResetEvent = new AutoResetEvent(false);
    }
}
