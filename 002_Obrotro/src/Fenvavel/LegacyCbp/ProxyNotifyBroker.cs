/*
 * Forwards notifications such as logon, logon complete, disconnect, reconnect, pre-logoff,
 * termination, application change and user notify from the Protocol.Cbp types to the Broker in the
 * legacy CBP protobuf format. Each public notification method first converts its request to the
 * matching LegacyCbp.CBPTypes message with one of the static Convert2Protobuf helpers. It then
 * appends the service references held since construction, wraps the serialized message as a worker
 * message for the InotifyBroker interface with a per-call ControllerMethod, and sends it through
 * UDS.SendtoBroker. The reply bytes are parsed as a legacy NotifyBrokerReply and mapped back by
 * Convert2CBPNotifyBrokerReply, with null returned when no reply arrives or parsing fails. Logon2
 * and Reconnect2 always return null, and the ticket cache path and uid are sent only by UserNotify
 * and UserNotify2.
 */
using System;
using System.Collections.Generic;

using Obrotro.Fenvavel.Protocol.Cbp;

using Obrotro.Fenvavel.BrokerAgent;

using Google.Protobuf;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.Protocol.Controller;

namespace Obrotro.Fenvavel.LegacyCbp
{
    /// <summary>
    /// The fields are assigned only in the constructors, so every call reads the same three values.
    /// Each call returns only after UDS.SendtoBroker has returned, so the instance keeps no
    /// per-call state between notifications.
    /// </summary>
    public class ProxyNotifyBroker : INotifyBroker
    {
        /// <summary>
        /// Kept by reference, not copied, and converted again by ProxyRegistrar on every send.
        /// Changes that the supplier makes to the list are therefore seen by later calls.
        /// </summary>
        private IList<Obrotro.Fenvavel.Protocol.Cbp.ServiceReference> m_ServiceReferences = null;
        /// <summary>
        /// Sent only with UserNotify and UserNotify2. It stays ProtobufCommon.STRING_NULL when the
        /// one-argument constructor is used.
        /// </summary>
        private String m_TicketCache = ProtobufCommon.STRING_NULL;
        /// <summary>
        /// Sent only with UserNotify and UserNotify2. It stays ProtobufCommon.INT_NULL when the
        /// one-argument constructor is used.
        /// </summary>
        private int m_Uid = ProtobufCommon.INT_NULL;

        /// <summary>
        /// Leaves the ticket cache and uid at their null markers, so user-notify requests from this
        /// instance carry those markers instead of a real path and uid.
        /// </summary>
        public ProxyNotifyBroker(IList<Obrotro.Fenvavel.Protocol.Cbp.ServiceReference> servicesReferences)
        {
            this.m_ServiceReferences = servicesReferences;
        }

        /// <summary>
        /// A ctor that takes extra parameter for UserNotify2. 
        /// It should be local users' unix cache patch and uid. 
        /// TicketAgent in Broker uses this info to get user's domain ticket.
        /// </summary>
        /// <param name="servicesReferences">Registered BrokerWorkers</param>
        /// <param name="TicketCache">Local user's unix cache path</param>
        /// <param name="Uid">Local user's uid</param>
        public ProxyNotifyBroker(IList<Obrotro.Fenvavel.Protocol.Cbp.ServiceReference> servicesReferences, String TicketCache, int Uid)
        {
            // The path and uid are stored as given and copied into each UserNotify or UserNotify2
            // request at send time, not at construction.
            this.m_ServiceReferences = servicesReferences;
            this.m_TicketCache = TicketCache;
            this.m_Uid = Uid;
        }

