// Stand-in for the controller behind /var/xdl/.cbpcontroller: answers each ToControllerMessage the
// agent sends (002 LegacyCbp/Proxy*.cs) from the request's own content, records one line per call,
// and refuses the methods it is told to (--refuse, --refuse-register, or names in <socket>.refuse).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Google.Protobuf;
using Obrotro.Fenvavel.LegacyCbp.CBPTypes;
using Guid = Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid;

namespace Obrotro.Stubs
{
    public static class Controller
    {
        /// <summary>ProtobufCommon.STRING_NULL: the agent's marker for a null string.</summary>
        private const string StringNull = "STRING_NULL";
        private static Options O;
        private static HashSet<string> s_Refused;
        private static string s_RefuseFile;

        public static void Serve(Options o)
        {
            Net.Listen(Configure(o), Handle);
        }

        /// <summary>Takes the options and what to refuse (the gateway stand-in decides with them too); returns the relay's socket.</summary>
        public static string Configure(Options o)
        {
            O = o;
            string path = o.Get("socket", "/var/xdl/.cbpcontroller");
            s_Refused = new HashSet<string>(o.Get("refuse", "").Split(',', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            if (o.Has("refuse-register")) s_Refused.Add("Register");
            s_RefuseFile = path + ".refuse";
            return path;
        }

        /// <summary>One request per connection: a framed ToControllerMessage in, the bare reply out.</summary>
        private static void Handle(Socket s)
        {
            var message = ToControllerMessage.Parser.ParseFrom(Net.ReadFrame(s));
            string method = Name(message.Method);
            bool refuse = IsRefused(method);
            IMessage request;
            string summary;
            IMessage reply = Answer(message.Method, message.Data, refuse, out request, out summary);
            Net.Record($"{Name(message.Interface)}.{method} {(refuse ? "refused" : "accepted")} {summary} {JsonFormatter.Default.Format(request)}");
            Net.WriteFrame(s, reply.ToByteArray());
        }

        public static bool IsRefused(string method)
        {
            var names = new HashSet<string>(s_Refused, StringComparer.OrdinalIgnoreCase);
            if (File.Exists(s_RefuseFile))
                names.UnionWith(File.ReadAllLines(s_RefuseFile).Select(l => l.Trim()).Where(l => l.Length > 0));
            return names.Contains(method) || names.Contains("all");
        }

        public static string Name(Enum value) =>
            value.GetType().GetField(value.ToString())?.GetCustomAttributes(typeof(Google.Protobuf.Reflection.OriginalNameAttribute), false)
                .Cast<Google.Protobuf.Reflection.OriginalNameAttribute>().FirstOrDefault()?.Name ?? value.ToString();

        private static IMessage Answer(ControllerMethod method, ByteString data, bool refuse, out IMessage request, out string summary)
        {
            int heartbeat = int.Parse(O.Get("heartbeat", "60000"));
            switch (method)
            {
                case ControllerMethod.Register:
                case ControllerMethod.Probe:
                {
                    var r = RegisterRequest.Parser.ParseFrom(data);
                    request = r;
                    summary = $"id={r.Id} reason={r.RegisterReason} endpoint={r.Endpoint?.Address} ip={r.IpAddress}";
                    // The controller speaks the CBP versions it supports (--cbp, default CBPv1_5) that the
                    // worker offers, and, since it answers RegisterKey and SignKey, supports key pairs; in its
                    // reply and in the settings it hands out with it.
                    var capabilities = r.WorkerCapabilites.Intersect(O.Get("cbp", "CBPv1_5").Split(','), StringComparer.OrdinalIgnoreCase).Append("SupportsHelloRegisterKeyPair").ToList();
                    var reply = new Reply
                    {
                        Result = !refuse,
                        HeartbeatPeriod = heartbeat,
                        RejectionCode = refuse ? "RefusedByController" : StringNull,
                        CredentialSecurityVersion = r.CredentialSecurityVersion,
                        SiteGuid = new Guid { Value = SiteGuid().ToString() },
                        RegistrationResult = refuse ? "Refused" : "Registered",
                        SetRequest = Settings(r.Endpoint?.Address, capabilities),
                    };
                    // The controller's own services, at the registrar's address, for the agent's
                    // ticketing and notification channels (002 JavaProxy.AttemptConnection).
                    string controllerBase = (r.Endpoint?.Address ?? "http://localhost/Obrotro/FenvavelController/IRegistrar").Replace("/IRegistrar", "/");
                    foreach (string contract in new[] { "ITicketing", "INotifyBroker", "IDynamicDataSink" })
                    {
                        reply.Services.Add(Service(controllerBase, contract));
                    }
                    reply.ControllerCapabilities.AddRange(capabilities);
                    reply.RegistrationServices.AddRange(r.Services.SelectMany(sr => sr.Endpoints).Select(e => e.Contract));
                    // A moment after accepting, the controller asks for the worker's sessions, which makes it hard registered.
                    if (method == ControllerMethod.Register && !refuse)
                        new System.Threading.Thread(QuerySessionsAfterRegister) { IsBackground = true }.Start();
                    return reply;
                }
                case ControllerMethod.Ping:
                {
                    var r = PingRequest.Parser.ParseFrom(data);
                    request = r;
                    summary = $"id={r.Id}";
                    return new Reply { Result = !refuse, HeartbeatPeriod = heartbeat, RejectionCode = StringNull, SiteGuid = new Guid { Value = SiteGuid().ToString() }, SetRequest = new SetRequest(), RegistrationResult = StringNull };
                }
                case ControllerMethod.Ping2:
                {
                    var r = Ping2Request.Parser.ParseFrom(data);
                    request = r;
                    summary = $"worker={r.WorkerId} state={r.WorkerState} load={string.Join(",", r.Load.Select(l => l.RuleName + ":" + l.Load))} sessions={r.SessionIdleTimes.Count}";
                    return new Ping2Reply
                    {
                        Result = !refuse,
                        MinHeartbeatPeriod = heartbeat / 4,
                        MaxHeartbeatPeriod = heartbeat,
                        UpdateThreshold = int.Parse(O.Get("update-threshold", "500")),
                        KeyValidationResult = ValidateKey(r.KeyValidationRequest),
                    };
                }
                case ControllerMethod.Deregister:
                {
                    var r = DeregisterRequest.Parser.ParseFrom(data);
                    request = r;
                    summary = $"id={r.Id} reason={r.DeregisterReason}";
                    return new Reply { Result = !refuse, RejectionCode = StringNull, SiteGuid = new Guid { Value = SiteGuid().ToString() }, SetRequest = new SetRequest(), RegistrationResult = StringNull };
                }
                case ControllerMethod.RegisterKey:
                {
                    var r = KeyRegistrationRequest.Parser.ParseFrom(data);
                    request = r;
                    summary = $"worker={r.WorkerId} instance={r.InstanceId} rotationDue={r.RotationDue}";
                    if (!refuse && r.InstanceId.Length > 0)
                        StateFile("keys", Safe(r.InstanceId), r.PublicKey);
                    return new KeyRegistrationReply { Result = refuse ? "TrustError" : "Successful", FailureReason = refuse ? "refused by stand-in" : StringNull };
                }
                case ControllerMethod.RegisterGct:
                {
                    var r = GctRegistrationRequest.Parser.ParseFrom(data);
                    request = r;
                    summary = $"worker={r.WorkerId} instance={r.InstanceId} url={r.CvadControlPlaneUrl}";
                    // The token names the worker and instance that asked for it.
                    string gct = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{r.WorkerId}:{r.InstanceId}:{r.CvadControlPlaneUrl}"));
                    return new GctRegistrationReply { Result = refuse ? "ExternalError" : "Successful", Gct = refuse ? StringNull : gct, FailureReason = refuse ? "refused by stand-in" : StringNull };
                }
                case ControllerMethod.SignKey:
                {
                    var r = KeySignRequest.Parser.ParseFrom(data);
                    request = r;
                    summary = $"worker={r.WorkerId} instance={r.InstanceId}";
                    string key = ReadState("keys", Safe(r.InstanceId));
                    bool ok = !refuse && key != null;
                    string signed = ok ? Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(key + r.Signature))) : StringNull;
                    return new KeySignReply { Result = ok ? "Successful" : "ExternalError", SignedKey = signed, FailureReason = ok ? StringNull : (refuse ? "refused by stand-in" : "no key registered for instance") };
                }
                case ControllerMethod.Validate:
                {
                    var r = ValidateRequest.Parser.ParseFrom(data);
                    request = r;
                    var ticket = TakeTicket(r.Ticket?.Data, r.LaunchToken);
                    summary = $"ticket={(ticket == null ? "unknown" : "known")} sessionKey={r.SessionKey?.Value} client={r.ClaimedSessionInformation?.ClientName}";
                    if (refuse || ticket == null)
                        return new ValidateReply { ValidateResult = ValidateResult.Deny, RequestType = StringNull };
                    string app = ticket.GetValueOrDefault("app", "");
                    var settings = new ValidateReplySettings
                    {
                        IsBrokered = true,
                        BrokeringUserSid = ticket.GetValueOrDefault("sid", StringNull),
                        AnnoyanceProfile = "None",
                        DesktopTypeUUID = SiteGuid().ToString(),
                        DesktopKind = app.Length > 0 ? "Shared" : "Private",
                        EncryptionLevel = "Basic",
                    };
                    return new ValidateReply
                    {
                        ValidateResult = ValidateResult.Allow,
                        Credentials = new Credentials { Name = ticket.GetValueOrDefault("user", ""), Domain = ticket.GetValueOrDefault("domain", ""), Password = ticket.GetValueOrDefault("password", "") },
                        Settings = settings,
                        RequestType = app.Length > 0 ? "AppSession" : "DesktopSession",
                    };
                }
                case ControllerMethod.ValidateApp:
                {
                    var r = ValidateAppRequest.Parser.ParseFrom(data);
                    request = r;
                    var app = refuse ? null : FindApp(r.BrowserName);
                    summary = $"app={r.BrowserName} found={app != null}";
                    return app == null
                        ? new ValidateAppReply { ValidateAppResult = "Deny" }
                        : new ValidateAppReply { ValidateAppResult = "Allow", AppLaunchInfo = new AppLaunchInfo { DisplayName = app.DisplayName, CommandLineExecutable = app.CommandLineExecutable, CommandLineArguments = app.CommandLineArguments, WorkingDirectory = app.WorkingDirectory, CpuPriorityLevel = app.CpuPriorityLevel } };
                }
                case ControllerMethod.GetResourceDetails:
                {
                    var r = GetResourceDetailsRequest.Parser.ParseFrom(data);
                    request = r;
                    var app = refuse ? null : FindApp(r.BrowserName);
                    summary = $"app={r.BrowserName} found={app != null}";
                    return app == null ? new GetResourceDetailsReply { ResourceType = StringNull } : new GetResourceDetailsReply { ResourceType = "Application", AppDetails = app };
                }
                case ControllerMethod.GetIcons:
                {
                    var r = GetIconsRequest.Parser.ParseFrom(data);
                    request = r;
                    var reply = new GetIconsReply();
                    foreach (int id in refuse ? Enumerable.Empty<int>() : r.IconsToFetch.Distinct())
                    {
                        string file = Directory.Exists(Path.Combine(O.State, "icons")) ? Directory.GetFiles(Path.Combine(O.State, "icons"), id + ".*").FirstOrDefault() : null;
                        if (file != null) reply.Icons[id] = ByteString.CopyFrom(File.ReadAllBytes(file));
                    }
                    summary = $"asked={string.Join(",", r.IconsToFetch)} found={string.Join(",", reply.Icons.Keys)}";
                    return reply;
                }
                case ControllerMethod.Notify:
                {
                    var r = NotifyRequest.Parser.ParseFrom(data);
                    request = r;
                    summary = $"query={r.QueryId} time={r.TimeStamp} properties={string.Join(",", r.Properties.Select(p => p.Key + "=" + p.Value))}";
                    return new NotifyReply { CancelRegistration = refuse, KeepAlivePeriod = int.Parse(O.Get("keepalive", "300")) };
                }
                default:
                {
                    // INotifyBroker: each request carries the session key; the reply only says accepted or not.
                    request = NotifyBrokerRequest(method, data);
                    var key = request.Descriptor.FindFieldByName("SessionKey")?.Accessor.GetValue(request) as Guid;
                    var user = request.Descriptor.FindFieldByName("UserSid")?.Accessor.GetValue(request) as string;
                    summary = $"sessionKey={key?.Value} user={user}";
                    return new NotifyBrokerReply { Result = !refuse };
                }
            }
        }

