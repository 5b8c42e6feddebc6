/*
 * Checks the Linux policy writer, settings accessors and policy trigger against the registry
 * store, using a random session id and key per test. The constructor installs the Linux writer and
 * settings factory into the static PolicyUtilities. The tests then use them to write a session's
 * key mapping and settings, and Dispose removes them. The trigger test plays the policy server on
 * its Unix socket and records every request on a background task. It checks that the machine
 * request comes first and that one for the test's active session follows.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.BrokerAgent.Accessors;
using Obrotro.Fenvavel.BrokerAgent.Pal.PolicyTrigger;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.GroupPolicy.Accessors;
using Xunit;

namespace Obrotro.Tests
{
    /// <summary>
    /// The Linux policy parts over the registry store: the writer and the accessors agree on where a
    /// setting lives, and the trigger asks the policy server for the machine and each active session.
    /// </summary>
    [Collection("AgentStatics")]
    public class LinuxPolicyTests : IDisposable
    {
        private const string Sessions = @"Software\Obrotro\Ica\Session\CtxSessions";
        private readonly int m_Id = 900000 + new Random().Next(99999);
        private readonly Guid m_Key = Guid.NewGuid();
        private readonly IRegistryKey m_LocalMachine = new RegistryFactory().NewInstance().LocalMachine;

        /// <summary>
        /// Runs before each test, as xUnit builds an instance per test; the AgentStatics collection
        /// keeps these static assignments from racing other tests in that collection.
        /// </summary>
        public LinuxPolicyTests()
        {
            PolicyUtilities.PolicyWriter = new LinuxPolicyWriter();
            PolicyUtilities.PolicySettingsFactory = new LinuxPolicySettingsFactory();
        }

        /// <summary>
        /// Removes the key mapping through the writer, then the session subtree the settings were
        /// written under.
        /// </summary>
        public void Dispose()
        {
            PolicyUtilities.PolicyWriter.DeleteSessionKey(m_Key);
            using (var k = m_LocalMachine.OpenSubkey(@"Software\Obrotro\Ica\Session", true)) { k?.DeleteSubkeyTree(m_Id.ToString()); }
        }

        [Fact]
        public void SessionSettingsWrittenByTheWriterAreReadBackByIdAndByKey()
        {
            // The key mapping comes first, then the settings under the session id, including
            // CtxSessionKey naming the key.
            PolicyUtilities.PolicyWriter.WriteSessionKey(m_Key, m_Id);
            PolicyUtilities.PolicyWriter.SetSetting(typeof(ISessionParametersAccessors), m_Id, "CtxSessionKey", m_Key.ToString());
            PolicyUtilities.PolicyWriter.SetSetting(typeof(ISessionParametersAccessors), m_Id, "ClientName", "client-7");
            PolicyUtilities.PolicyWriter.SetSetting(typeof(ISessionParametersAccessors), m_Id, "SessionState", Session_State.Disconnected);

            // Both accessors must reach the same settings: one by id directly, one by resolving
            // the key through the mapping.
            using (var byId = PolicyUtilities.PolicySettingsFactory.CreateSessionParametersAccessor(m_Id))
            using (var byKey = PolicyUtilities.PolicySettingsFactory.CreateSessionParametersAccessor(m_Key))
            {
                Assert.Equal("client-7", byId.ClientName);
                Assert.Equal(Session_State.Disconnected, byId.SessionState);
                Assert.Equal("client-7", byKey.ClientName);
            }
        }

        [Fact]
        public void TriggerAsksForMachinePolicyThenForEachActiveSession()
        {
            PolicyUtilities.PolicyWriter.WriteSessionKey(m_Key, m_Id);
            PolicyUtilities.PolicyWriter.SetSetting(typeof(ISessionParametersAccessors), m_Id, "SessionState", Session_State.Active);

            // Hands each request from the server task to the test thread, which waits on it with a
            // timeout.
            var requests = new BlockingCollection<string>();
            // The socket path the trigger connects to; any leftover file is removed first so Bind
            // does not fail.
            const string path = "/var/xdl/.policyserver";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Delete(path);
            using (var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
            using (var stop = new CancellationTokenSource())
            {
                listener.Bind(new UnixDomainSocketEndPoint(path));
                // A backlog of eight lets the trigger's connections queue while the loop handles
                // one at a time.
                listener.Listen(8);
                Task.Run(async () =>
                {
                    while (!stop.IsCancellationRequested)
                    {
                        using (var s = await listener.AcceptAsync(stop.Token))
                        {
                            var buffer = new byte[256];
                            // Each connection carries one request, read with a single Receive of
                            // at most 256 ASCII bytes.
                            string request = Encoding.ASCII.GetString(buffer, 0, s.Receive(buffer));
                            requests.Add(request);
                            // The machine request, ending in :-1, is left unanswered; only session
                            // requests get the reply below.
                            if (!request.EndsWith(":-1"))
                            {
                                s.Send(new byte[] { 0 });   // a user evaluation is answered with one zero byte
                            }
                        }
                    }
                });

                new PolicyTrigger().TriggerMachinePolicyEvaluation();

                string first;
                Assert.True(requests.TryTake(out first, TimeSpan.FromSeconds(10)));
                // The machine request, with -1 in place of a session id, must come first.
                Assert.Equal("obrotro_policy_service_security_check_string:-1", first);
                string user = null;
                // Other active sessions on the host may be asked about too, so requests are taken
                // until the one for this test's session id appears, each within ten seconds.
                while (user != "obrotro_policy_service_security_check_string:" + m_Id)
                {
                    Assert.True(requests.TryTake(out user, TimeSpan.FromSeconds(10)), "no user request for the active session");
                }
                // Cancelling ends the accept loop, which waits in AcceptAsync with this token.
                stop.Cancel();
            }
        }
    }
}
