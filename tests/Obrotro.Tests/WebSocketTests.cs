/*
 * Exercises the WebSocket RPC hub end to end over loopback, and checks some of its parts on their
 * own. A hub server serves a calculator service to a test hub client that counts its connects and
 * reconnects after 100 ms. StartAsync sets the pair up in gateway mode with binary encoding or in
 * plain mode with JSON. WaitFor polls until a connection or link appears, and Stop disposes
 * everything in order. The tests cover replies, faults, unknown services, raw bytes, reconnection
 * after a server drop, restart events, gateway peering between host ids that differ in case, JSON
 * formatting, a cancellable delay and an encoder round trip over resplit segments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Hub;
using Obrotro.Networking.WebSocket.Rpc;
using Xunit;

namespace Obrotro.Tests
{
    /// <summary>
    /// The contract covers a synchronous result, an async result and a fault, the three reply kinds
    /// the loopback test checks.
    /// </summary>
    [ServiceContract]
    public interface IWsCalculator
    {
        [OperationContract]
        int Add(int a, int b);

        [OperationContract]
        Task<string> ReverseAsync(string text);

        [OperationContract]
        void Fail(string message);
    }

    public sealed class WsCalculator : IWsCalculator
    {
        public int Add(int a, int b) => a + b;

        public Task<string> ReverseAsync(string text) => Task.FromResult(new string(text.Reverse().ToArray()));

        /// <summary>
        /// The fault's message travels back to the caller, where the loopback test expects a
        /// FaultException carrying the same text.
        /// </summary>
        public void Fail(string message) => throw new FaultException(message);
    }

    /// <summary>
    /// The client gets a proxy for this contract but the server never serves it, so a call through
    /// it is expected to fail with RpcServiceIdNotFoundException.
    /// </summary>
    [ServiceContract]
    public interface IWsNotServed
    {
        [OperationContract]
        int Ping();
    }

    /// <summary>A hub client that reconnects at once, the way the agent's client adjusts the delay.</summary>
    public sealed class WsTestHubClient : RpcHubClient
    {
        /// <summary>
        /// Incremented with Interlocked so that concurrent connect callbacks lose no count; the
        /// reconnect test expects 2 after one drop.
        /// </summary>
        public int Connects;

        private WsTestHubClient(string name) : base(name) { }

        /// <summary>
        /// A fresh Guid name gives each test its own client from GetInstance, instead of one shared
        /// under a fixed name.
        /// </summary>
        public static WsTestHubClient Create()
        {
            var name = Guid.NewGuid().ToString();
            return GetInstance(name, () => new WsTestHubClient(name));
        }

        protected override Task OnClientConnectedAsync(RpcHubClientConnectedEventArgs eventArgs)
        {
            Interlocked.Increment(ref Connects);
            return base.OnClientConnectedAsync(eventArgs);
        }

        protected override Task OnClientDisconnectedAsync(RpcHubClientDisconnectedEventArgs eventArgs)
        {
            // A 100 ms reconnect keeps the reconnect test well inside the roughly 15 seconds that
            // WaitFor allows.
            eventArgs.ScheduleReconnectIn = TimeSpan.FromMilliseconds(100);
            return base.OnClientDisconnectedAsync(eventArgs);
        }
    }

    public class WebSocketTests
    {
        /// <summary>
        /// Binding to port 0 lets the system pick an unused port, which is read and then released
        /// for the server to bind.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Calls the probe up to 150 times, 100 ms apart (about 15 seconds), and returns its first
        /// non-null value or throws TimeoutException. The class constraint lets null mean not ready
        /// yet.
        /// </summary>
        private static async Task<T> WaitFor<T>(Func<T> probe) where T : class
        {
            for (var i = 0; i < 150; i++)
            {
                var value = probe();
                if (value != null) return value;
                await Task.Delay(100);
            }
            throw new TimeoutException();
        }

        /// <summary>
        /// Starts a hub server on 127.0.0.1 serving IWsCalculator and a hub client connected to it:
        /// as the agent does (gateway client, binary encoding) against a gateway server, or as a
        /// plain hub client with the hub's default JSON encoding.
        /// </summary>
        private static async Task<Tuple<RpcHubServer, WsTestHubClient>> StartAsync(bool gateway)
        {
            // Both sides set UseJsonEncoding to !gateway so they agree on the encoding. In gateway
            // mode the server also starts an inter-gateway on a second free port with an empty
            // peer list, and the client gets RpcHubUriInfo entries instead of plain Uris.
            var port = FreePort();
            var server = RpcHubServer.GetServerInstance(Guid.NewGuid().ToString());
            server.AddServices(new RpcService<IWsCalculator>(new WsCalculator()));
            var options = new RpcHubServerOptions { Url = "http://127.0.0.1:" + port + "/hub/", UseJsonEncoding = !gateway, BytesEnabled = true };
            if (gateway)
                await server.StartServerAsync("server", options, RpcHubInterGateway.GetInterGatewayInstance(Guid.NewGuid().ToString()), e => Task.FromResult(Enumerable.Empty<RpcHubUriInfo>()),
                    new RpcHubInterGatewayOptions { Url = "http://127.0.0.1:" + FreePort() + "/peers/", UseJsonEncoding = false });
            else
                await server.StartServerAsync("server", options);
            var client = WsTestHubClient.Create();
            client.AddProxies(new RpcProxy<IWsCalculator>(), new RpcProxy<IWsNotServed>());
            // Same port and path as the server's http URL, with the ws scheme.
            var uri = new Uri("ws://127.0.0.1:" + port + "/hub/");
            var clientOptions = new RpcHubClientOptions { UseJsonEncoding = !gateway, BytesEnabled = true, SendTimeout = TimeSpan.FromSeconds(10) };
            if (gateway)
                await client.StartGatewayClientAsync("client", e => Task.FromResult<IEnumerable<RpcHubUriInfo>>(new[] { new RpcHubUriInfo { Uri = uri } }), clientOptions);
            else
                await client.StartClientAsync("client", () => Task.FromResult<IEnumerable<Uri>>(new[] { uri }), clientOptions);
            return Tuple.Create(server, client);
        }

        /// <summary>
        /// The client goes first, then the inter-gateway, which is null in plain mode, then the
        /// server.
        /// </summary>
        private static void Stop(RpcHubServer server, WsTestHubClient client)
        {
            client.Dispose();
            server.InterGateway?.Dispose();
            server.Dispose();
        }

        [Fact]
        public async Task WebSocket_LoopbackCallThroughProxyGetsComputedReply()
        {
            var (server, client) = await StartAsync(true);
            try
            {
                // A connection is listed only once the client has connected, so the test waits for
                // the first one.
                var connection = await WaitFor(() => client.Connections.Select(p => p.Value).FirstOrDefault());
                Assert.True(connection.IsGatewayClient);
                var calculator = connection.GetChannel<IWsCalculator>();
                Assert.Equal(5, calculator.Add(2, 3));
                // A text far larger than a pool segment goes out in several frames both ways.
                var text = string.Concat(Enumerable.Range(0, 20000).Select(i => (char)('a' + i % 26)));
                Assert.Equal(new string(text.Reverse().ToArray()), await calculator.ReverseAsync(text));
                var fault = Assert.Throws<FaultException>(() => calculator.Fail("no way"));
                Assert.Equal("no way", fault.Message);
                Assert.Throws<RpcServiceIdNotFoundException>(() => connection.GetChannel<IWsNotServed>().Ping());
                // Raw bytes go over the RpcPlusBytes sub-protocol to the server's BytesReceived.
                var received = new TaskCompletionSource<byte[]>();
                // TrySetResult ignores any later event instead of throwing on a second completion.
                server.BytesReceived += (sender, e) => received.TrySetResult(e.GetBlob());
                await connection.SendBytesAsync(s => s.Write(new byte[] { 1, 2, 3 }, 0, 3));
                // WaitAsync caps the wait at 10 seconds, so lost bytes fail the test rather than
                // hang it.
                Assert.Equal(new byte[] { 1, 2, 3 }, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                Stop(server, client);
            }
        }

        [Fact]
        public async Task WebSocket_ClientReconnectsAfterServerDropsIt()
        {
            var (server, client) = await StartAsync(false);
            try
            {
                var first = await WaitFor(() => client.Connections.Select(p => p.Value).FirstOrDefault());
                await server.DisconnectNonGatewayClientsAsync(TimeSpan.Zero);
                // After the server drops its non-gateway clients, the test waits for a connection
                // whose id differs from the first, so only the new connection satisfies the probe.
                var second = await WaitFor(() => client.Connections.Select(p => p.Value).FirstOrDefault(c => c.ConnectionId != first.ConnectionId));
                // The old proxy's connection is expected to be closed or closing, a call on the
                // new one works, and the connect count reaches 2.
                Assert.True(((IRpcProxy)first.GetChannel<IWsCalculator>()).Connection.IsClosedOrClosing);
                Assert.Equal(7, second.GetChannel<IWsCalculator>().Add(3, 4));
                Assert.Equal(2, client.Connects);
            }
            finally
            {
                Stop(server, client);
            }
        }

        [Fact]
        public async Task WebSocket_RestartRaisesRestartedToItsSubscriber()
        {
            using var client = new RpcClient();
            var restarted = 0;
            client.RestartedAsync += e => { Interlocked.Increment(ref restarted); return Task.CompletedTask; };
            // The first restart starts the new client; the second stops the running one first.
            await client.RestartAsync();
            await client.RestartAsync();
            Assert.Equal(2, restarted);
        }

        [Fact]
        public async Task WebSocket_GatewaysWhoseHostIdsDifferInCaseLinkUp()
        {
            // "C" sorts before "b" by ordinal, so "b" dials "C"; ignoring case the order is the other way.
            var ids = new[] { "b", "C" };
            var peerPorts = new[] { FreePort(), FreePort() };
            var peers = ids.Select((id, i) => new RpcHubUriInfo { HostId = id, Uri = new Uri("ws://127.0.0.1:" + peerPorts[i] + "/peers/") }).ToArray();
            var servers = new List<RpcHubServer>();
            try
            {
                for (var i = 0; i < ids.Length; i++)
                {
                    var server = RpcHubServer.GetServerInstance(Guid.NewGuid().ToString());
                    // The server is added before it starts, so the finally block disposes it even
                    // if its start throws.
                    servers.Add(server);
                    await server.StartServerAsync(ids[i], new RpcHubServerOptions { Url = "http://127.0.0.1:" + FreePort() + "/hub/", UseJsonEncoding = false },
                        RpcHubInterGateway.GetInterGatewayInstance(Guid.NewGuid().ToString()), e => Task.FromResult<IEnumerable<RpcHubUriInfo>>(peers),
                        new RpcHubInterGatewayOptions { Url = "http://127.0.0.1:" + peerPorts[i] + "/peers/", UseJsonEncoding = false });
                }
                // servers[0] is host "b"; the test waits until its inter-gateway holds a
                // connection keyed "C".
                Assert.NotNull(await WaitFor(() => servers[0].InterGateway.Connections.ContainsKey("C") ? "linked" : null));
            }
            finally
            {
                foreach (var server in servers)
                {
                    server.InterGateway?.Dispose();
                    server.Dispose();
                }
            }
        }

        [Fact]
        public void WebSocket_JsonFormatterKeepsEmptyObjectOnOneLine()
        {
            var nl = Environment.NewLine;
            // The expected text uses a two-space indent and the system newline, and keeps the
            // empty object as {}.
            Assert.Equal("{" + nl + "  \"a\": {}" + nl + "}", JsonTextFormatter.Format("{\"a\":{}}"));
        }

        [Fact]
        public void WebSocket_DelayIsCancelledWithItsToken()
        {
            using var cts = new CancellationTokenSource();
            // An hour-long delay can end within the test only through cancellation; SpinUntil
            // gives it five seconds to report IsCanceled.
            var delay = StaticThreadPoolDeferredScheduler.Instance.Delay(TimeSpan.FromHours(1), cts.Token);
            cts.Cancel();
            Assert.True(SpinWait.SpinUntil(() => delay.IsCanceled, TimeSpan.FromSeconds(5)));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WebSocket_EncoderDecodesJoinedItemsFromSplitSegments(bool json)
        {
            var types = new[] { typeof(RpcConnectReply), typeof(Obrotro.Fenvavel.Protocol.Cbp.LogonRequest) };
            RpcEncodersFactory factory = json
                ? new DataContractJsonRpcEncodersFactory(new[] { typeof(IWsCalculator) }, null, types, types)
                : new DataContractRpcEncodersFactory(new[] { typeof(IWsCalculator) }, null, types, types);
            // Setting a deflate hook puts its compression stage into the round trip as well.
            factory.StreamHook = new DeflateRpcEncoderStreamHook(System.IO.Compression.CompressionLevel.Fastest);
            var encoders = factory.Create(new RpcEncodersCreationParamters { EncoderRootType = typeof(RpcPacket), DecoderRootType = typeof(RpcPacket) });
            // 10,000 repeated characters plus a Guid give a long reply value whose end differs on
            // every run.
            var big = new string('x', 10000) + Guid.NewGuid();
            var packet = new RpcPacket
            {
                Items = new List<RpcItem>
                {
                    new RpcItem { MessageId = "1", ServiceId = "IWsCalculator", OperationId = "Add", Args = new object[] { 2, 3 } },
                    new RpcItem { ItemType = RpcItemType.Reply, MessageId = "2", Result = big },
                    new RpcItem { ItemType = RpcItemType.Fault, MessageId = "3", Result = new RpcFault { Code = RpcFaultCode.InvalidOperationId, Message = "m" } },
                },
            };
            // Only the binary case adds the IPAddress item, so the JSON case skips its check at
            // the end.
            if (!json)
            {
                // In the agent's binary encoding, a notification whose addresses are IPAddress members (INotifyBroker.Logon).
                packet.Items.Add(new RpcItem { MessageId = "4", ServiceId = "INotifyBroker", OperationId = "Logon", Args = new object[] { new Obrotro.Fenvavel.Protocol.Cbp.LogonRequest { ClientIp = IPAddress.Parse("127.0.0.2") } } });
            }

            // The encoder writes after a 4-byte frame header into pool segments.
            var sendStream = new SendStream();
            // Position 4 leaves room for the frame header ahead of the encoded packet.
            sendStream.SetStartingPosition(4);
            encoders.Encoder.Encode(sendStream, packet);
            sendStream.Seal();
            // The segments are copied into one array before Cleanup, so the bytes used below do
            // not depend on the send stream.
            var bytes = sendStream.GetSegments().SelectMany(s => s).ToArray();
            sendStream.Cleanup();

            // The receiver sees the same bytes cut at other places.
            var segments = new List<ArraySegment<byte>>();
            // Slices of 7 bytes cut the data at places unrelated to the send segments; for 20
            // bytes this gives 7, 7 and 6.
            for (var offset = 0; offset < bytes.Length; offset += 7)
                segments.Add(new ArraySegment<byte>(bytes, offset, Math.Min(7, bytes.Length - offset)));
            var receiveStream = new ReceiveStream(segments, false);
            // Two shorts make 4 bytes, matching the header room left on the send side.
            receiveStream.PositionAfterTwoShorts();
            var decoded = encoders.Decoder.Decode<RpcPacket>(receiveStream);

            // Each argument is converted to int so the check does not depend on the numeric type
            // the decoder returns.
            Assert.Equal(new object[] { 2, 3 }, decoded.Items[0].Args.Select(a => (object)Convert.ToInt32(a)));
            Assert.Equal(RpcItemType.Request, decoded.Items[0].ItemType);
            Assert.Equal(big, decoded.Items[1].Result);
            Assert.Equal(RpcFaultCode.InvalidOperationId, ((RpcFault)decoded.Items[2].Result).Code);
            if (!json) Assert.Equal(IPAddress.Parse("127.0.0.2"), ((Obrotro.Fenvavel.Protocol.Cbp.LogonRequest)decoded.Items[3].Args[0]).ClientIp);
        }
    }
}