        private static IMessage NotifyBrokerRequest(ControllerMethod method, ByteString data)
        {
            switch (method)
            {
                case ControllerMethod.Logon: case ControllerMethod.Logon2: return LogonRequest.Parser.ParseFrom(data);
                case ControllerMethod.LogonComplete: return LogonCompleteRequest.Parser.ParseFrom(data);
                case ControllerMethod.DisconnectController: return DisconnectRequest.Parser.ParseFrom(data);
                case ControllerMethod.Reconnect: case ControllerMethod.Reconnect2: return ReconnectRequest.Parser.ParseFrom(data);
                case ControllerMethod.PreLogoff: return PreLogoffRequest.Parser.ParseFrom(data);
                case ControllerMethod.Terminated: return TerminatedRequest.Parser.ParseFrom(data);
                case ControllerMethod.AppChange: return AppChangeRequest.Parser.ParseFrom(data);
                case ControllerMethod.UserNotify: return UserNotifyRequest.Parser.ParseFrom(data);
                case ControllerMethod.UserNotify2: return UserNotifyRequest2.Parser.ParseFrom(data);
                default: throw new ArgumentException("unknown controller method " + method);
            }
        }

        /// <summary>The settings the controller hands out at registration and with Configuration.Set.</summary>
        public static SetRequest Settings(string controllerAddress, IEnumerable<string> capabilities)
        {
            string controller = Uri.TryCreate(controllerAddress ?? "", UriKind.Absolute, out var uri) ? uri.Host : "localhost";
            var ws = new WorkerSettings
            {
                ProductEdition = Opt("edition", "PLT"),
                ProductLicenseName = Opt("license-name", "StandIn"),
                LicensingModel = Opt("licensing-model", "UserDevice"),
                LicenseBurnInDate = Opt("license-burn-in", System.DateTime.UtcNow.ToString("yyyy.MMdd")),
                // No licence is vouched for: the stand-in reports none.
                HasValidLicense = false,
                LicenseServerName = Opt("license-server", "localhost"),
                LicenseServerPort = int.Parse(Opt("license-port", "27000")),
                DesktopTypeUuid = new Guid { Value = SiteGuid().ToString() },
                DesktopKind = Opt("desktop-kind", "Shared"),
                DesktopGroupName = Opt("desktop-group", "StandInGroup"),
                DesktopGroupId = Opt("desktop-group-id", "1"),
                FarmName = Opt("farm", "StandInSite"),
                FarmId = SiteGuid().ToString(),
                BrokerVersion = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.Version { Major = 7, Minor = 0 },
                DesktopCatalogName = Opt("catalog", "StandInCatalog"),
                DesktopCatalogId = "1",
                HypervisorConnectionName = StringNull,
                HypervisorConnectionId = StringNull,
                AssignmentType = Opt("assignment", "Shared"),
                LogonType = Opt("logon-type", "ActiveDirectory"),
                RoTPublicKeys = new RoTPublicKeys { PublicKeys = StringNull },
            };
            ws.Controllers.Add(controller);
            ws.DefinedFeatures.AddRange(Opt("features", "").Split(',', StringSplitOptions.RemoveEmptyEntries));
            ws.EnabledFeatures.AddRange(ws.DefinedFeatures);
            var set = new SetRequest { WorkerSettings = ws, SiteInformation = new SiteInformation { CustomerId = Opt("customer-id", "StandInCustomer"), SiteAddress = controller, VirtualSiteId = Opt("virtual-site-id", SiteGuid().ToString()) } };
            set.ControllerCapabilities.AddRange(capabilities);
            return set;
        }

