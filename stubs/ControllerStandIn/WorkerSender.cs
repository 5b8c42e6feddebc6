// The controller side of the worker interface: sends one ToWorkerMessage to the agent's
// /var/xdl/.cbpworker (002 LegacyCbp/Worker.cs, WorkerThread.cs) and prints the decoded reply.
using System;
using System.Linq;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.LegacyCbp.CBPTypes;

namespace Obrotro.Stubs
{
    /// <summary>
    /// Builds one worker-interface call from the command line and prints the agent's reply as JSON.
    /// Send resolves "&lt;Interface&gt;.&lt;Method&gt;" against the enum descriptors and picks the
    /// method's request and reply message types. It parses the optional JSON request or starts from
    /// an empty one, then lets Complete fill the ticket, launch, sink or session fields that were
    /// not given. Call turns empty singular strings into "STRING_NULL", recursing into child
    /// messages but not Guid ones. It then wraps the request bytes in a ToWorkerMessage, writes one
    /// length-prefixed frame and parses the single reply frame with the method's reply parser.
    /// </summary>
    public static class WorkerSender
    {
        public static int Send(Options o)
        {
            if (o.Positional.Count == 0 || !o.Positional[0].Contains('.'))
                throw new ArgumentException("send needs <Interface>.<Method>, e.g. ILaunch.PrepareSession");
            string[] parts = o.Positional[0].Split('.', 2);
            var iface = (WorkerInterface)ParseEnum(WorkerInterface.Iconfiguration, parts[0]);
            var method = (WorkerMethod)ParseEnum(WorkerMethod.Set, parts[1]);
            Controller.UseOptions(o);

            var requestDescriptor = Types(method).Item1;
            IMessage request = o.Positional.Count > 1
                ? JsonParser.Default.Parse(o.Positional[1], requestDescriptor)
                : requestDescriptor.Parser.ParseFrom(ByteString.Empty);
            Complete(method, ref request, o);
            IMessage reply = Call(iface, method, request, o.Get("socket", "/var/xdl/.cbpworker"));
            Console.WriteLine(new JsonFormatter(JsonFormatter.Settings.Default.WithFormatDefaultValues(true)).Format(reply));
            return 0;
        }

        /// <summary>Sends one call to the worker socket and returns the agent's decoded reply.</summary>
        public static IMessage Call(WorkerInterface iface, WorkerMethod method, IMessage request, string socket)
        {
            FillNullStrings(request);
            var message = new ToWorkerMessage { Interface = iface, Method = method, Data = request.ToByteString() };
            using var s = Net.Connect(socket);
            Net.WriteFrame(s, message.ToByteArray());
            return Types(method).Item2.ParseFrom(Net.ReadFrame(s));
        }