        /// <summary>
        /// A null request yields an empty message rather than null, so the calling method can still
        /// add Services and send. Otherwise every field is mapped one to one: strings, timestamp,
        /// GUID, IP addresses and byte arrays go through ProtobufCommon helpers, and numeric and
        /// boolean fields are copied directly.
        /// </summary>
        public static Obrotro.Fenvavel.LegacyCbp.CBPTypes.LogonRequest Convert2ProtobufLogonRequest(
                Obrotro.Fenvavel.Protocol.Cbp.LogonRequest request)
        {
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.LogonRequest result = null;
            if (request == null)
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.LogonRequest();
            else
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.LogonRequest()
                {
                    WorkerId = ProtobufCommon.Convert2ProtobufString(request.WorkerId),
                    SequenceNumber = request.SequenceNumber,
                    Timestamp = ProtobufCommon.Convert2ProtobufDateTime(request.Timestamp),
                    SessionKey = ProtobufCommon.Convert2ProtobufGuid(request.SessionKey),
                    Protocol = ProtobufCommon.Convert2ProtobufString(request.Protocol),
                    IsBrokered = request.IsBrokered,
                    AppState = ProtobufCommon.Convert2ProtobufString(request.AppState),
                    UserSid = ProtobufCommon.Convert2ProtobufString(request.UserSid),
                    DisplayUserName = ProtobufCommon.Convert2ProtobufString(request.DisplayUserName),
                    DisplayDomain = ProtobufCommon.Convert2ProtobufString(request.DisplayDomain),
                    ClientIp = ProtobufCommon.Convert2ProtobufIPAddress(request.ClientIp),
                    ConnectedViaIp = ProtobufCommon.Convert2ProtobufIPAddress(request.ConnectedViaIp),
                    ClientName = ProtobufCommon.Convert2ProtobufString(request.ClientName),
                    ClientHardwareId = request.ClientHardwareId,
                    ClientProductId = request.ClientProductId,
                    ClientVersion = ProtobufCommon.Convert2ProtobufString(request.ClientVersion),
                    ClientBuildNumber = ProtobufCommon.Convert2ProtobufString(request.ClientBuildNumber),
                    EncryptionLevel = request.EncryptionLevel,
                    DisplayHorizontalResolution = request.DisplayHorizontalResolution,
                    DisplayVerticalResolution = request.DisplayVerticalResolution,
                    RdsCalId = request.RdsCalId,
                    RdsCal = ProtobufCommon.CopyToProtobufByteString(request.RdsCal),
                    LogonComplete = request.LogonComplete,
                    IsAnonymous = request.IsAnonymous,
                    ConnectionMode = ProtobufCommon.Convert2ProtobufString(request.ConnectionMode),
                    SessionToken = ProtobufCommon.CopyToProtobufByteString(request.SessionToken)
                };
            return result;
        }

        /// <summary>
        /// Maps only the four header fields that most requests here carry: worker id, sequence
        /// number, timestamp and session key. A null request gives an empty message.
        /// </summary>
        public static Obrotro.Fenvavel.LegacyCbp.CBPTypes.LogonCompleteRequest 
            Convert2ProtobufLogonCompleteRequest(Obrotro.Fenvavel.Protocol.Cbp.LogonCompleteRequest request)
        {
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.LogonCompleteRequest result = null;
            if (request == null)
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.LogonCompleteRequest();
            else
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.LogonCompleteRequest()
                {
                    WorkerId = ProtobufCommon.Convert2ProtobufString(request.WorkerId),
                    SequenceNumber = request.SequenceNumber,
                    Timestamp = ProtobufCommon.Convert2ProtobufDateTime(request.Timestamp),
                    SessionKey = ProtobufCommon.Convert2ProtobufGuid(request.SessionKey),
                };
            return result;
        }

        /// <summary>
        /// Same four header fields as the logon-complete conversion. Disconnect sends the result
        /// under ControllerMethod.DisconnectController.
        /// </summary>
        public static Obrotro.Fenvavel.LegacyCbp.CBPTypes.DisconnectRequest 
            Convert2ProtobufDisconnectRequest(Obrotro.Fenvavel.Protocol.Cbp.DisconnectRequest request)
        {
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.DisconnectRequest result = null;
            if (request == null)
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.DisconnectRequest();
            else
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.DisconnectRequest()
                {
                    WorkerId = ProtobufCommon.Convert2ProtobufString(request.WorkerId),
                    SequenceNumber = request.SequenceNumber,
                    Timestamp = ProtobufCommon.Convert2ProtobufDateTime(request.Timestamp),
                    SessionKey = ProtobufCommon.Convert2ProtobufGuid(request.SessionKey),
                };
            return result;
        }