        /// <summary>IQueryAgent.QueryAllSessions to the worker socket, recorded like the calls the controller gets.</summary>
        private static void QuerySessionsAfterRegister()
        {
            System.Threading.Thread.Sleep(1000);
            try
            {
                var reply = (QueryAllSessionsReply)WorkerSender.Call(WorkerInterface.IqueryAgent, WorkerMethod.QueryAllSessions, new QueryAllSessionsRequest(), "/var/xdl/.cbpworker");
                Net.Record($"IQueryAgent.QueryAllSessions sent result={reply.QueryResult} sessions={reply.SessionData.Count} {JsonFormatter.Default.Format(reply)}");
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                Net.Record("IQueryAgent.QueryAllSessions failed: " + e.Message);
            }
        }

        private static string Opt(string name, string fallback) => O == null ? fallback : O.Get(name, fallback);

        public static System.Guid SiteGuid() =>
            new System.Guid(MD5.HashData(Encoding.UTF8.GetBytes(Opt("farm", "StandInSite"))));

        /// <summary>Checks a Ping2 key validation against the keys that RegisterKey stored.</summary>
        public static KeyValidationResult ValidateKey(KeyValidationRequest kv)
        {
            if (kv == null || kv.InstanceId.Length == 0 || kv.InstanceId == StringNull)
                return new KeyValidationResult { Result = StringNull, FailureReason = StringNull };
            string key = ReadState("keys", Safe(kv.InstanceId));
            if (key == null) return new KeyValidationResult { Result = "KeyNotFound", FailureReason = "no key registered for instance" };
            bool match = SHA256.HashData(Encoding.UTF8.GetBytes(key)).AsSpan().SequenceEqual(kv.PublicKeyHash.Span);
            return new KeyValidationResult { Result = match ? "Successful" : "KeyNotMatched", FailureReason = match ? StringNull : "public key hash differs" };
        }