        /// <summary>Accepts the descriptor's name ("ILaunch", "Disconnect_Worker"), with or without the leading I.</summary>
        private static int ParseEnum(Enum sample, string name)
        {
            var descriptor = CbpProtobufReflection.Descriptor.EnumTypes.First(e => e.Name == sample.GetType().Name);
            var value = descriptor.Values.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase))
                        ?? descriptor.Values.FirstOrDefault(v => string.Equals(v.Name, "I" + name, StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException($"unknown {descriptor.Name} '{name}': one of {string.Join(", ", descriptor.Values.Select(v => v.Name))}");
            return value.Number;
        }

        /// <summary>The request and reply message of each worker method, as 002 Proxy*.cs parse and write them.</summary>
        private static (MessageDescriptor, MessageParser) Types(WorkerMethod method)
        {
            switch (method)
            {
                case WorkerMethod.Set: return (SetRequest.Descriptor, SetResultMsg.Parser);
                case WorkerMethod.PrepareSession: return (PrepareRequest.Descriptor, PrepareReply.Parser);
                case WorkerMethod.PrepareAppSession: return (PrepareAppRequest.Descriptor, PrepareAppReply.Parser);
                case WorkerMethod.CancelLaunch: return (CancelLaunchRequest.Descriptor, CancelLaunchReply.Parser);
                case WorkerMethod.PrepareRendezvousSession: return (RendezvousRequest.Descriptor, RendezvousReply.Parser);
                case WorkerMethod.SendMessage: return (SendMessageRequest.Descriptor, SessionManagerReply.Parser);
                case WorkerMethod.Reboot: return (RebootRequest.Descriptor, RebootReply.Parser);
                case WorkerMethod.ExecuteCommands: return (ExecuteCommandsRequest.Descriptor, SynchronousMessageResponseList.Parser);
                case WorkerMethod.ReRegisterNow: return (ReRegisterNowRequest.Descriptor, ReRegisterNowReply.Parser);
                case WorkerMethod.StartRecording: return (StartRecordingRequest.Descriptor, SessionManagerReply.Parser);
                case WorkerMethod.Get: return (GetRequest.Descriptor, GetReply.Parser);
                case WorkerMethod.QueryAllSessions:
                case WorkerMethod.QueryAllSessions2: return (QueryAllSessionsRequest.Descriptor, QueryAllSessionsReply.Parser);
                case WorkerMethod.QueryUsers: return (QueryUsersRequest.Descriptor, QueryUsersReply.Parser);
                case WorkerMethod.QueryAllFtas: return (QueryAllFtasRequest.Descriptor, QueryAllFtasReply.Parser);
                case WorkerMethod.QueryAllStartMenuShortcuts: return (QueryAllStartMenuShortcutsRequest.Descriptor, QueryAllStartMenuShortcutsReply.Parser);
                case WorkerMethod.QueryStartMenuShortcutIcon: return (QueryStartMenuShortcutIconRequest.Descriptor, QueryStartMenuShortcutIconReply.Parser);
                default: return (SessionList.Descriptor, SessionManagerReply.Parser); // Disconnect_Worker, LogOff, Stop/GetRecording
            }
        }

        /// <summary>Fills what a controller always sends and the command line did not give.</summary>
        private static void Complete(WorkerMethod method, ref IMessage request, Options o)
        {
            string controllerBase = o.Get("controller", "http://localhost/").TrimEnd('/') + "/Obrotro/FenvavelController/";
            switch (request)
            {
                case SetRequest set:
                    // The settings as at registration, under what the JSON gives (its lists added to them).
                    var settings = Controller.Settings(o.Get("controller", "http://localhost/"), o.Get("cbp", "CBPv1_5").Split(',').Where(c => c != "none"));
                    settings.MergeFrom(set);
                    request = settings;
                    break;
                case PrepareRequest prepare:
                    if (prepare.LaunchToken.Length == 0) prepare.LaunchToken = System.Guid.NewGuid().ToString();
                    if (prepare.Ticket == null)
                    {
                        string ticket = Controller.IssueTicket(o.Get("user", Environment.UserName), o.Get("domain", ""), o.Get("password", ""), o.Get("app", ""), o.Get("sid", "STRING_NULL"), prepare.LaunchToken);
                        prepare.Ticket = new Ticket { Type = "StandIn", Data = ticket };
                        // CBP 1.5 takes the user from here (LaunchManager.ProcessValidationResponse), the password encrypted with the ticket.
                        prepare.UserName = o.Get("user", Environment.UserName);
                        prepare.Domain = o.Get("domain", "");
                        prepare.EncryptedPassword = ByteString.CopyFrom(CredentialSecurity.EncryptPassword(CredentialSecurity.VERSION_CBP1_5, ticket, o.Get("password", "")));
                        prepare.CredentialsType = "Password";
                        if (o.Has("sid")) prepare.BrokeringToken = o.Get("sid", ""); // the user's SID, which CBP 1.5 also takes from here
                    }
                    if (prepare.Timeout == 0) prepare.Timeout = int.Parse(o.Get("timeout", "60000")); // milliseconds, as LaunchManager reads it
                    prepare.SessionKey ??= new Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid { Value = System.Guid.NewGuid().ToString() };
                    prepare.TenantId ??= new Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid { Value = System.Guid.Empty.ToString() };
                    if (prepare.TicketHash.IsEmpty) prepare.TicketHash = ByteString.CopyFrom(CredentialSecurity.HashTicket(CredentialSecurity.VERSION_CBP1_5, prepare.Ticket.Data));
                    if (prepare.Protocol.Length == 0) prepare.Protocol = "ICA";
                    // A CBPv1 agent takes the controller's ticketing service from each PrepareRequest (in the Register reply's form).
                    if (prepare.TicketServices.Count == 0) prepare.TicketServices.Add(Controller.Service(controllerBase, "ITicketing"));
                    if (prepare.AddressTypesRequested.Count == 0) prepare.AddressTypesRequested.Add(AddressType.DottedQuad);
                    if (o.Has("app") && prepare.ResourceDetails == null)
                        prepare.ResourceDetails = new ResourceDetails { BrowserName = o.Get("app", ""), ResourceType = "Application" };
                    // What "isac connect" needs to present this launch as the client would.
                    Console.Error.WriteLine($"ticket={prepare.Ticket.Data} ticketHash={Convert.ToHexString(prepare.TicketHash.ToByteArray())} sessionKey={prepare.SessionKey.Value}");
                    break;
                case GetRequest get when get.SinkServices.Count == 0:
                    // The controller's notification sink goes with its query (QueryManagerCBPv1 keeps the first).
                    get.SinkServices.Add(Controller.Service(controllerBase, "IDynamicDataSink"));
                    break;
                case SessionList list when o.Has("session"):
                    list.SessionKeys.Add(new Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid { Value = o.Get("session", "") });
                    break;
            }
        }

        /// <summary>The relay sends ProtobufCommon.STRING_NULL for every string it has no value for.</summary>
        private static void FillNullStrings(IMessage message)
        {
            foreach (var field in message.Descriptor.Fields.InFieldNumberOrder())
            {
                if (field.IsRepeated || field.IsMap) continue;
                object value = field.Accessor.GetValue(message);
                if (field.FieldType == FieldType.String && (string)value == "")
                    field.Accessor.SetValue(message, "STRING_NULL");
                else if (value is IMessage child && !(child is Obrotro.Fenvavel.LegacyCbp.CBPTypes.Guid))
                    FillNullStrings(child);
            }
        }
    }
}