        /// <summary>
        /// Carries the connection details of the logon conversion. It leaves out AppState, UserSid,
        /// the display name and domain, LogonComplete, IsAnonymous and SessionToken. A null request
        /// gives an empty message.
        /// </summary>
        public static Obrotro.Fenvavel.LegacyCbp.CBPTypes.ReconnectRequest Convert2ProtobufReconnectRequest(
                Obrotro.Fenvavel.Protocol.Cbp.ReconnectRequest request)
        {
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.ReconnectRequest result = null;
            if (request == null)
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.ReconnectRequest();
            else
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.ReconnectRequest()
                {
                    WorkerId = ProtobufCommon.Convert2ProtobufString(request.WorkerId),
                    SequenceNumber = request.SequenceNumber,
                    Timestamp = ProtobufCommon.Convert2ProtobufDateTime(request.Timestamp),
                    SessionKey = ProtobufCommon.Convert2ProtobufGuid(request.SessionKey),
                    Protocol = ProtobufCommon.Convert2ProtobufString(request.Protocol),
                    IsBrokered = request.IsBrokered,
                    ClientIp = ProtobufCommon.Convert2ProtobufIPAddress(request.ClientIp),
                    ConnectedViaIp = ProtobufCommon.Convert2ProtobufIPAddress(request.ConnectedViaIp),
                    ClientName = ProtobufCommon.Convert2ProtobufString(request.ClientName),
                    ClientHardwareId = request.ClientHardwareId,
                    ClientProductId = request.ClientProductId,
                    ClientVersion = ProtobufCommon.Convert2ProtobufString(request.ClientVersion),
                    ClientBuildNumber = ProtobufCommon.Convert2ProtobufString(request.ClientBuildNumber),
                    EncryptionLevel = request.EncryptionLevel,
                    DisplayHorizontalResolution = request.DisplayHorizontalResolution,
                    DisplayVerticalResolution = request.DisplayVerticalResolution,
                    RdsCalId = request.RdsCalId,
                    RdsCal = ProtobufCommon.CopyToProtobufByteString(request.RdsCal),
                    ConnectionMode = ProtobufCommon.Convert2ProtobufString(request.ConnectionMode)
                };
            return result;
        }

        /// <summary>
        /// Header-only conversion, the same shape as the logon-complete and disconnect conversions.
        /// </summary>
        public static Obrotro.Fenvavel.LegacyCbp.CBPTypes.PreLogoffRequest Convert2ProtobufPreLogoffRequest(
                Obrotro.Fenvavel.Protocol.Cbp.PreLogoffRequest request)
        {
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.PreLogoffRequest result = null;
            if (request == null)
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.PreLogoffRequest();
            else
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.PreLogoffRequest()
                {
                    WorkerId = ProtobufCommon.Convert2ProtobufString(request.WorkerId),
                    SequenceNumber = request.SequenceNumber,
                    Timestamp = ProtobufCommon.Convert2ProtobufDateTime(request.Timestamp),
                    SessionKey = ProtobufCommon.Convert2ProtobufGuid(request.SessionKey),
                };
            return result;
        }

        /// <summary>
        /// Adds the termination reason string to the four header fields. A null request gives an
        /// empty message.
        /// </summary>
        public static Obrotro.Fenvavel.LegacyCbp.CBPTypes.TerminatedRequest
            Convert2ProtobufTerminatedRequest(Obrotro.Fenvavel.Protocol.Cbp.TerminatedRequest request)
        {
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.TerminatedRequest result = null;
            if (request == null)
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.TerminatedRequest();
            else
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.TerminatedRequest()
                {
                    WorkerId = ProtobufCommon.Convert2ProtobufString(request.WorkerId),
                    SequenceNumber = request.SequenceNumber,
                    Timestamp = ProtobufCommon.Convert2ProtobufDateTime(request.Timestamp),
                    SessionKey = ProtobufCommon.Convert2ProtobufGuid(request.SessionKey),
                    TerminatedReason = ProtobufCommon.Convert2ProtobufString(request.TerminatedReason)
                };
            return result;
        }