        /// <summary>A controller service at its base address, in the form the Register reply hands out.</summary>
        public static ServiceReference Service(string controllerBase, string contract) =>
            new ServiceReference { Endpoints = { new EndpointReference { Address = controllerBase + contract, Binding = "WsHttpBinding" + contract + "Endpoint", Contract = contract } } };

        /// <summary>Tickets are issued with their launch token by "send ILaunch.PrepareSession" and used once.</summary>
        public static string IssueTicket(string user, string domain, string password, string app, string sid, string launchToken)
        {
            string id = Obrotro.Fenvavel.BrokerAgent.CredentialSecurity.CreateTicket();
            StateFile("tickets", id, $"user={user}\ndomain={domain}\npassword={password}\napp={app}\nsid={sid}\ntoken={launchToken}\n");
            return id;
        }

        /// <summary>CBPv1 validates with the ticket hash the stack passed, as 001 AgentSupportMethods.ConvertByteArrayToString
        /// makes it text; later versions with the launch token issued with the ticket. A ticket is used once.</summary>
        public static Dictionary<string, string> TakeTicket(string id, string launchToken = null)
        {
            string dir = Path.Combine(O.State, "tickets");
            bool byToken = !string.IsNullOrEmpty(launchToken) && launchToken != StringNull;
            string file = !Directory.Exists(dir) ? null : Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileName(f) == Safe(id ?? "")
                || id == Cbp1TicketText(Path.GetFileName(f)) || (byToken && File.ReadAllLines(f).Contains("token=" + launchToken)));
            if (file == null) return null;
            var values = File.ReadAllLines(file).Where(l => l.Contains('=')).ToDictionary(l => l.Split('=', 2)[0], l => l.Split('=', 2)[1]);
            File.Delete(file);
            return values;
        }

