/*
 * Drives the worker side of the Linux CBP transport and two of its converters. The first test
 * connects a relay socket to a WorkerThread, sends one QueryAllStartMenuShortcuts call and reads
 * the reply. During that call XDG_DATA_HOME points at a temporary directory holding a single
 * desktop entry. The other two tests check that a protobuf prepare request keeps its user id and
 * that a success response without an error message goes out with the STRING_NULL marker.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Google.Protobuf;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.BrokerAgent.Cde.Events;
using Obrotro.Fenvavel.LegacyCbp;
using Obrotro.Fenvavel.ShortcutDiscovery;
using Xunit;
using PB = Obrotro.Fenvavel.LegacyCbp.CBPTypes;

namespace Obrotro.Tests
{
    /// <summary>
    /// A worker call from the controller relay: one framed ToWorkerMessage on a worker connection,
    /// answered on the same connection by the agent's query manager.
    /// </summary>
    public class LegacyCbpWorkerTests
    {
        [Fact]
        public void WorkerThreadAnswersAQueryAgentCallWithTheStartMenuShortcuts()
        {
            // A fresh data home per run; desktop entries live in its applications folder, as the
            // XDG layout puts them.
            string home = Path.Combine(Path.GetTempPath(), "obrotro-apps-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "applications"));
            File.WriteAllText(Path.Combine(home, "applications", "obrotro-edit.desktop"),
                "[Desktop Entry]\nType=Application\nName=ObrotroEdit\nExec=/usr/bin/obrotro-edit\n");
            // Saved so the finally block can restore the environment for later tests.
            string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string socketPath = Path.Combine(Path.GetTempPath(), "obrotro-worker-" + Guid.NewGuid().ToString("N"));
            try
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
                // The Linux shortcut enumerator, Linux event sink and CBPv1.5 manager type are set
                // before the worker thread starts serving the call.
                QueryManagerCBPv1_5.m_ShortcutEnumerator = new LinuxShortcutEnumerator();
                CdeEvents.BrokerAgentEvents = new LinuxBrokerAgentCdeEvents();
                ProxyQueryAgent.ManagerType = typeof(QueryManagerCBPv1_5);

                using (var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
                using (var relay = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
                {
                    listener.Bind(new UnixDomainSocketEndPoint(socketPath));
                    listener.Listen(1);
                    // Connect succeeds before Accept because the backlog holds the pending
                    // connection; Accept then hands the server end to the WorkerThread.
                    relay.Connect(new UnixDomainSocketEndPoint(socketPath));
                    var worker = new Thread(new WorkerThread(listener.Accept()).ProcessWorkerMessage);
                    worker.Start();

                    var call = new PB.ToWorkerMessage
                    {
                        Interface = PB.WorkerInterface.IqueryAgent,
                        Method = PB.WorkerMethod.QueryAllStartMenuShortcuts,
                        Data = new PB.QueryAllStartMenuShortcutsRequest().ToByteString()
                    };
                    // The call goes out on the relay end; the answer comes back on the same
                    // socket, length first.
                    UDS.SendAll(relay, call.ToByteArray());

                    // Reads the reply's length, then exactly that many bytes.
                    int length = UDS.ReadMessageSize(relay);
                    var data = new byte[length];
                    Assert.Equal(length, UDS.ReceiveAll(relay, data, length));
                    // The worker thread must end within ten seconds once it has answered the one
                    // call.
                    Assert.True(worker.Join(TimeSpan.FromSeconds(10)));

                    var reply = PB.QueryAllStartMenuShortcutsReply.Parser.ParseFrom(data);
                    // Other desktop entries on the host may be listed too, so only the one named
                    // ObrotroEdit is picked, and it must be unique.
                    var edit = Assert.Single(reply.Shortcuts, s => s.DisplayName == "ObrotroEdit");
                    Assert.Equal("/usr/bin/obrotro-edit", edit.CommandLineExecutable);
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the environment variable, temporary
                // directory and socket file do not outlive the test.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
                Directory.Delete(home, true);
                File.Delete(socketPath);
            }
        }

        [Fact]
        public void PrepareSessionRequestHandsTheUserIdToTheWorker()
        {
            var request = new PB.PrepareRequest
            {
                SessionKey = new PB.Guid { Value = Guid.NewGuid().ToString() },
                TenantId = new PB.Guid { Value = Guid.Empty.ToString() },
                UserId = "user-42",
            };

            // UserId must survive the conversion from the protobuf request.
            Assert.Equal("user-42", ProxyLaunch.Convert2CBPPrepareRequest(request).UserId);
        }

        [Fact]
        public void ExecuteCommandsReplyOfASuccessWithoutErrorMessageIsSent()
        {
            var responses = new Obrotro.Fenvavel.Protocol.Cbp.SynchronousMessageResponseList
            {
                ResponseList = new[] { new Obrotro.Fenvavel.Protocol.Cbp.SynchronousMessageResponse { Status = Obrotro.Fenvavel.Protocol.Cbp.SuccessStatus.Ok } },
            };

            var sent = Assert.Single(ProxySessionManager.Convert2ProtobufSynchronousMessageResponseList(responses).ResponseList);
            Assert.Equal(PB.SuccessStatus.Ok, sent.Status);
            // Protobuf string fields cannot hold null, so a missing error message goes out as
            // STRING_NULL.
            Assert.Equal(ProtobufCommon.STRING_NULL, sent.ErrorMessage);
        }
    }
}
