// Stand-in for the cloud gateway that the agent reaches in websocket mode (001 WebSocketHubClient:
// wss://<SiteAddress>/Obrotro/XaXdProxy/, a gateway client of an RpcHub). It is 007's own RpcHubServer
// in gateway mode on a loopback port, behind stunnel (Debian's stunnel4) holding this machine's
// certificate. It checks the connect's Authorization (CCAuth service key) against the public half of
// the key that stubs/setup-hosts.sh --websocket wrote, serves the four controller contracts of 009
// with the relay stand-in's decisions (Controller.cs: refused methods, site, tickets, key checks),
// records one line per call, and after an accepted Register queries the agent's sessions through the
// hub as a controller does. Written from the agent's client code; not the product's gateway.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using Google.Protobuf;
using Obrotro.CloudServices.Security.Cryptography;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.Fenvavel.Protocol.Worker;
using Reply = Obrotro.Fenvavel.Protocol.Controller.Reply;
using Obrotro.Networking.WebSocket.Hub;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Stubs
{
    public static class Gateway
    {
        /// <summary>The path the agent's URL always has (WebSocketHubClient.GetWebSocketUrisAsync).</summary>
        private const string HubPath = "/Obrotro/XaXdProxy/";
        private static Options O;
        private static string s_Url;
        private static string s_PublicKey;

        /// <summary>obrotro-standin gateway: TLS on host:port, the hub on 127.0.0.1:port+1, its peer listener on port+2.</summary>
        public static void Serve(Options o)
        {
            O = o;
            Controller.Configure(o);
            string host = o.Get("host", Dns.GetHostName());
            int port = int.Parse(o.Get("port", "8443"));
            string dir = Path.Combine(o.State, "gateway");
            s_Url = $"https://{host}:{port}{HubPath}";
            s_PublicKey = File.ReadAllText(o.Get("public-key", Path.Combine(dir, "public.key"))).Trim();

            var server = RpcHubServer.GetServerInstance("gateway");
            server.AddServices(new RpcService<IRegistrar>(new Registrar()), new RpcService<INotifyBroker>(new NotifyBroker()),
                               new RpcService<IDynamicDataSink>(new DynamicDataSink()), new RpcService<ITicketing>(new Ticketing()));
            server.AddProxies(new RpcProxy<IQueryAgent>());
            server.ServerAcceptConnectionAsync += CheckAuthorization;
            server.ServerDisconnectedAsync += e =>
            {
                Net.Record($"Gateway.Disconnected host={e.Connection.HostId}");
                return Task.CompletedTask;
            };
            server.StartServerAsync("gateway", new RpcHubServerOptions { Url = $"http://{host}:{port + 1}{HubPath}", UseJsonEncoding = false, BytesEnabled = true },
                                    RpcHubInterGateway.GetInterGatewayInstance("gateway"), e => Task.FromResult(Enumerable.Empty<RpcHubUriInfo>()),
                                    new RpcHubInterGatewayOptions { Url = $"http://127.0.0.1:{port + 2}/peers/", UseJsonEncoding = false }).Wait();

            // TLS in front: stunnel, killed with this thread (setpriv --pdeathsig), which waits on it.
            string conf = Path.Combine(dir, "stunnel.conf");
            File.WriteAllText(conf, $"foreground = yes\npid =\n[gateway]\naccept = {host}:{port}\nconnect = {host}:{port + 1}\n"
                                    + $"cert = {Path.Combine(dir, "cert.pem")}\nkey = {Path.Combine(dir, "key.pem")}\n");
            var psi = new ProcessStartInfo("setpriv") { RedirectStandardError = true };
            foreach (string a in new[] { "--pdeathsig", "KILL", "--", "stunnel4", conf }) psi.ArgumentList.Add(a);
            using var tls = Process.Start(psi);
            tls.ErrorDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("error", StringComparison.OrdinalIgnoreCase)) Net.Record("stunnel: " + e.Data); };
            tls.BeginErrorReadLine();
            Net.Record("listening on " + s_Url);
            tls.WaitForExit();
            Net.Record("stunnel exited with " + tls.ExitCode);
        }

        /// <summary>obrotro-standin keypair FILE: a new key pair in the agent's form; the public half to FILE, the private half to stdout.</summary>
        public static int KeyPair(Options o)
        {
            KeyPair pair = CryptoServiceProvider.GenerateKeyPair();
            File.WriteAllText(o.Positional.Single(), pair.PublicKey + "\n");
            Console.WriteLine(pair.PrivateKey);
            return 0;
        }

        /// <summary>
        /// The agent signs "CCAuth ServiceKey=header.claims.signature" over the CONNECT of the https
        /// form of the hub's URL (WebSocketHubClient.OnClientConnectingAsync, stubs/Obrotro.CloudServices).
        /// </summary>
        private static Task CheckAuthorization(RpcHubServerAcceptConnectionEventArgs e)
        {
            var headers = e.Context.Request.Headers;
            string reason = null;
            string claims = "";
            try
            {
                string header = headers["Authorization"] ?? "";
                const string prefix = "CCAuth ServiceKey=";
                string[] parts = header.StartsWith(prefix, StringComparison.Ordinal) ? header.Substring(prefix.Length).Split('.') : new string[0];
                if (parts.Length != 3) throw new FormatException("no CCAuth service key");
                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(Encoding.UTF8.GetString(Convert.FromBase64String(s_PublicKey)));
                    if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        throw new FormatException("signature does not match the public key");
                }
                claims = Encoding.UTF8.GetString(Base64Url(parts[1]));
                using var doc = JsonDocument.Parse(claims);
                string method = doc.RootElement.GetProperty("mth").GetString();
                string uri = doc.RootElement.GetProperty("uri").GetString();
                if (method != "CONNECT" || uri != s_Url) throw new FormatException($"signed {method} {uri}, not CONNECT {s_Url}");
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
            {
                reason = ex.Message;
            }
            if (reason != null) e.Reject(401, "Unauthorized: " + reason);
            Net.Record($"Gateway.Connect {(reason == null ? "accepted" : "refused")} host={e.HostId} gatewayClient={e.IsGatewayClient} customer={headers["X-Obrotro-CustomerId"]} "
                       + $"site={headers["X-Obrotro-VirtualSiteId"]} sid={headers["X-Obrotro-VdaSid"]} dns={headers["X-Obrotro-VdaDnsName"]} {reason ?? claims}");
            return Task.CompletedTask;
        }

        private static byte[] Base64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        private static int Heartbeat => int.Parse(O.Get("heartbeat", "60000"));

        /// <summary>Requests as JSON, with their IPAddress members (LogonRequest, ReconnectRequest) as text.</summary>
        private static readonly JsonSerializerOptions RequestJson = new JsonSerializerOptions { Converters = { new IPAddressText() } };

        private sealed class IPAddressText : System.Text.Json.Serialization.JsonConverter<IPAddress>
        {
            public override IPAddress Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => IPAddress.Parse(reader.GetString());
            public override void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
        }

        /// <summary>One line per call, as the relay stand-in records them: Interface.Method, accepted/refused, key fields, the request.</summary>
        private static bool Call(string contract, string method, object request, Func<bool, string> summary)
        {
            bool refuse = Controller.IsRefused(method);
            string json;
            try { json = JsonSerializer.Serialize(request, request?.GetType() ?? typeof(object), RequestJson); }
            catch (Exception e) when (e is NotSupportedException || e is InvalidOperationException || e is JsonException) { json = "{}"; }
            Net.Record($"{contract}.{method} {(refuse ? "refused" : "accepted")} {summary(refuse)} {json}");
            return refuse;
        }

        /// <summary>The controller's first question to a newly registered agent, on the connection it came in on.</summary>
        private static void QueryAllSessions(RpcHubConnection connection)
        {
            Task.Run(async () =>
            {
                await Task.Delay(500);
                try
                {
                    QueryAllSessionsReply reply = connection.GetChannel<IQueryAgent>().QueryAllSessions(new QueryAllSessionsRequest());
                    Net.Record($"IQueryAgent.QueryAllSessions answered result={reply?.QueryResult} sequence={reply?.SequenceNumber} sessions={reply?.SessionData?.Count ?? 0}");
                }
                catch (Exception e)
                {
                    Net.Record("IQueryAgent.QueryAllSessions failed " + e.Message);
                }
            });
        }

        private sealed class Registrar : IRegistrar
        {
            public Reply Probe(RegisterRequest request) => Answer("Probe", request);

            public Reply Register(RegisterRequest request)
            {
                Reply reply = Answer("Register", request);
                var connection = RpcHubConnection.FromRpc(RpcRequestContext.Current.Connection);
                if (reply.Result && connection != null) QueryAllSessions(connection);
                return reply;
            }

            private static Reply Answer(string method, RegisterRequest r)
            {
                bool refuse = Call("IRegistrar", method, r, _ => $"id={r.Id} reason={r.Reason} capabilities={string.Join(",", r.WorkerCapabilities ?? new List<string>())}");
                // The controller's own services, at the gateway's address (over the hub the agent
                // reaches them through its one gateway connection).
                string controllerBase = s_Url.Replace("https:", "wss:");
                return new Reply
                {
                    Result = !refuse,
                    HeartbeatPeriod = Heartbeat,
                    RejectionCode = refuse ? "RefusedByController" : null,
                    CredentialSecurityVersion = r.CredentialSecurityVersion,
                    SiteGuid = Controller.SiteGuid(),
                    RegistrationResult = refuse ? "Refused" : "Registered",
                    Services = new[] { "ITicketing", "INotifyBroker", "IDynamicDataSink" }
                        .Select(c => new ServiceReference { Endpoints = new List<Obrotro.Fenvavel.Protocol.Cbp.EndpointReference> { new Obrotro.Fenvavel.Protocol.Cbp.EndpointReference { Address = controllerBase + c, Contract = c } } })
                        .ToList(),
                    ControllerCapabilities = (r.WorkerCapabilities ?? new List<string>()).Intersect(O.Get("cbp", "CBPv1_5").Split(','), StringComparer.OrdinalIgnoreCase).ToList(),
                    RegistrationServices = (r.Services ?? new List<ServiceReference>()).SelectMany(s => s.Endpoints ?? new List<Obrotro.Fenvavel.Protocol.Cbp.EndpointReference>()).Select(ep => ep.Contract).ToList(),
                };
            }

            public Reply Register2(RegisterRequest2 request) => throw new NotSupportedException("Register2: the agent does not call it");

            public Reply Ping(string id)
            {
                bool refuse = Call("IRegistrar", "Ping", id, _ => $"id={id}");
                return new Reply { Result = !refuse, HeartbeatPeriod = Heartbeat, SiteGuid = Controller.SiteGuid() };
            }

            public void Deregister(DeregisterRequest r)
            {
                Call("IRegistrar", "Deregister", r, _ => $"id={r.Id} reason={r.Reason}");
            }

            public Ping2Reply Ping2(Ping2Request r)
            {
                bool refuse = Call("IRegistrar", "Ping2", r, _ => $"worker={r.WorkerId} state={r.WorkerState} load={string.Join(",", (r.Load ?? new List<LoadRuleIndex>()).Select(l => l.RuleName + ":" + l.Load))} sessions={r.SessionIdleTimes?.Count ?? 0}");
                var reply = new Ping2Reply
                {
                    Result = !refuse,
                    MinHeartbeatPeriod = Heartbeat / 4,
                    MaxHeartbeatPeriod = Heartbeat,
                    UpdateThreshold = int.Parse(O.Get("update-threshold", "500")),
                };
                var kv = r.KeyValidationRequest;
                if (kv != null)
                {
                    // The relay's check against the keys RegisterKey stored.
                    var result = Controller.ValidateKey(new Obrotro.Fenvavel.LegacyCbp.CBPTypes.KeyValidationRequest { InstanceId = kv.InstanceId ?? "", PublicKeyHash = ByteString.CopyFrom(kv.PublicKeyHash ?? new byte[0]) });
                    reply.KeyValidationResult = new KeyValidationResult { Result = Null(result.Result), FailureReason = Null(result.FailureReason) };
                }
                return reply;
            }

            public KeyRegistrationReply RegisterKey(KeyRegistrationRequest request) => throw new NotSupportedException("RegisterKey: not served by the gateway stand-in");

            public GctRegistrationReply RegisterGct(GctRegistrationRequest request) => throw new NotSupportedException("RegisterGct: not served by the gateway stand-in");

            public KeySignReply SignKey(KeySignRequest request) => throw new NotSupportedException("SignKey: not served by the gateway stand-in");

            private static string Null(string s) => s == "STRING_NULL" ? null : s;
        }

        private sealed class NotifyBroker : INotifyBroker
        {
            /// <summary>Each request carries the session key; the reply only says accepted or not.</summary>
            private static NotifyBrokerReply Note(string method, object request)
            {
                object key = request?.GetType().GetProperty("SessionKey")?.GetValue(request);
                object user = request?.GetType().GetProperty("UserSid")?.GetValue(request);
                return new NotifyBrokerReply { Result = !Call("INotifyBroker", method, request, _ => $"sessionKey={key} user={user}") };
            }

            public NotifyBrokerReply Logon(LogonRequest request) => Note("Logon", request);
            public NotifyBrokerReply Logon2(LogonRequest2 request) => Note("Logon2", request);
            public NotifyBrokerReply LogonComplete(LogonCompleteRequest request) => Note("LogonComplete", request);
            public NotifyBrokerReply Disconnect(DisconnectRequest request) => Note("Disconnect", request);
            public NotifyBrokerReply Reconnect(ReconnectRequest request) => Note("Reconnect", request);
            public NotifyBrokerReply Reconnect2(ReconnectRequest2 request) => Note("Reconnect2", request);
            public NotifyBrokerReply PreLogoff(PreLogoffRequest request) => Note("PreLogoff", request);
            public NotifyBrokerReply Terminated(TerminatedRequest request) => Note("Terminated", request);
            public NotifyBrokerReply AppChange(AppChangeRequest request) => Note("AppChange", request);
            public NotifyBrokerReply UserNotify(UserNotifyRequest request) => Note("UserNotify", request);
            public NotifyBrokerReply UserNotify2(UserNotifyRequest2 request) => Note("UserNotify2", request);
        }

        private sealed class DynamicDataSink : IDynamicDataSink
        {
            public NotifyReply Notify(NotifyRequest r)
            {
                bool refuse = Call("IDynamicDataSink", "Notify", r, _ => $"query={r.QueryId} time={r.TimeStamp} properties={string.Join(",", (r.Properties ?? new List<KeyValuePair<string, string>>()).Select(p => p.Key + "=" + p.Value))}");
                return new NotifyReply(refuse, int.Parse(O.Get("keepalive", "300")));
            }
        }

        private sealed class Ticketing : ITicketing
        {
            /// <summary>Resolves the ticket that "send ILaunch.PrepareSession" issued, as the relay does.</summary>
            public ValidateReply Validate(ValidateRequest r)
            {
                Dictionary<string, string> ticket = null;
                bool refuse = Call("ITicketing", "Validate", r, refused =>
                {
                    ticket = Controller.TakeTicket(r.Ticket?.Data, r.LaunchToken);
                    return $"ticket={(ticket == null ? "unknown" : "known")} sessionKey={r.SessionKey} client={r.ClaimedSessionInformation?.ClientName}";
                });
                if (refuse || ticket == null) return new ValidateReply { ValidateResult = ValidateResult.Deny };
                string app = ticket.GetValueOrDefault("app", "");
                return new ValidateReply
                {
                    ValidateResult = ValidateResult.Allow,
                    Credentials = new Credentials { Name = ticket.GetValueOrDefault("user", ""), Domain = ticket.GetValueOrDefault("domain", ""), Password = ticket.GetValueOrDefault("password", "") },
                    Settings = Settings(ticket.GetValueOrDefault("sid", ""), app),
                    RequestType = app.Length > 0 ? ValidateReply.RequestTypeAppSession : ValidateReply.RequestTypeDesktopSession,
                };
            }

            /// <summary>The TicketResolveSettings the agent reads (what 002 ProxyTicketing makes of the relay's settings).</summary>
            private static XmlElement Settings(string userSid, string app)
            {
                const string ns = "TicketResolveSettings.xsd";
                var doc = new XmlDocument();
                XmlElement root = doc.CreateElement("TicketResolveSettings", ns);
                doc.AppendChild(root);
                XmlElement Add(XmlElement parent, string name, string text = null)
                {
                    XmlElement element = doc.CreateElement(name, ns);
                    if (text != null) element.InnerText = text;
                    parent.AppendChild(element);
                    return element;
                }
                XmlElement licensing = Add(root, "LicensingResult");
                Add(licensing, "Result", "true");
                Add(licensing, "AnnoyanceProfile", "None");
                Add(root, "EncryptionLevel", "Basic");
                Add(Add(root, "SessionSettings"), "Config");
                XmlElement policy = Add(root, "PolicyInputValues");
                Add(policy, "BrokeringUserSid", userSid);
                Add(policy, "DesktopTypeUUID", Controller.SiteGuid().ToString());
                Add(policy, "DesktopKind", app.Length > 0 ? "Shared" : "Private");
                Add(policy, "DesktopTags");
                return root;
            }

            public ValidateAppReply ValidateApp(ValidateAppRequest request) => throw new NotSupportedException("ValidateApp: not served by the gateway stand-in");
            public GetIconsReply GetIcons(GetIconsRequest request) => throw new NotSupportedException("GetIcons: not served by the gateway stand-in");
            public GetResourceDetailsReply GetResourceDetails(GetResourceDetailsRequest request) => throw new NotSupportedException("GetResourceDetails: not served by the gateway stand-in");
            public GetServiceDetailsReply GetServiceDetails(GetServiceDetailsRequest request) => throw new NotSupportedException("GetServiceDetails: not served by the gateway stand-in");
            public ReversePrepareSessionReply ReversePrepareSession(ReversePrepareSessionRequest request) => throw new NotSupportedException("ReversePrepareSession: not served by the gateway stand-in");
            public ForwardCallToRootOfTrustReply ForwardCallToRootOfTrust(ForwardCallToRootOfTrustRequest request) => throw new NotSupportedException("ForwardCallToRootOfTrust: not served by the gateway stand-in");
        }
    }
}