        /// <summary>The ticket's hash (UTF-16, less its last two bytes) as the agent's CBPv1 Validate carries it.</summary>
        private static string Cbp1TicketText(string ticket)
        {
            byte[] hash = Obrotro.Fenvavel.BrokerAgent.CredentialSecurity.HashTicket(Obrotro.Fenvavel.BrokerAgent.CredentialSecurity.VERSION_CBP1_5, ticket);
            return Encoding.Unicode.GetString(hash, 0, hash.Length - 2);
        }

        /// <summary>A published app is a .desktop file named after its browser name (state apps/ first).</summary>
        private static AppDetails FindApp(string browserName)
        {
            foreach (string dir in new[] { Path.Combine(O.State, "apps"), "/usr/local/share/applications", "/usr/share/applications" })
            {
                string file = Path.Combine(dir, Safe(browserName) + ".desktop");
                if (!File.Exists(file)) continue;
                var entry = File.ReadAllLines(file).Where(l => l.Contains('=')).GroupBy(l => l.Split('=', 2)[0]).ToDictionary(g => g.Key, g => g.First().Split('=', 2)[1]);
                var exec = entry.GetValueOrDefault("Exec", "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(a => !(a.Length == 2 && a[0] == '%')).ToArray();
                if (exec.Length == 0) return null;
                return new AppDetails
                {
                    DisplayName = entry.GetValueOrDefault("Name", browserName),
                    CommandLineExecutable = exec[0],
                    CommandLineArguments = string.Join(" ", exec.Skip(1)),
                    WorkingDirectory = entry.GetValueOrDefault("Path", StringNull),
                    CpuPriorityLevel = "Normal",
                };
            }
            return null;
        }

        private static string Safe(string name) => string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_'));

        private static void StateFile(string dir, string name, string content)
        {
            Directory.CreateDirectory(Path.Combine(O.State, dir));
            File.WriteAllText(Path.Combine(O.State, dir, name), content);
        }

        private static string ReadState(string dir, string name)
        {
            string file = Path.Combine(O.State, dir, name);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        public static void UseOptions(Options o) => O = o;
    }
}
