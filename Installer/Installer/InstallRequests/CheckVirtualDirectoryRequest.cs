using System;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using Installer.InstallerUtil;

namespace Installer.InstallRequests
{
    /// <summary>
    /// Class that checks for the existence of a Reportserver Virtual Directory
    /// </summary>
    /// <seealso cref="Request" />
    public class CheckVirtualDirectoryRequest : Request
    {
        /// <summary>
        /// Value returned by Httpwebrequest if the Drectory is not found
        /// </summary>
        private const string Notfound = "NotFound";

        /// <summary>
        /// Initializes a new instance of the <see cref="CheckVirtualDirectoryRequest"/> class.
        /// Constructor
        /// </summary>
        /// <param name="xmlRequest">Xml request from the installer.</param>
        /// <param name="clientRequest">Xml request element from client.</param>
        /// <param name="sequenceId">Sequence number of the request.</param>
        public CheckVirtualDirectoryRequest(XElement xmlRequest, XElement clientRequest, int sequenceId)
            : base(xmlRequest, clientRequest, sequenceId)
        {
            IsApplicable = true;
        }

        /// <summary>
        /// Executes Install
        /// </summary>
        public override void DoJob()
        {
            // Culture is set on this thread before any return text is produced.
            Thread.CurrentThread.CurrentCulture = Culture;
            Thread.CurrentThread.CurrentUICulture = UiCulture;

            // init the response element in the response xml
            InitReturnElement();

            // Cancellation is checked after the return element is initialised, so a cancelled job
            // still returns a response.
            if (IsCanceled)
            {
                SetReturnElementCancelled("User Clicked Cancel");
                return;
            }

            // Attribute(...) returns null when the attribute is absent, so a missing one throws
            // here rather than reporting a failure.
            var virtualDir = ClientRequestElement.Element("InstallGlobal").Attribute("globalEnteredRSVDir").Value;
            var server = ClientRequestElement.Element("InstallGlobal").Attribute("globalRSMachineName").Value;
            // An empty entry fails without sending any request.
            if (virtualDir != string.Empty)
            {
                if (!VirtualDirectoryExists(virtualDir, server))
                {
                    SetReturnElementFail("Report Server directory does not exist. Check "
                                         + "you have entered the correct directory and that Reporting "
                                         + "Services is configured on the specified machine.");
                }
                else
                {
                    SetReturnElementSuccessful("Directory Verified");
                }
            }
            else
            {
                SetReturnElementFail("Report Server directory does not exist.");
            }
        }

        /// <summary>
        /// Checks that a Virtual Directory Exists on a specific server.
        /// </summary>
        /// <param name="nameDirectory">The Virtual Directory Name</param>
        /// <param name="serverName">Server name</param>
        /// <returns>True or False</returns>
        private static bool VirtualDirectoryExists(string nameDirectory, string serverName)
        {
            try
            {
                // ReSharper disable once UseObjectOrCollectionInitializer
                var req = WebRequest.Create(new Uri("http://" + serverName + "/" + nameDirectory));
                // Fifteen seconds (15000 ms); a timeout surfaces as a WebException without a
                // response, so it ends as false through the outer catch.
                req.Timeout = 15000;
                {
                    try
                    {
                        req.GetResponse().Close();
                    }
                    catch (WebException ex)
                    {
                        // Only a 404 status reads as missing; the cast yields null when the
                        // failure carried no HTTP response, and that lands in the outer catch,
                        // which logs and returns false. The error response is closed as well.
                        using (ex.Response)
                        {
                            if (((HttpWebResponse)ex.Response).StatusCode.ToString() == Notfound)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Bad URIs and other unexpected errors are logged and reported as a missing
                // directory.
                GlobalLog.LogError(ex, "CheckVirtualDirectoryRequest.VirtualDirectoryExists encountered a problem");
                return false;
            }

            // Any response that is not 404, including other HTTP errors such as 401 or 500, counts
            // as the directory existing.
            return true;
        }
    }
}