        /// <summary>
        /// Copies only Instances. A null application becomes an empty SessionApplication, so the
        /// map handed to the protobuf message never holds a null value.
        /// </summary>
        private static Obrotro.Fenvavel.LegacyCbp.CBPTypes.SessionApplication Convert2ProtobufSessionApplication(
                Obrotro.Fenvavel.Protocol.Cbp.SessionApplication application)
        {
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.SessionApplication result = null;
            if (application == null)
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.SessionApplication();
            else
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.SessionApplication()
                {
                    Instances = application.Instances
                };
            return result;
        }

        /// <summary>
        /// Builds a new dictionary with the same keys and converted values. Null input gives an
        /// empty dictionary, so AppChange can always pass the result on. The keys come from an
        /// IDictionary and are unique, so Add never meets a duplicate. Example: {"a": application
        /// with Instances 2, "b": null} becomes {"a": Instances 2, "b": empty SessionApplication}.
        /// </summary>
        public static IDictionary<string, Obrotro.Fenvavel.LegacyCbp.CBPTypes.SessionApplication>
            Convert2ProtobufMapOfStringSessionApplication(
                IDictionary<string, Obrotro.Fenvavel.Protocol.Cbp.SessionApplication> dict)
        {
            IDictionary<string, Obrotro.Fenvavel.LegacyCbp.CBPTypes.SessionApplication> result =
                    new Dictionary<string, Obrotro.Fenvavel.LegacyCbp.CBPTypes.SessionApplication>();
            if (dict == null)
                return result;

            foreach (KeyValuePair<string, Obrotro.Fenvavel.Protocol.Cbp.SessionApplication> kvPair in dict)
                result.Add(kvPair.Key, Convert2ProtobufSessionApplication(kvPair.Value));

            return result;
        }

        /// <summary>
        /// A null request yields an empty message with no applications. Otherwise the header fields
        /// and AppState are set first and the map is filled afterwards.
        /// </summary>
        public static Obrotro.Fenvavel.LegacyCbp.CBPTypes.AppChangeRequest
            Convert2ProtobufAppChangeRequest(Obrotro.Fenvavel.Protocol.Cbp.AppChangeRequest request)
        {
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.AppChangeRequest result = null;
            if (request == null)
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.AppChangeRequest();
            else
            {
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.AppChangeRequest()
                {
                    WorkerId = ProtobufCommon.Convert2ProtobufString(request.WorkerId),
                    SequenceNumber = request.SequenceNumber,
                    Timestamp = ProtobufCommon.Convert2ProtobufDateTime(request.Timestamp),
                    SessionKey = ProtobufCommon.Convert2ProtobufGuid(request.SessionKey),
                    AppState = ProtobufCommon.Convert2ProtobufString(request.AppState),
                };
                // Protobuf map properties are get-only, so the converted applications cannot go in
                // the initializer. They are added here in one Add call on the freshly created,
                // empty map.
                result.Applications.Add(Convert2ProtobufMapOfStringSessionApplication(request.Applications));
            }
            return result;
        }

        /// <summary>
        /// Unlike the other request conversions, this one copies no timestamp. The ticket cache and
        /// uid are not set here, because this static method cannot see the instance fields;
        /// UserNotify sets them afterwards.
        /// </summary>
        public static Obrotro.Fenvavel.LegacyCbp.CBPTypes.UserNotifyRequest
            Convert2ProtobufUserNotifyRequest(Obrotro.Fenvavel.Protocol.Cbp.UserNotifyRequest request)
        {
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.UserNotifyRequest result = null;
            if (request == null)
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.UserNotifyRequest();
            else
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.UserNotifyRequest()
                {
                    WorkerId = ProtobufCommon.Convert2ProtobufString(request.WorkerId),
                    SequenceNumber = request.SequenceNumber,
                    SessionKey = ProtobufCommon.Convert2ProtobufGuid(request.SessionKey),
                    UserSid = ProtobufCommon.Convert2ProtobufString(request.UserSid),
                    LogonComplete = request.LogonComplete
                };
            return result;
        }

