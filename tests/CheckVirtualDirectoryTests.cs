/*
 * Checks that the virtual-directory request succeeds only when the named path on the given server
 * answers without 404. It uses the loopback server, whose only 200 path is /ReportServer, and
 * expects failure for an unknown path, an empty name and a port with no listener.
 */
using System.Xml.Linq;
using Xunit;

namespace Installer.Tests
{
    public class CheckVirtualDirectoryTests : TestEnvironment
    {
        /// <summary>
        /// Server and directory reach the request only as the globalRSMachineName and
        /// globalEnteredRSVDir globals of a fresh client.
        /// </summary>
        private static RequestResultState Check(string server, string directory)
        {
            return Broker.Run(Broker.Client(new XAttribute("globalRSMachineName", server), new XAttribute("globalEnteredRSVDir", directory)),
                new XElement("CheckVirtualDirectory", new XAttribute("Name", "Check"), new XAttribute("Library", "Installer"),
                    new XAttribute("Class", "Installer.InstallRequests.CheckVirtualDirectoryRequest"))).RequestResult.Result;
        }

        [Fact]
        public void DirectoryExistsOnlyWhenTheServerAnswersWithoutNotFound()
        {
            using (var server = new LocalHttpServer())
            {
                Assert.Equal(RequestResultState.Successful, Check(server.HostAndPort, "ReportServer"));
                Assert.Equal(RequestResultState.Fail, Check(server.HostAndPort, "Reports"));
                Assert.Equal(RequestResultState.Fail, Check(server.HostAndPort, ""));
                // Each check lets its connection go: more than the two a server is allowed still succeed.
                Assert.Equal(RequestResultState.Successful, Check(server.HostAndPort, "ReportServer"));
                Assert.Equal(RequestResultState.Successful, Check(server.HostAndPort, "ReportServer"));
            }
            // This runs after the server is disposed and on a newly probed free port, so the
            // connection is refused rather than answered with 404.
            Assert.Equal(RequestResultState.Fail, Check(LocalHttpServer.ClosedHostAndPort(), "ReportServer"));
        }
    }
}
