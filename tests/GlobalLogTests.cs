/*
 * Checks GlobalLog's handling of entries in four tests. It covers masking of registered strings
 * and secret-looking values in the log file, the Debug switch set from setup XML, and delivery of
 * entries to handlers registered with a dispatcher, including one running on another thread. The
 * tests share GlobalLog's static options and log file, so switches are restored and handlers
 * removed in finally.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Xunit;

namespace Installer.Tests
{
    public class GlobalLogTests : TestEnvironment
    {
        [Fact]
        public void SecretsAreMaskedInTheLogFile()
        {
            // A registered string is expected to be replaced by ***** wherever it appears, both in
            // the message and in the attached element's text.
            GlobalLog.AddStringToMask("Pa55word!");
            // The Password attribute and the connectionString element contain no registered
            // string, yet their values are expected to be kept out of the file too.
            GlobalLog.Log("GlobalLogTests", GlobalLog.LogLevel.Error, "login with Pa55word! failed",
                new XElement("Attempt", new XAttribute("Password", "hunter2"),
                    new XElement("connectionString", "Server=db;Pwd=x"), new XElement("Note", "typed Pa55word! twice")));

            string written = File.ReadAllText(GlobalLog.GetLogFileName());
            Assert.Contains("login with ***** failed", written);
            Assert.Contains("typed ***** twice", written);
            Assert.DoesNotContain("Pa55word!", written);
            Assert.DoesNotContain("hunter2", written);
            Assert.DoesNotContain("Pwd=x", written);
        }

        [Fact]
        public void DebugSwitchedOffDropsDebugEntries()
        {
            try
            {
                GlobalLog.SetLogOptionBySetupXml(new XElement("Log", new XElement("Switch", new XElement("Debug", "Off"))));
                GlobalLog.Log(GlobalLog.LogLevel.Debug, "debug entry while off", null);
                GlobalLog.Log(GlobalLog.LogLevel.Info, "info entry while debug off", null);
            }
            finally
            {
                // Debug is switched back On in finally, because the option is static and other
                // tests rely on debug entries being written.
                GlobalLog.SetLogOptionBySetupXml(new XElement("Log", new XElement("Switch", new XElement("Debug", "On"))));
            }
            string written = File.ReadAllText(GlobalLog.GetLogFileName());
            Assert.DoesNotContain("debug entry while off", written);
            Assert.Contains("info entry while debug off", written);
        }

        [Fact]
        public void RegisteredHandlerReceivesEachEntryThroughItsDispatcher()
        {
            var received = new List<string>();
            // The handler records only each entry element's Message attribute.
            GlobalLog.LogEventHandler handler = (sender, args) => received.Add(args.xElement.Attribute("Message").Value);
            Dispatcher other = null;
            // This dispatcher belongs to a thread that has already ended and was never registered,
            // so FinishHandleLogEvent with it is expected to return false.
            var thread = new Thread(() => other = Dispatcher.CurrentDispatcher);
            thread.Start();
            thread.Join();

            // Entries logged on this same thread are expected in received without the dispatcher
            // being pumped, since the list is checked with no message loop running.
            Assert.True(GlobalLog.StartHandleLogEvent(Dispatcher.CurrentDispatcher, handler));
            try
            {
                GlobalLog.LogInfo("first");
                // Format arguments are applied before delivery, so the handler sees second 2.
                GlobalLog.LogError("second {0}", 2);
                Assert.False(GlobalLog.FinishHandleLogEvent(other, handler));
            }
            finally
            {
                Assert.True(GlobalLog.FinishHandleLogEvent(Dispatcher.CurrentDispatcher, handler));
            }
            // Logged after the handler is removed, so it must not appear in received.
            GlobalLog.LogInfo("after");
            Assert.Equal(new[] { "first", "second 2" }, received);
        }

        [Fact]
        public void EntryFromAnotherThreadReachesTheHandlerOnTheDispatcherThread()
        {
            Dispatcher uiDispatcher = null;
            var ready = new ManualResetEvent(false);
            // The background thread runs a message loop so its dispatcher can execute handler
            // calls posted from the test thread. ready is set only after uiDispatcher is assigned.
            var uiThread = new Thread(() => { uiDispatcher = Dispatcher.CurrentDispatcher; ready.Set(); Dispatcher.Run(); }) { IsBackground = true };
            uiThread.Start();
            ready.WaitOne();
            var handled = new ManualResetEvent(false);
            Thread handlerThread = null;
            GlobalLog.LogEventHandler handler = (sender, args) => { handlerThread = Thread.CurrentThread; handled.Set(); };

            Assert.True(GlobalLog.StartHandleLogEvent(uiDispatcher, handler));
            try
            {
                GlobalLog.LogInfo("from the worker");
                // Waits up to five seconds for the handler to run. A false result means the entry
                // was never delivered.
                Assert.True(handled.WaitOne(5000));
            }
            finally
            {
                GlobalLog.FinishHandleLogEvent(uiDispatcher, handler);
            }
            // The handler must have run on the loop thread, not on the thread that logged.
            Assert.Same(uiThread, handlerThread);
        }
    }
}