        /// <summary>
        /// Extends the UserNotify conversion with the user token and the local user SID. As there,
        /// no timestamp is copied, and the ticket cache and uid are added later by UserNotify2.
        /// </summary>
        public static Obrotro.Fenvavel.LegacyCbp.CBPTypes.UserNotifyRequest2
            Convert2ProtobufUserNotifyRequest2(Obrotro.Fenvavel.Protocol.Cbp.UserNotifyRequest2 request)
        {
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.UserNotifyRequest2 result = null;
            if (request == null)
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.UserNotifyRequest2();
            else
                result = new Obrotro.Fenvavel.LegacyCbp.CBPTypes.UserNotifyRequest2()
                {
                    WorkerId = ProtobufCommon.Convert2ProtobufString(request.WorkerId),
                    SequenceNumber = request.SequenceNumber,
                    SessionKey = ProtobufCommon.Convert2ProtobufGuid(request.SessionKey),
                    UserSid = ProtobufCommon.Convert2ProtobufString(request.UserSid),
                    LogonComplete = request.LogonComplete,
                    UserToken = ProtobufCommon.Convert2ProtobufString(request.UserToken),
                    LocalUserSid = ProtobufCommon.Convert2ProtobufString(request.LocalUserSid)
                };
            return result;
        }

        /// <summary>
        /// Maps a parsed legacy reply back to the Protocol.Cbp type. Result is copied as is and the
        /// command queue messages are converted through ProxyRegistrar. The null check does not
        /// fire from the callers here, because ParseFrom either returns a message or throws.
        /// </summary>
        public static Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply
            Convert2CBPNotifyBrokerReply(Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply reply)
        {
            if (reply == null)
                return null;

            Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply result = new Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply();
            result.Result = reply.Result;
            result.Messages = ProxyRegistrar.Convert2CBPListOfCommandQueueMessage(reply.Messages);

            return result;
        }

        /// <summary>
        /// Every notification method below follows this flow: convert, attach services, wrap and
        /// send, then parse. Only InvalidProtocolBufferException is caught, so any other exception
        /// from the conversion, the send or the parse reaches the caller.
        /// </summary>
        public Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply Logon(Obrotro.Fenvavel.Protocol.Cbp.LogonRequest request)
        {
            // Build request
            Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply reply = null;
            // Never null, even for a null request, so the Services line after it can always run.
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.LogonRequest legacyRequest = Convert2ProtobufLogonRequest(request);
            // Adding an enumerable to a repeated field appends every element. The converted
            // request starts with no services, so afterwards it holds exactly the converted stored
            // list.
            legacyRequest.Services.Add(ProxyRegistrar.Convert2ProtobufListOfServiceReference(m_ServiceReferences));

            // Send to Broker
            ProtobufCommon.ProtobufMessage protobufMessage = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerInterface.InotifyBroker,
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerMethod.Logon, legacyRequest.ToByteString()
                ));

            // Parse result
            if (protobufMessage == null)
            {
                // Only a null message is tested here. reply is still null at this point, so the
                // caller receives null for a missing reply.
                Log.CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }
            try
            {
                // ParseFrom either returns a message or throws, so a corrupt or truncated reply
                // goes to the catch below and leaves reply null.
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply legacyReply =
                        Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply.Parser.ParseFrom(protobufMessage.Data);
                reply = Convert2CBPNotifyBrokerReply(legacyReply);
            }
            catch (InvalidProtocolBufferException ex)
            {
                // Logs the message and the exception type, then falls through to return the
                // still-null reply instead of rethrowing.
                Log.CBP.TraceError(ex.Message);
                Log.CBP.TraceError(ex.GetType().FullName);
            }

