/*
 * Keeps the agent's reconnecting RPC hub link to a gateway, signs each connection attempt and
 * describes this machine in request headers. StartGatewayClientAsync loads the options and hands
 * the base class GetWebSocketUrisAsync, which builds the single endpoint from the SiteAddress
 * registry value. Before each connect, OnClientConnectingAsync may rotate the signing key through
 * RotateKeyPair, then signs a Connect request with CreateCcAuthHeader and adds identity headers.
 * The connected and disconnected handlers keep GatewayConnection and the shared registry value
 * Connected in step, and the disconnect handler adds a random reconnect delay.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Obrotro.CloudServices.Security.CCAuth;
using Obrotro.CloudServices.Security.CCAuth.Cryptography;
using Obrotro.CloudServices.Security.CCAuth.Net;
using Obrotro.Fenvavel.ADSupport;
using Obrotro.CloudServices.Security.Cryptography;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Hub;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Websocket Hub client
    /// </summary>
    public sealed class WebSocketHubClient : RpcHubClient
    {
        /// <summary>
        /// Supplies the instance id, domain-join mode and computer SID used in headers and signing;
        /// it is set once by the constructor.
        /// </summary>
        IInformationManager m_informationManager;
        private const string AuthorizationHeaderKey = "Authorization";
        /// <summary>
        /// VdaIp is set once for each IPv4 address found; the other Vda headers are set once per
        /// connect attempt.
        /// </summary>
        private const string VdaIpHeaderKey = "X-Obrotro-VdaIp";
        private const string VdaSidHeaderKey = "X-Obrotro-VdaSid";
        private const string VdaDnsNameHeaderKey = "X-Obrotro-VdaDnsName";
        private const string VdaSamNameHeaderKey = "X-Obrotro-VdaSamName";
        private const string VdaSpnsHeaderKey = "X-Obrotro-VdaSpns";
        private const string VirtualSiteIdHeaderKey = "X-Obrotro-VirtualSiteId";
        private const string CustomerIdKey = "X-Obrotro-CustomerId";
        /// <summary>
        /// Service name signed into every CCAuth header, for both the connect request and the key
        /// upload.
        /// </summary>
        private const string VdaServiceName = "vdaservice";

        /// <summary>
        /// initialize a client instance 
        /// </summary>
        /// <returns>An instance of WebSocketHubClient</returns>
        public static WebSocketHubClient GetCbpInstance(IInformationManager informationManager)
        {
            // The factory is handed to the base GetInstance under the name "Cbp"; whether it runs
            // once or on every call is decided by that base method.
            return GetInstance("Cbp", () =>
            {
                return new WebSocketHubClient("Cbp", informationManager);
            });
        }

        /// <summary>
        /// The connection to the Gateway 
        /// </summary>
        public RpcHubConnection GatewayConnection { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="instanceName">Name to use for identifying this instance</param>
        /// <param name="informationManager">InformationManager instance</param>
        private WebSocketHubClient(string instanceName, IInformationManager informationManager) : base(instanceName)
        {
            m_informationManager = informationManager;
        }

        /// <summary>
        /// Called just prior to establishing a new connection
        /// </summary>
        protected override async Task OnClientConnectingAsync(RpcHubClientConnectingEventArgs eventArgs)
        {
            Log.BrokerAgent.TraceEntry($"{nameof(WebSocketHubClient)}.{nameof(OnClientConnectingAsync)}");
            // Any exception below is only logged, including a missing key or a failed directory or
            // DNS lookup. The base OnClientConnectingAsync is then skipped and the method returns
            // normally.
            try
            {
                // Read-only open of the agent's WebSocket key, which also holds CustomerId,
                // VirtualSiteId and the key timestamp read below.
                using (Obrotro.Fenvavel.BrokerAgent.Pal.Registry.IRegistryKey webSocketRegKey = InformationManager.g_Registry.LocalMachine.OpenSubkey("SYSTEM\\CurrentControlSet\\Services\\ObrotroBrokerAgent\\WebSocket"))
                {
                    string signingKey = (string)webSocketRegKey.GetValue("PrivateKey", string.Empty);
                    // Without a signing key no Authorization header can be built, so the attempt
                    // stops here and falls to the outer catch.
                    if (String.IsNullOrEmpty(signingKey))
                    {
                        throw new InvalidOperationException("signingKey is missing!");
                    }
                    UriBuilder uriBuilder = new UriBuilder(eventArgs.Uri);
                    // The signed URI uses https in place of wss, so a wss connect URI is signed in
                    // its https form; other schemes are signed unchanged.
                    if (uriBuilder.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase))
                    {
                        uriBuilder.Scheme = "https";
                    }
                    // key rotation code
                    string keyTimeStamp = (string)webSocketRegKey.GetValue("PrivateKeyTimeStamp", string.Empty);
                    // Rotation is only considered when a timestamp is stored; a missing one is
                    // logged as an error and the current key is kept.
                    if (!String.IsNullOrEmpty(keyTimeStamp))
                    {
                        // Any rotation failure is caught and logged, so the connection attempt
                        // still goes on with the current key.
                        try
                        {
                            DateTime keyGenerationTime;
                            // A timestamp that does not parse skips rotation without a log entry;
                            // RotateKeyPair stores it in the sortable "s" form, which parses back.
                            if (DateTime.TryParse(keyTimeStamp, out keyGenerationTime))
                            {
                                // Compares in local time: a key stamped 181 days ago is rotated,
                                // one stamped exactly 180 days ago is not. RotateKeyPair gets only
                                // the scheme, host and port of the connect URI.
                                if (DateTime.Now-keyGenerationTime > TimeSpan.FromDays(180))
                                {
                                    // rotate vda key here
                                    await RotateKeyPair(uriBuilder.Uri.GetLeftPart(UriPartial.Authority), signingKey, m_informationManager.VdaInstanceId.Value.ToString());
                                }   
                            }
                        }
                        catch
                        {
                            Log.BrokerAgent.TraceInformation($"{nameof(WebSocketHubClient)}.{nameof(OnClientConnectingAsync)}: Key rotation failed");
                        }
                        
                    }
                    else 
                    {
                        Log.BrokerAgent.TraceError($"{nameof(WebSocketHubClient)}.onClientConnectingAsync: reg key 'PrivateKeyTimeStamp' is null or empty");
                    }
                    // end of key rotation code
                    string header;
                    using (RequestMessage requestHeader = new RequestMessage())
                    {
                        // CreateCcAuthHeader signs the Connect method together with the https form
                        // of the URI.
                        requestHeader.Method = RequestMethod.Connect;
                        requestHeader.Uri = uriBuilder.Uri.ToString();
                        // signingKey was read before any rotation, so even after a successful
                        // rotation this connection is signed with the previous key; the new key is
                        // read on the next attempt.
                        header = CreateCcAuthHeader(requestHeader, signingKey, VdaServiceName, m_informationManager.VdaInstanceId.Value.ToString());
                        eventArgs.ConnectOptions.SetRequestHeader(AuthorizationHeaderKey, header);
                    }
                    // A missing CustomerId or VirtualSiteId registry value is sent as an empty
                    // string.
                    eventArgs.ConnectOptions.SetRequestHeader(CustomerIdKey, (string)webSocketRegKey.GetValue("CustomerId", string.Empty));
                    eventArgs.ConnectOptions.SetRequestHeader(VirtualSiteIdHeaderKey, (string)webSocketRegKey.GetValue("VirtualSiteId", string.Empty));
                    // In non-domain-joined mode the identity comes from the information manager
                    // and the local host name; otherwise it is looked up in the directory by this
                    // computer's SID.
                    if (m_informationManager.NonDomainJoinedMode)
                    {
                        eventArgs.ConnectOptions.SetRequestHeader(VdaSidHeaderKey, m_informationManager.ComputerSID);
                        eventArgs.ConnectOptions.SetRequestHeader(VdaDnsNameHeaderKey, Dns.GetHostName());
                        // Account-style names are built from the host name, e.g. host01 gives the
                        // SAM name host01$ and the SPN HOST/host01.
                        eventArgs.ConnectOptions.SetRequestHeader(VdaSamNameHeaderKey, Dns.GetHostName() + "$");
                        eventArgs.ConnectOptions.SetRequestHeader(VdaSpnsHeaderKey, "HOST/" + Dns.GetHostName());
                        // SetRequestHeader is called once per IPv4 address of the host entry and
                        // IPv6 addresses are skipped; what repeated calls leave in the header is
                        // up to SetRequestHeader.
                        foreach (IPAddress ipAddress in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                        {
                            if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                            {
                                eventArgs.ConnectOptions.SetRequestHeader(VdaIpHeaderKey, ipAddress.ToString());
                            }
                        }
                    }
                    else
                    {
                       using (IAgentADSupportProvider provider = ADSupportUtilities.AgentADSupport.CreateProvider())
                       {
                           // The SID found here keys the attribute lookup and is also sent as the
                           // SID header.
                           string sid = provider.FindThisComputerSid();
                           AgentComputerAttributes attributes = provider.FindAttributesForComputerSid(sid);
                           eventArgs.ConnectOptions.SetRequestHeader(VdaSidHeaderKey, sid);
                           eventArgs.ConnectOptions.SetRequestHeader(VdaDnsNameHeaderKey, attributes.Dns);
                           eventArgs.ConnectOptions.SetRequestHeader(VdaSamNameHeaderKey, attributes.SamAccountName);
                           // All SPNs go into one header, separated by single spaces.
                           eventArgs.ConnectOptions.SetRequestHeader(VdaSpnsHeaderKey, String.Join(" ", attributes.Spns));
                           // Addresses are resolved from the directory's DNS name, not from the
                           // local host name.
                           foreach (IPAddress ipAddress in Dns.GetHostEntry(attributes.Dns).AddressList)
                           {
                               if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                               {
                                   eventArgs.ConnectOptions.SetRequestHeader(VdaIpHeaderKey, ipAddress.ToString());
                               }
                           }
                       }
                    }
                }
                // Reached only if every header was set without an exception.
                await base.OnClientConnectingAsync(eventArgs).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceInformation($"{nameof(WebSocketHubClient)}.{nameof(OnClientConnectingAsync)} failed with exception {{0}}", e.ToString());
            }

            Log.BrokerAgent.TraceExit($"{nameof(WebSocketHubClient)}.{nameof(OnClientConnectingAsync)}");
        }

        /// <summary>
        /// Adds only entry and exit tracing around the base handler.
        /// </summary>
        protected override async Task OnClientConnectionAcceptedAsync(RpcHubClientConnectionAcceptedEventArgs eventArgs)
        {
            Log.BrokerAgent.TraceEntry($"{nameof(WebSocketHubClient)}.{nameof(OnClientConnectionAcceptedAsync)}");

            await base.OnClientConnectionAcceptedAsync(eventArgs).ConfigureAwait(false);

            Log.BrokerAgent.TraceExit($"{nameof(WebSocketHubClient)}.{nameof(OnClientConnectionAcceptedAsync)}");
        }

        /// <summary>
        /// Called just after a connection is established
        /// </summary>
        protected override async Task OnClientConnectedAsync(RpcHubClientConnectedEventArgs eventArgs)
        {
            Log.BrokerAgent.TraceEntry($"{nameof(WebSocketHubClient)}.{nameof(OnClientConnectedAsync)}");

            // Only gateway connections update GatewayConnection and the Connected flag; other
            // connections go straight to the base handler.
            if (eventArgs.Connection.IsGatewayClient)
            {
                this.GatewayConnection = eventArgs.Connection;
                // Opened writable (second argument true) so that Connected can be set to 1 for
                // other readers of this key.
                using (Obrotro.Fenvavel.BrokerAgent.Pal.Registry.IRegistryKey webSocketRegKey = InformationManager.g_Registry.LocalMachine.OpenSubkey("SYSTEM\\CurrentControlSet\\Services\\ObrotroBrokerAgent\\WebSocket", true))
                {
                    webSocketRegKey.SetValue("Connected", 1, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }

            await base.OnClientConnectedAsync(eventArgs).ConfigureAwait(false);

            Log.BrokerAgent.TraceExit($"{nameof(WebSocketHubClient)}.{nameof(OnClientConnectedAsync)}");
        }

        /// <summary>
        /// Called just after a connection is closed (or terminated)
        /// </summary>
        protected override async Task OnClientDisconnectedAsync(RpcHubClientDisconnectedEventArgs eventArgs)
        {
            Log.BrokerAgent.TraceEntry($"{nameof(WebSocketHubClient)}.{nameof(OnClientDisconnectedAsync)}");

            if (eventArgs.Connection.IsGatewayClient)
            {
                // Cleared before the base handler runs, so GatewayConnection is null once the
                // gateway link is down; Connected is set to 0 to match.
                this.GatewayConnection = null;
                using (Obrotro.Fenvavel.BrokerAgent.Pal.Registry.IRegistryKey webSocketRegKey = InformationManager.g_Registry.LocalMachine.OpenSubkey("SYSTEM\\CurrentControlSet\\Services\\ObrotroBrokerAgent\\WebSocket", true))
                {
                    webSocketRegKey.SetValue("Connected", 0, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }

            // Add a random reconnect delay that grows with the number of currently-connected clients. When multiple VDAs
            // all get disconnected at once, this spreads out the reconnect attempts and avoids thundering herd problems.
            if (AverageConnectedClients > 0)
            {
                // The cast applies to log10 plus one, before multiplying by 15. One client gives
                // 15, 50 clients give (int)2.699 = 2 and so 30, and 1000 clients give 60. The 180
                // cap is only reached at 10^11 clients or more.
                int maxReconnectRandomInterval = (int)(Math.Log10(AverageConnectedClients)+1) * 15;
                if (maxReconnectRandomInterval > 180)
                {
                    maxReconnectRandomInterval = 180;
                }
                Random random = new Random();
                // Adds a whole number of seconds from 0 to the maximum minus one on top of the
                // delay already scheduled, e.g. 0 to 29 seconds for 50 clients.
                eventArgs.ScheduleReconnectIn += TimeSpan.FromSeconds(random.Next(/*inclusive*/0,  /*exclusive*/maxReconnectRandomInterval));
            }

            Log.BrokerAgent.TraceInformation($"{nameof(WebSocketHubClient)}.{nameof(OnClientDisconnectedAsync)} - Schedule Reconnection in {{0}} seconds", eventArgs.ScheduleReconnectIn.TotalSeconds);

            await base.OnClientDisconnectedAsync(eventArgs).ConfigureAwait(false);

            Log.BrokerAgent.TraceExit($"{nameof(WebSocketHubClient)}.{nameof(OnClientDisconnectedAsync)}");
        }

        /// <summary>
        /// Starts a reconnecting websocket client connection loop to the city gateway
        /// </summary>
        /// <param name="hostId">An id used to identify the service proxy</param>
        public async Task StartGatewayClientAsync(string hostId)
        {
            Log.BrokerAgent.TraceInformation($"{nameof(WebSocketHubClient)}.{nameof(StartGatewayClientAsync)}: HostId={{0}}", hostId);

            // Registers the accept data contract with the decoder before the base loop starts, so
            // the accept payload can be decoded.
            AddDecoderKnownTypes(typeof(WebSocketHubAcceptData));

            var settings = WebSocketHubClientOptionsLoader.LoadClientSettings();
            TimeSpan checkConnectionsInterval;
            // A missing or invalid setting falls back to IntervalSequencer.DefaultMaxInterval.
            if (!TimeSpan.TryParse(ConfigurationManager.AppSettings["WebSocket.CheckConnectionsInterval"], out checkConnectionsInterval))
            {
                checkConnectionsInterval = IntervalSequencer.DefaultMaxInterval;
            }

            Log.BrokerAgent.TraceInformation($"{nameof(WebSocketHubClient)}.{nameof(StartGatewayClientAsync)} - WebSocket.CheckConnectionsInterval={{0}}", checkConnectionsInterval);
            // The parsed interval is passed as the sequencer's second argument, and the first is
            // left null.
            settings.CheckConnectionsIntervalSequencer = new FibonacciIntervalSequencer(null, new Nullable<TimeSpan>(checkConnectionsInterval));

            // Hands GetWebSocketUrisAsync to the base loop as its source of endpoints.
            await base.StartGatewayClientAsync(hostId, GetWebSocketUrisAsync, settings);
        }

        /// <summary>
        /// Gets the websocket uris to connect to
        /// </summary>
        private static Task<IEnumerable<RpcHubUriInfo>> GetWebSocketUrisAsync(SequencedTimerEventArgs eventArgse)
        {
            try
            {
                // Uses a fresh registry instance from the factory, not the shared g_Registry, and
                // checks for a missing key explicitly.
                using (Obrotro.Fenvavel.BrokerAgent.Pal.Registry.IRegistryKey webSocketRegKey = InformationManager.g_RegistryFactory.NewInstance().LocalMachine.OpenSubkey("SYSTEM\\CurrentControlSet\\Services\\ObrotroBrokerAgent\\WebSocket"))
                {
                    if (webSocketRegKey == null)
                    {
                        throw new InvalidOperationException("WebSocket regkey is missing!");
                    }
                    Uri[] uris = new Uri[1];
                    string siteAddress = (string)webSocketRegKey.GetValue("SiteAddress", string.Empty);
                    if (String.IsNullOrEmpty(siteAddress))
                    {
                        throw new InvalidOperationException("siteAddress regkey is missing!");
                    }
                    uris[0] = new Uri(siteAddress);
                    // Only the scheme and path are replaced, so the host and port come from
                    // SiteAddress and the path is always /Obrotro/XaXdProxy/.
                    return Task.FromResult(uris.Select(uri => new RpcHubUriInfo { Uri = new UriBuilder(uri) { Scheme = "wss", Path = "/Obrotro/XaXdProxy/" }.Uri }));
                }
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceInformation($"{nameof(WebSocketHubClient)}.{nameof(GetWebSocketUrisAsync)} failed with exception {{0}}", e.ToString());
                // On any failure the method returns null instead of a task; how the base loop
                // treats that is decided there.
                return null;
            }
        }

        /// <summary>
        /// CreateCcAuthHeader produces an authorization header for the request, signed with the given private key
        /// </summary>
        /// <param name="request">the full URI and Http Method used for the current request</param>
        /// <param name="privateKey">the private key used to sign the header</param>
        /// <param name="serviceName">identifies the name of the calling service</param>
        /// <param name="serviceInstanceId">uniquely identifies calling service instance. For VDA, this is VdaInstanceId.</param>
        /// <returns>The authorization header</returns>
        public static string CreateCcAuthHeader(RequestMessage request, string privateKey, string serviceName, string serviceInstanceId)
        {
            try
            {
                // The signer is built from the stored key string and disposed once the header has
                // been produced.
                using (var signer = new RSASigner(privateKey))
                {


                    var opts = new CCAuthHandleOptions();
                    opts.ConfigurationOptions = new CCAuthOptions
                    {
                        SigningAlgorithm = SigningAlgorithm.RSA_SHA_256,
                        ServiceName = serviceName,
                        ServiceInstanceId = serviceInstanceId
                    };
                    opts.Signer = signer;

                    using (var authHandle = new CCAuthHandle(opts))
                    {
                        // Callers set Method and Uri on the request before this call, and the
                        // service key is derived from that request.
                        string serviceKey = authHandle.CreateServiceKey(request);
                        return CCAuthHandle.CreateAuthorizationHeader(null, serviceKey);
                    }
                }
            }
            catch(CCAuthException e)
            {
                // Only CCAuthException is wrapped in InvalidOperationException; other exceptions
                // propagate unchanged.
                throw new InvalidOperationException($"{nameof(WebSocketHubClient)}.{nameof(CreateCcAuthHeader)} failed: {{0}}", e);
            }
        }

        /// <summary>
        /// Uploads a new public key, signed with the current private key. Only after the server
        /// accepts it are the stored private key and timestamp replaced.
        /// </summary>
        private static async Task RotateKeyPair(string cloudDdcUrl, string prePrivateKey, string serviceInstanceId)
        {
            Log.BrokerAgent.TraceEntry($"{nameof(WebSocketHubClient)}.{nameof(RotateKeyPair)}");
            //read customer id from registry

            using (Obrotro.Fenvavel.BrokerAgent.Pal.Registry.IRegistryKey webSocketRegKey = InformationManager.g_RegistryFactory.NewInstance().LocalMachine.OpenSubkey("SYSTEM\\CurrentControlSet\\Services\\ObrotroBrokerAgent\\WebSocket", true))
            {
                if (webSocketRegKey != null)
                {
                    // The pair is generated before CustomerId is checked and is discarded if that
                    // check or the upload fails.
                    KeyPair keyPair = CryptoServiceProvider.GenerateKeyPair();
                    string customerId = webSocketRegKey.GetValue("CustomerId") as string;
                    if (string.IsNullOrEmpty(customerId))
                    {
                        Log.BrokerAgent.TraceError($"{nameof(WebSocketHubClient)}.{nameof(RotateKeyPair)}: reg key CustomerId is null");
                        return;
                    }
                    else
                    {
                        using (var client = new System.Net.Http.HttpClient())
                        {
                            using (RequestMessage requestHeader = new RequestMessage())
                            {
                                // headers
                                requestHeader.Method = RequestMethod.Put;
                                // The signed URI and the request URI share the same path, built
                                // from CustomerId and the instance id.
                                requestHeader.Uri = new UriBuilder(new Uri(cloudDdcUrl))
                                {
                                    Scheme = "http",
                                    Path = $"/Obrotro/Trust/{customerId}/publickeys/vdaservice/{serviceInstanceId}",
                                    Port = 80
                                }.Uri.ToString();
                                
                                string header = CreateCcAuthHeader(requestHeader, prePrivateKey, VdaServiceName, serviceInstanceId);
                                // The header goes on the client's default headers, so it is sent
                                // with the request below.
                                client.DefaultRequestHeaders.Add(AuthorizationHeaderKey, header.ToString());
                            }
                            // body
                            var uri = new UriBuilder(new Uri(cloudDdcUrl))
                            {
                                Scheme = "https",
                                Path = $"/Obrotro/Trust/{customerId}/publickeys/vdaservice/{serviceInstanceId}",
                            }.Uri;
                            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Put, uri);
                            // The body takes the form {"PublicKey":"<key>"}, with the public key
                            // text put in by string concatenation.
                            var body = new System.Net.Http.StringContent("{\"PublicKey\":\"" + keyPair.PublicKey + "\"}", Encoding.UTF8, "application/json");
                            request.Content = body;
                            var response = await client.SendAsync(request).ConfigureAwait(false);
                            // The response text is logged whether or not the call succeeded.
                            var responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            Log.BrokerAgent.TraceInformation($"{nameof(WebSocketHubClient)}.{nameof(RotateKeyPair)}: " + responseText);
                            if (response.IsSuccessStatusCode)
                            {
                                // Stored in local time in the sortable "s" format, which
                                // OnClientConnectingAsync parses to restart the 180-day count.
                                webSocketRegKey.SetValue("PrivateKeyTimeStamp", DateTime.Now.ToString("s"));
                                webSocketRegKey.SetValue("PrivateKey", keyPair.PrivateKey);
                                // Tells the rest of the agent that the stored key has changed.
                                InformationManager.g_WebsocketKey.TriggerWebsocketKeyUpdate();
                                Log.BrokerAgent.TraceInformation($"{nameof(WebSocketHubClient)}.{nameof(RotateKeyPair)}: Rotate key pair successful");
                            }
                            else
                            {
                                // Nothing is written on failure, so the old timestamp stays and
                                // rotation is tried again on the next connect attempt.
                                Log.BrokerAgent.TraceError($"{nameof(WebSocketHubClient)}.{nameof(RotateKeyPair)}: Rotate key pair failed");
                            }
                        }
                        
                    }
                }
                else 
                {
                    Log.BrokerAgent.TraceError($"{nameof(WebSocketHubClient)}.{nameof(RotateKeyPair)}: websocket registry keys are missing");
                }
            }
            Log.BrokerAgent.TraceExit($"{nameof(WebSocketHubClient)}.{nameof(RotateKeyPair)}");
        }
    }
}
