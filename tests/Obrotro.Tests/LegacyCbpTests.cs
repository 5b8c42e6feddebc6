/*
 * Exercises the Unix-socket proxies that the agent uses to reach the controller. Each test binds
 * the controller socket path itself and accepts one connection on a background task. There it
 * captures the framed ToControllerMessage the proxy sends and answers with a raw protobuf reply.
 * The test thread then checks both the captured request and what the proxy made of the reply,
 * including a malformed reply and a null property value. SessionIdKeyConversionTests writes its
 * own session mapping into the registry store and checks the conversion in both directions,
 * including a mapping that does not round trip.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Google.Protobuf;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.Fenvavel.BrokerAgent.Pal.SessionIdKeyConversion;
using Obrotro.Fenvavel.LegacyCbp;
using Xunit;
using PB = Obrotro.Fenvavel.LegacyCbp.CBPTypes;

namespace Obrotro.Tests
{
    /// <summary>
    /// The Linux CBP transport: requests framed (4-byte length, then the protobuf) on the Unix
    /// sockets of ProtobufCommon, served here in the role of the local controller relay.
    /// </summary>
    [Collection("AgentStatics")]
    public class LegacyCbpTests
    {
        /// <summary>
        /// Reads one request as the proxy frames it: a 4-byte length in machine byte order, then
        /// that many protobuf bytes. The prefix must arrive in a single Receive and the body must
        /// be read in full, or the assertion fails the test; a length of zero gives an empty array.
        /// </summary>
        private static byte[] ReadFrame(Socket s)
        {
            byte[] len = new byte[4];
            Assert.Equal(4, s.Receive(len));
            byte[] data = new byte[BitConverter.ToInt32(len, 0)];
            Assert.Equal(data.Length, UDS.ReceiveAll(s, data, data.Length));
            return data;
        }

        /// <summary>
        /// Binds a listening Unix socket at the given path for a single client.
        /// </summary>
        private static Socket Listen(string path)
        {
            // File.Delete throws when the directory is missing, so the directory is created first;
            // deleting a leftover socket file lets Bind succeed when an earlier run left the path
            // behind.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Delete(path);
            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(path));
            // A backlog of one is enough, as each test serves exactly one proxy call.
            listener.Listen(1);
            return listener;
        }

        [Fact]
        public void RegistrarPingIsFramedToTheControllerAndItsReplyDecoded()
        {
            // Written by the server task and read only after server.Wait, so the assertions see
            // the request the proxy actually sent.
            PB.ToControllerMessage seen = null;
            using (var listener = Listen(ProtobufCommon.controllerSocketFile))
            {
                var server = Task.Run(() =>
                {
                    using (var s = listener.Accept())
                    {
                        seen = PB.ToControllerMessage.Parser.ParseFrom(ReadFrame(s));
                        var reply = new PB.Reply
                        {
                            Result = true,
                            HeartbeatPeriod = 42,
                            RejectionCode = "none",
                            SiteGuid = new PB.Guid { Value = "6f1c2f9e-1b7a-4a51-9a35-2f4d4c8e0b11" },
                            SetRequest = new PB.SetRequest(),
                        };
                        // ControllerCapabilities is a repeated protobuf field with no setter, so
                        // it is filled after construction.
                        reply.SetRequest.ControllerCapabilities.Add("Rendezvous");
                        UDS.SendAll(s, reply.ToByteArray());
                    }
                });

                var endpoint = new Obrotro.Fenvavel.Protocol.Cbp.EndpointReference { Address = "http://ddc:80/Registrar", Contract = "IRegistrar" };
                // The second argument is sent as the request's IpAddress, as the assertions below
                // check.
                var result = new ProxyRegistrar(endpoint, "127.0.0.1").Ping("worker-1");
                // Waits at most ten seconds for the server task to finish; Ping has already
                // returned with the decoded reply by this point.
                server.Wait(TimeSpan.FromSeconds(10));

                Assert.Equal(PB.ControllerInterface.Iregistrar, seen.Interface);
                Assert.Equal(PB.ControllerMethod.Ping, seen.Method);
                var request = PB.PingRequest.Parser.ParseFrom(seen.Data);
                Assert.Equal("worker-1", request.Id);
                Assert.Equal("127.0.0.1", request.IpAddress);
                Assert.Equal("http://ddc:80/Registrar", request.Endpoint.Address);

                Assert.True(result.Result);
                Assert.Equal(42, result.HeartbeatPeriod);
                Assert.Equal("none", result.RejectionCode);
                // The site GUID travels as a string and comes back parsed into a Guid.
                Assert.Equal(new Guid("6f1c2f9e-1b7a-4a51-9a35-2f4d4c8e0b11"), result.SiteGuid);
                Assert.Equal(new[] { "Rendezvous" }, result.SetRequest.ControllerCapabilities);
            }
        }

        [Fact]
        public void RegistrarGetsNullForAMalformedReply()
        {
            using (var listener = Listen(ProtobufCommon.controllerSocketFile))
            {
                var server = Task.Run(() =>
                {
                    using (var s = listener.Accept())
                    {
                        // The request is read and discarded, so the bad reply follows it on the
                        // connection just as a good one would.
                        ReadFrame(s);
                        UDS.SendAll(s, new byte[] { 0x0a, 0x05 });  // a truncated Reply
                    }
                });

                // The endpoint address is not checked here; only the handling of the unparsable
                // reply matters, which makes Ping return null rather than throw.
                var endpoint = new Obrotro.Fenvavel.Protocol.Cbp.EndpointReference { Address = "a", Contract = "IRegistrar" };
                Assert.Null(new ProxyRegistrar(endpoint, "127.0.0.1").Ping("worker-1"));
                server.Wait(TimeSpan.FromSeconds(10));
            }
        }

        [Fact]
        public void NotifyCarriesANullPropertyValueAsTheNullMarker()
        {
            PB.ToControllerMessage seen = null;
            using (var listener = Listen(ProtobufCommon.controllerSocketFile))
            {
                var server = Task.Run(() =>
                {
                    using (var s = listener.Accept())
                    {
                        seen = PB.ToControllerMessage.Parser.ParseFrom(ReadFrame(s));
                        // Only that a reply arrives is checked later; its keep-alive period is
                        // not.
                        UDS.SendAll(s, new PB.NotifyReply { KeepAlivePeriod = 60 }.ToByteArray());
                    }
                });

                // As the CBPv1 logoff notification tells the controller the session is gone.
                var request = new Obrotro.Fenvavel.Protocol.Cbp.NotifyRequest
                {
                    QueryId = "GenericWorkerQuery",
                    Properties = new[] { new System.Collections.Generic.KeyValuePair<string, string>("Session.0:1", null) },
                };
                // An empty service reference list is enough, since the call still reaches the
                // controller socket.
                var reply = new ProxyDynamicDataSink(new Obrotro.Fenvavel.Protocol.Cbp.ServiceReference[0]).Notify(request);
                server.Wait(TimeSpan.FromSeconds(10));

                Assert.Equal(PB.ControllerMethod.Notify, seen.Method);
                var sent = PB.NotifyRequest.Parser.ParseFrom(seen.Data).Properties[0];
                Assert.Equal("Session.0:1", sent.Key);
                // A protobuf string field cannot hold null, so the proxy sends the STRING_NULL
                // marker in its place.
                Assert.Equal(ProtobufCommon.STRING_NULL, sent.Value);
                Assert.NotNull(reply);
            }
        }
    }

    /// <summary>
    /// SessionIdKeyConversion over the agent's registry store (PostgreSQL), with a session of its own.
    /// </summary>
    public class SessionIdKeyConversionTests : IDisposable
    {
        /// <summary>
        /// Index of session keys: each value is named by a braced key and holds the session id.
        /// </summary>
        private const string Sessions = @"Software\Obrotro\Ica\Session\CtxSessions";
        /// <summary>
        /// A random id from 900000 to 999998; xUnit builds a new instance for each test, so each
        /// test maps its own id and key.
        /// </summary>
        private readonly int m_Id = 900000 + new Random().Next(99999);
        private readonly Guid m_Key = Guid.NewGuid();
        private readonly IRegistryKey m_LocalMachine = new RegistryFactory().NewInstance().LocalMachine;

        /// <summary>
        /// Formats a key as the value name used under Sessions, upper-case in braces, e.g.
        /// 12345678-9abc-... becomes {12345678-9ABC-...}.
        /// </summary>
        private string Brace(Guid key) => "{" + key.ToString().ToUpper() + "}";

        /// <summary>
        /// Writes both sides of a mapping: the index value from key to id, and the session's own
        /// Connection\CtxSessionKey naming keyOfId in the default lower-case form without braces.
        /// </summary>
        private void Map(Guid key, int id, Guid keyOfId)
        {
            using (var k = m_LocalMachine.CreateSubkey(Sessions)) { k.SetValue(Brace(key), id); }
            using (var k = m_LocalMachine.CreateSubkey(@"Software\Obrotro\Ica\Session\" + id + @"\Connection")) { k.SetValue("CtxSessionKey", keyOfId.ToString()); }
        }

        /// <summary>
        /// Removes the index value and the session subtree after each test; the null checks let it
        /// run when the keys were never created.
        /// </summary>
        public void Dispose()
        {
            using (var k = m_LocalMachine.OpenSubkey(Sessions, true)) { k?.DeleteValue(Brace(m_Key)); }
            using (var k = m_LocalMachine.OpenSubkey(@"Software\Obrotro\Ica\Session", true)) { k?.DeleteSubkeyTree(m_Id.ToString()); }
        }

        [Fact]
        public void MapsSessionIdAndKeyBothWays()
        {
            Map(m_Key, m_Id, m_Key);
            var conversion = new SessionIdKeyConversion();
            // Both directions must agree when the two records name each other.
            Assert.Equal(m_Key, conversion.SessionIdToSessionKey(m_Id));
            Assert.Equal(m_Id, conversion.SessionKeyToSessionId(m_Key));
        }

        [Fact]
        public void StaleMappingThatDoesNotRoundTripIsRejected()
        {
            // The key names the session, but the session names another key.
            Map(m_Key, m_Id, Guid.NewGuid());
            var conversion = new SessionIdKeyConversion();
            // -1 comes back when the index's id leads to a session that names a different key.
            Assert.Equal(-1, conversion.SessionKeyToSessionId(m_Key));
        }
    }
}