            return reply;
        }

        /// <summary>
        /// Not available over the legacy protocol: logs an error and returns null without
        /// contacting the Broker, which matches what callers get when no reply arrives.
        /// </summary>
        public Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply Logon2(Obrotro.Fenvavel.Protocol.Cbp.LogonRequest2 request)
        {
            Log.CBP.TraceError("Legacy CBP does not support Logon2!");
            return null;
        }

        /// <summary>
        /// Same flow as Logon, sent under the LogonComplete method id, and the request carries only
        /// the header fields plus services.
        /// </summary>
        public Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply LogonComplete(Obrotro.Fenvavel.Protocol.Cbp.LogonCompleteRequest request)
        {
            // Build request
            Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply reply = null;
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.LogonCompleteRequest legacyRequest = Convert2ProtobufLogonCompleteRequest(request);
            // The same stored references are attached as in Logon, so the Broker sees the same
            // service list for every notification from this instance.
            legacyRequest.Services.Add(ProxyRegistrar.Convert2ProtobufListOfServiceReference(m_ServiceReferences));

            // Send to Broker
            ProtobufCommon.ProtobufMessage protobufMessage = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerInterface.InotifyBroker,
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerMethod.LogonComplete, legacyRequest.ToByteString()
                ));

            // Parse result
            if (protobufMessage == null)
            {
                // A null send result ends the call here with a null reply, before any parsing is
                // attempted.
                Log.CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }
            try
            {
                // Decoded as the same reply type that Logon uses; all notification methods share
                // NotifyBrokerReply.
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply legacyReply =
                        Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply.Parser.ParseFrom(protobufMessage.Data);
                reply = Convert2CBPNotifyBrokerReply(legacyReply);
            }
            catch (InvalidProtocolBufferException ex)
            {
                Log.CBP.TraceError(ex.Message);
                Log.CBP.TraceError(ex.GetType().FullName);
            }

            return reply;
        }

        /// <summary>
        /// Same flow as Logon, but after parsing it also logs the Result value.
        /// </summary>
        public Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply Disconnect(Obrotro.Fenvavel.Protocol.Cbp.DisconnectRequest request)
        {
            // Build request
            Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply reply = null;
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.DisconnectRequest legacyRequest = Convert2ProtobufDisconnectRequest(request);
            // The method id chosen for the send below is DisconnectController, not a name that
            // matches this method.
            legacyRequest.Services.Add(ProxyRegistrar.Convert2ProtobufListOfServiceReference(m_ServiceReferences));

            // Send to Broker
            ProtobufCommon.ProtobufMessage protobufMessage = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerInterface.InotifyBroker,
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerMethod.DisconnectController, legacyRequest.ToByteString()
                ));

            // Parse result
            if (protobufMessage == null)
            {
                Log.CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }
            try
            {
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply legacyReply =
                        Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply.Parser.ParseFrom(protobufMessage.Data);
                reply = Convert2CBPNotifyBrokerReply(legacyReply);
            }
            catch (InvalidProtocolBufferException ex)
            {
                Log.CBP.TraceError(ex.Message);
                Log.CBP.TraceError(ex.GetType().FullName);
            }
            // Reached on both the success path and the parse-failure path. reply?.Result gives
            // null when parsing failed, and a null argument is formatted as empty text, so the log
            // still succeeds.
            Log.CBP.TraceInformation("isResult {0}", reply?.Result);

            return reply;
        }

        /// <summary>
        /// Same flow as Disconnect, sent under the Reconnect method id with the connection details
        /// of the reconnect conversion.
        /// </summary>
        public Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply Reconnect(Obrotro.Fenvavel.Protocol.Cbp.ReconnectRequest request)
        {
            // Build request
            Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply reply = null;
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.ReconnectRequest legacyRequest = Convert2ProtobufReconnectRequest(request);
            // Reconnect requests also carry the services, like every other request sent from this
            // class.
            legacyRequest.Services.Add(ProxyRegistrar.Convert2ProtobufListOfServiceReference(m_ServiceReferences));

            // Send to Broker
            ProtobufCommon.ProtobufMessage protobufMessage = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerInterface.InotifyBroker,
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerMethod.Reconnect, legacyRequest.ToByteString()
                ));

            // Parse result
            if (protobufMessage == null)
            {
                // No reply from the send returns null before the Result log below, so that log
                // appears only when a message arrived.
                Log.CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }
            try
            {
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply legacyReply =
                        Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply.Parser.ParseFrom(protobufMessage.Data);
                reply = Convert2CBPNotifyBrokerReply(legacyReply);
            }
            catch (InvalidProtocolBufferException ex)
            {
                Log.CBP.TraceError(ex.Message);
                Log.CBP.TraceError(ex.GetType().FullName);
            }
            // Logs the parsed Result, or empty text when parsing failed and reply stayed null.
            Log.CBP.TraceInformation("isResult {0}", reply?.Result);

            return reply;
        }

        /// <summary>
        /// Like Logon2: the legacy protocol has no counterpart, so this logs an error and returns
        /// null without any send.
        /// </summary>
        public Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply Reconnect2(Obrotro.Fenvavel.Protocol.Cbp.ReconnectRequest2 request)
        {
            Log.CBP.TraceError("Legacy CBP does not support Reconnect2!");
            return null;
        }

        /// <summary>
        /// Same flow as Disconnect, with the header-only pre-logoff request and the PreLogoff
        /// method id.
        /// </summary>
        public Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply PreLogoff(Obrotro.Fenvavel.Protocol.Cbp.PreLogoffRequest request)
        {
            // Build request
            Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply reply = null;
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.PreLogoffRequest legacyRequest = Convert2ProtobufPreLogoffRequest(request);
            // The services are attached even though the request otherwise carries only header
            // fields.
            legacyRequest.Services.Add(ProxyRegistrar.Convert2ProtobufListOfServiceReference(m_ServiceReferences));

            // Send to Broker
            ProtobufCommon.ProtobufMessage protobufMessage = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerInterface.InotifyBroker,
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerMethod.PreLogoff, legacyRequest.ToByteString()
                ));

            // Parse result
            if (protobufMessage == null)
            {
                Log.CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }
            try
            {
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply legacyReply =
                        Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply.Parser.ParseFrom(protobufMessage.Data);
                reply = Convert2CBPNotifyBrokerReply(legacyReply);
            }
            catch (InvalidProtocolBufferException ex)
            {
                Log.CBP.TraceError(ex.Message);
                Log.CBP.TraceError(ex.GetType().FullName);
            }
            // Logs Result, or empty text after a parse failure.
            Log.CBP.TraceInformation("isResult {0}", reply?.Result);

            return reply;
        }

        /// <summary>
        /// Same flow as Disconnect. The request adds the termination reason and is sent under the
        /// Terminated method id.
        /// </summary>
        public Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply Terminated(Obrotro.Fenvavel.Protocol.Cbp.TerminatedRequest request)
        {
            // Build request
            Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply reply = null;
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.TerminatedRequest legacyRequest = Convert2ProtobufTerminatedRequest(request);
            // Services are attached after conversion, as in all the other notification methods.
            legacyRequest.Services.Add(ProxyRegistrar.Convert2ProtobufListOfServiceReference(m_ServiceReferences));

            // Send to Broker
            ProtobufCommon.ProtobufMessage protobufMessage = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerInterface.InotifyBroker,
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerMethod.Terminated, legacyRequest.ToByteString()
                ));

            // Parse result
            if (protobufMessage == null)
            {
                Log.CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }
            try
            {
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply legacyReply =
                        Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply.Parser.ParseFrom(protobufMessage.Data);
                reply = Convert2CBPNotifyBrokerReply(legacyReply);
            }
            catch (InvalidProtocolBufferException ex)
            {
                Log.CBP.TraceError(ex.Message);
                Log.CBP.TraceError(ex.GetType().FullName);
            }
            // Logs Result, or empty text after a parse failure.
            Log.CBP.TraceInformation("isResult {0}", reply?.Result);

            return reply;
        }

        /// <summary>
        /// Same flow as Logon. The converted application map travels inside the request; it is
        /// empty when the request or its applications were null.
        /// </summary>
        public Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply AppChange(Obrotro.Fenvavel.Protocol.Cbp.AppChangeRequest request)
        {
            // Build request
            Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply reply = null;
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.AppChangeRequest legacyRequest = Convert2ProtobufAppChangeRequest(request);
            // Services are added after the applications map has been filled by the converter; the
            // two fields are independent.
            legacyRequest.Services.Add(ProxyRegistrar.Convert2ProtobufListOfServiceReference(m_ServiceReferences));

            // Send to Broker
            ProtobufCommon.ProtobufMessage protobufMessage = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerInterface.InotifyBroker,
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerMethod.AppChange, legacyRequest.ToByteString()
                ));

            // Parse result
            if (protobufMessage == null)
            {
                Log.CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }
            try
            {
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply legacyReply =
                        Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply.Parser.ParseFrom(protobufMessage.Data);
                reply = Convert2CBPNotifyBrokerReply(legacyReply);
            }
            catch (InvalidProtocolBufferException ex)
            {
                // A parse failure is logged and the method returns null, as in the other
                // notification methods.
                Log.CBP.TraceError(ex.Message);
                Log.CBP.TraceError(ex.GetType().FullName);
            }

            return reply;
        }

        /// <summary>
        /// Besides the shared flow, this and UserNotify2 are the only methods that send the ticket
        /// cache and uid.
        /// </summary>
        public Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply UserNotify(Obrotro.Fenvavel.Protocol.Cbp.UserNotifyRequest request)
        {
            // Build request
            Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply reply = null;
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.UserNotifyRequest legacyRequest = Convert2ProtobufUserNotifyRequest(request);
            legacyRequest.Services.Add(ProxyRegistrar.Convert2ProtobufListOfServiceReference(m_ServiceReferences));
            // Replaces the default value that the converter left with the constructor value, or
            // with its null marker when the one-argument constructor was used.
            legacyRequest.TicketCache = m_TicketCache;
            // Set in the same way as the ticket cache, from the value fixed at construction.
            legacyRequest.Uid = m_Uid;

            // Send to Broker
            ProtobufCommon.ProtobufMessage protobufMessage = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerInterface.InotifyBroker,
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerMethod.UserNotify, legacyRequest.ToByteString()
                ));

            // Parse result
            if (protobufMessage == null)
            {
                // No reply returns null here, after the ticket cache and uid were already sent.
                Log.CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }
            try
            {
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply legacyReply =
                        Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply.Parser.ParseFrom(protobufMessage.Data);
                // The reply is mapped back the same way as for every other notification; nothing
                // specific to user notify is read from it.
                reply = Convert2CBPNotifyBrokerReply(legacyReply);
            }
            catch (InvalidProtocolBufferException ex)
            {
                Log.CBP.TraceError(ex.Message);
                Log.CBP.TraceError(ex.GetType().FullName);
            }

            return reply;
        }

        /// <summary>
        /// Same as UserNotify, but uses the UserNotify2 request, which also carries the user token
        /// and local user SID, and the UserNotify2 method id.
        /// </summary>
        public Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply UserNotify2(Obrotro.Fenvavel.Protocol.Cbp.UserNotifyRequest2 request)
        {
            // Build request
            Obrotro.Fenvavel.Protocol.Cbp.NotifyBrokerReply reply = null;
            Obrotro.Fenvavel.LegacyCbp.CBPTypes.UserNotifyRequest2 legacyRequest = Convert2ProtobufUserNotifyRequest2(request);
            legacyRequest.Services.Add(ProxyRegistrar.Convert2ProtobufListOfServiceReference(m_ServiceReferences));
            // The ticket cache and uid are applied the same way as in UserNotify, after conversion
            // and service attachment.
            legacyRequest.TicketCache = m_TicketCache;
            legacyRequest.Uid = m_Uid;

            // Send to Broker
            ProtobufCommon.ProtobufMessage protobufMessage = UDS.SendtoBroker(ProtobufCbp.BuildWorkerMessage(
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerInterface.InotifyBroker,
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.ControllerMethod.UserNotify2, legacyRequest.ToByteString()
                ));

            // Parse result
            if (protobufMessage == null)
            {
                // No reply returns null, as in the other notification methods.
                Log.CBP.TraceInformation("Got zero byte or null reply from Broker");
                return reply;
            }
            try
            {
                Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply legacyReply =
                        Obrotro.Fenvavel.LegacyCbp.CBPTypes.NotifyBrokerReply.Parser.ParseFrom(protobufMessage.Data);
                reply = Convert2CBPNotifyBrokerReply(legacyReply);
            }
            catch (InvalidProtocolBufferException ex)
            {
                // Logs the message and the exception type, then returns the still-null reply.
                Log.CBP.TraceError(ex.Message);
                Log.CBP.TraceError(ex.GetType().FullName);
            }

            // null here means no reply arrived, or the reply bytes did not parse as a
            // NotifyBrokerReply.
            return reply;
        }
    }
}
