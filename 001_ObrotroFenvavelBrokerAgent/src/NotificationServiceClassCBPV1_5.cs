/*
 * Reports session, application and user-logon events from the agent to a broker over an
 * INotifyBroker channel, turning each event into a protocol request that carries a shared sequence
 * number and the worker ID. One of the OpenChannel overloads has to run first: while the sink is
 * null, each Notify method sends nothing and only records the attempt in its finally block. Each
 * request takes the static counter plus one as its number. ProcessBrokerReply queues any returned
 * plugin messages, advances the counter only on a true Result, and throws on a false one.
 * Registration events update the brokering mode used in the logs and the service list read at the
 * next OpenChannel, while a per-instance count traces unbalanced open and close calls.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Security.Principal;
    using System.Security.Cryptography;
    using Obrotro.Fenvavel.LegacyCbp;
    using Obrotro.Fenvavel.Protocol.Cbp;
    using Obrotro.Fenvavel.Protocol.Constants;
    using Obrotro.Fenvavel.Protocol.Controller;
    using Obrotro.Fenvavel.BrokerAgent.Cde.Events;
    using Obrotro.Networking.WebSocket.Rpc;
    
    /// <summary>
    /// Holds one broker channel at a time in m_Sink: callers open it, send notifications, then
    /// close it. Every notify method checks the sink first, so calls made with no open channel are
    /// only logged.
    /// </summary>
    public class NotificationServiceClassCBPV1_5 : INotificationManagerInternal
    {
        /// <summary>
        /// Shared by every instance, since it is static. Requests use this value plus one, and each
        /// true broker reply adds one. With the start of -999 and no call to
        /// IncrementNotifictionSequenceNumber, the first request carries -998 and, once
        /// acknowledged, the next carries -997.
        /// </summary>
        private static int m_NotificationSequenceNumber = -999;

        /// <summary>
        /// Guards the writes to m_NotificationSequenceNumber (the add of 1000 and the increment in
        /// ProcessBrokerReply) and the plus-one reads in the three notify methods.
        /// </summary>
        private static readonly object SequenceNumberLock = new object();

        /// <summary>
        /// Service references handed to the channel factory by each OpenChannel overload. Replacing
        /// the list through NotificationManagerRegistration affects only channels opened
        /// afterwards, not one already held in m_Sink.
        /// </summary>
        private IList<ServiceReference> m_SinkServices;
        /// <summary>
        /// Supplies the worker ID, computer SID, broker address for traces, the channel factory,
        /// the plugin message queue and the session metadata registry helpers used by every
        /// notification path.
        /// </summary>
        private readonly IInformationManager m_InformationManager;
        /// <summary>
        /// The open broker channel, null before the first OpenChannel and after CloseChannel;
        /// session, app and user token notifications build and send nothing while it is null.
        /// </summary>
        private INotifyBroker m_Sink;

        /// <summary>
        /// OpenChannel calls minus CloseChannel calls for this instance; a value above one after an
        /// open, or above zero after a close, is traced as an error.
        /// </summary>
        private int m_OpenChannelCount;

        /// <summary>
        /// Set only by NotificationManagerRegistration and read only for logging in the finally
        /// blocks of the session, app and user token notifications.
        /// </summary>
        private SessionBrokeringMode m_SessionBrokeringMode;

        /// <summary>
        /// Stores the dependencies without opening a channel, so m_Sink stays null and no
        /// notification reaches the broker until an OpenChannel overload runs.
        /// </summary>
        public NotificationServiceClassCBPV1_5(IList<ServiceReference> sinkServices, IInformationManager informationManager)
        {
            this.m_SinkServices = sinkServices;
            this.m_InformationManager = informationManager;
        }

        /// <summary>
        /// Hard and soft registration replace the brokering mode and sink services in the same way,
        /// and any other event value leaves both unchanged. The new services take effect the next
        /// time a channel is opened.
        /// </summary>
        public void NotificationManagerRegistration(RegistrationEvent registrationEvent, SessionBrokeringMode sessionMode, IList<ServiceReference> sinkServices)
        {
            switch (registrationEvent)
            {
                case RegistrationEvent.RegisteredHard:
                    this.m_SessionBrokeringMode = sessionMode;
                    this.m_SinkServices = sinkServices;
                    break;

                case RegistrationEvent.RegisteredSoft:
                    this.m_SessionBrokeringMode = sessionMode;
                    this.m_SinkServices = sinkServices;
                    break;
            }
        }

        /// <summary>
        /// Adds 1000 to the shared counter, moving it to the next block of numbers. From the start
        /// of -999 the first call gives 1, so the next request carries 2; a counter at 5 after
        /// acknowledged replies becomes 1005.
        /// </summary>
        public static int IncrementNotifictionSequenceNumber()
        {
            lock (SequenceNumberLock)
            {
                m_NotificationSequenceNumber += 1000;
            }

            return m_NotificationSequenceNumber;
        }

        /// <summary>
        /// Only traces the call and, when CBP logging is enabled, records the listener change with
        /// a fixed SingleSession mode, success passed as false, and notified showing whether a
        /// channel is open; no request goes to the broker.
        /// </summary>
        public void NotifyListenerStateChange(AgentProtocol protocol, AgentListenerState listenState)
        {
            Log.BrokerAgent.TraceEntry("NotifyListenerStateChange_1_5 - enter for protocol: '{0}'  listenState: '{1}'", protocol, listenState);

            if (CbpLogging.IsEnabled)
            {
                // Parameters:
                //   traceMarker
                //   sessionBrokeringMode
                //   cbpDdcVersion
                //   computerSid
                //   protocol
                //   listenState
                //   success
                //   notified
                CbpLogging.LogCbpNotifyListenerStateChange(
                    TracePrefix.AgentTracePrefix,
                    SessionBrokeringMode.SingleSession.ToString(),
                    CbpVersion.CBPv1_5.ToString(),
                    this.m_InformationManager.ComputerSID,
                    protocol.ToString(),
                    listenState.ToString(),
                    false,
                    (this.m_Sink != null));
            }
        }


        /// <summary>
        /// Like NotifyListenerStateChange, sends nothing to the broker. It traces the protocol and,
        /// with CBP logging on, logs a fixed SingleSession mode, success false, and whether a
        /// channel is open.
        /// </summary>
        public void NotifyConnectEvent(AgentProtocol protocol)
        {
            Log.BrokerAgent.TraceEntry("NotifyConnectEvent_1_5 - enter for protocol: '{0}'", protocol);

            if (CbpLogging.IsEnabled)
            {
                // Parameters:
                //   traceMarker
                //   sessionBrokeringMode
                //   cbpDdcVersion
                //   computerSid
                //   protocol
                //   success
                //   notified
                CbpLogging.LogCbpNotifyConnectEvent(
                    traceMarker: TracePrefix.AgentTracePrefix,
                    sessionBrokeringMode: SessionBrokeringMode.SingleSession.ToString(),   // will be converted to enum
                    cbpDdcVersion: CbpVersion.CBPv1_5.ToString(),
                    computerSid: this.m_InformationManager.ComputerSID,
                    protocol: protocol.ToString(),  // will be converted to enum 
                    success: false,
                    notified: (this.m_Sink != null));
            }            
        }

        /// <summary>
        /// Turns one session event into the matching broker request, sends it on the open channel
        /// and processes the reply. Logon, LogonComplete, Reconnect, Terminate, Disconnect and
        /// PreLogoff each have their own request type, while Linger and Connect send an AppChange
        /// with an empty application list. The finally block logs the outcome even when the broker
        /// call or reply processing throws, and the exception then still reaches the caller.
        /// </summary>
        public void NotifySessionEvent(NotifySessionEntry sessionEntry)
        {
            // success becomes true once the broker call returns, and reply becomes true only after
            // ProcessBrokerReply accepts the reply. A false Result therefore leaves success true
            // and reply false in the exit logs.
            bool success = false;
            bool reply = false;
            // Stays null when no channel is open, which the finally block logs as -1 in the CBP
            // log and as an unknown sequence number in the exit trace.
            long? sequenceNumber = null;
            string workerId = string.Empty;
            Guid sessionKey = sessionEntry.SessionKey;
            AgentSessionEvent sessionEvent = sessionEntry.SessionEvent;
            TerminateReasonCode reasonCode = sessionEntry.ReasonCode; 
            // May be null; Logon and Reconnect then build no request, and the CBP log records a
            // null user SID.
            AgentSessionData thisSessionsData = sessionEntry.ThisSessionsData;         // byte array stored externally
            byte[] rdsCal = sessionEntry.RdsCal;
            int rdsCalId = sessionEntry.RdsCalId;
            try
            {
                // With no open channel the whole switch is skipped and only the finally block
                // runs, with success and reply both false.
                if (this.m_Sink != null)
                {

                    workerId = this.m_InformationManager.ServerConnectionWorkerId;

                    // The number is read as counter plus one without changing the counter. Only an
                    // acknowledged reply advances it, so a notification whose reply is false, null
                    // or never arrives leaves the next one reusing the same number.
                    lock (SequenceNumberLock)
                    {
                        sequenceNumber = m_NotificationSequenceNumber + 1;
                    }

                    // Stays null for events that send nothing, including Logon or Reconnect
                    // without session data, so the reply check after the switch skips processing
                    // for them.
                    NotifyBrokerReply brokerReply = null;

                    switch (sessionEvent)
                    {
                        case AgentSessionEvent.LogonComplete:
                            {
                                // Stamps the current UTC time and reads no session data, so this
                                // request is sent even when ThisSessionsData is null.
                                var request = new LogonCompleteRequest()
                                {
                                    SequenceNumber = sequenceNumber.Value,
                                    SessionKey = sessionKey,
                                    Timestamp = DateTime.UtcNow,
                                    WorkerId = workerId,
                                };

                                brokerReply = this.m_Sink.LogonComplete(request);
                                success = true;
                                // Falls back to placeholder text when the broker address or
                                // session data is missing, so the trace can still be written in
                                // either case.
                                AoTracing.AoTraceInfo(
                                    "STATUS UPDATE Logon Complete: Session Key: {0}, Broker IP: {1}, Connection Mode: {2}",
                                    sessionKey.ToString(),
                                    this.m_InformationManager.RegisteredDdcIp ?? "NULL_REGISTEREDDDCIP",
                                    thisSessionsData != null ? thisSessionsData.ConnectionMode.ToString() : "NULL_THISSESSIONSDATA"
                                );

                                // The CDE event is recorded before ProcessBrokerReply runs, so it
                                // is written even when the broker result is false and the reply
                                // check after the switch throws.
                                CdeEvents.BrokerAgentEvents.BrokerAgentLogonComplete(
                                        request.SessionKey.ToString(),
                                        request.SequenceNumber,
                                        brokerReply.Result
                                );

                                break;
                            }
                        case AgentSessionEvent.Logon:
                            {
                                // Without session data the Logon case sends nothing, and success
                                // and reply both stay false.
                                if (thisSessionsData != null)
                                {
                                    AppState appState;
                                    // The published name decides the reported state: a PreLaunch
                                    // resource type gives PreLaunched, None or Desktop gives
                                    // Desktop, and any other type gives Active.
                                    CbpResourceType resourceType = LaunchManager.GetResourceType(thisSessionsData.PublishedName, true);
                                    if (resourceType == CbpResourceType.PreLaunch)
                                    {
                                        appState = AppState.PreLaunched;
                                        Log.BrokerAgent.TraceInformation("NotificationServiceClassCBPV1_5.NotifySessionEvent({0}): Switching AppState to 'PreLaunched' since the session was started using {1}", sessionKey, thisSessionsData.PublishedName);
                                    }
                                    else if (resourceType == CbpResourceType.None || resourceType == CbpResourceType.Desktop)
                                    {
                                        appState = AppState.Desktop;
                                        Log.BrokerAgent.TraceInformation("NotificationServiceClassCBPV1_5.NotifySessionEvent({0}): Switching AppState to 'Desktop' since the session was started using '{1}'", sessionKey, AgentTraceSupportMethods.TraceBrowserName(thisSessionsData.PublishedName));
                                    }
                                    else
                                    {
                                        appState = AppState.Active;
                                        Log.BrokerAgent.TraceInformation("NotificationServiceClassCBPV1_5.NotifySessionEvent({0}): Switching AppState to 'Active' since the session is not a desktop or pre-launched app session", sessionKey);
                                    }

                                    // The timestamp is the session's logon time, not the current
                                    // time. Client and connected-via addresses are parsed only
                                    // when non-empty. IPAddress.Parse throws FormatException on
                                    // text that is not an address, which leaves this case before
                                    // the broker call; the exception reaches the caller after the
                                    // finally block logs.
                                    var request = new LogonRequest()
                                    {
                                        SequenceNumber = sequenceNumber.Value,
                                        SessionKey = sessionKey,
                                        WorkerId = workerId,
                                        ClientBuildNumber = thisSessionsData.ClientBuildNumber,
                                        ClientHardwareId = thisSessionsData.ClientHardwareId,
                                        ClientProductId = thisSessionsData.ClientProductId,
                                        ClientIp = !String.IsNullOrEmpty(thisSessionsData.ClientIP) ? System.Net.IPAddress.Parse(thisSessionsData.ClientIP) : null,
                                        ClientName = thisSessionsData.ClientName,
                                        ClientVersion = thisSessionsData.ClientVersion,
                                        ConnectedViaIp = !String.IsNullOrEmpty(thisSessionsData.ConnectedViaIP) ? System.Net.IPAddress.Parse(thisSessionsData.ConnectedViaIP) : null,
                                        EncryptionLevel = (int)thisSessionsData.EncryptionLevel,
                                        RdsCal = rdsCal,
                                        RdsCalId = rdsCalId,
                                        Timestamp = thisSessionsData.LogonTime,
                                        UserSid = thisSessionsData.UserSid,
                                        DisplayDomain = thisSessionsData.DomainName,
                                        DisplayUserName = thisSessionsData.UserName,
                                        IsBrokered = thisSessionsData.IsBrokered,
                                        AppState = appState.ToString(),
                                        IsAnonymous = thisSessionsData.IsAnonymous,
                                        LogonComplete = sessionEntry.LogonComplete,
                                        ConnectionMode = thisSessionsData.ConnectionMode.ToString(),
                                        Protocol = Stack2Cbp.StackProtocolToCpbSessionProtocol(thisSessionsData.Protocol).ToString(),
                                        DisplayHorizontalResolution = thisSessionsData.DisplayHorizontalResolution,
                                        DisplayVerticalResolution = thisSessionsData.DisplayVerticalResolution
                                    };

                                    brokerReply = this.m_Sink.Logon(request);

                                    success = true;

                                    // The user SID is traced only as a SHA-256 hash of its UTF-8
                                    // bytes. BitConverter.ToString writes hyphen-separated hex
                                    // pairs, so the 32 hash bytes become 95 characters. A null SID
                                    // is replaced with placeholder text.
                                    string userSidHash = "";
                                    if (thisSessionsData.UserSid != null)
                                    {
                                        using (var sha256 = BrokerAgent.BrokerAgentSHAFactory.CreateSHA256())
                                        {
                                            userSidHash = BitConverter.ToString(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(thisSessionsData.UserSid)));
                                        }
                                    }
                                    else
                                    {
                                        userSidHash = "NULL_THISSESSIONDATA OR NULL_USERSID";
                                    }

                                    // The client product ID is formatted with the invariant
                                    // culture, so the trace text does not change with the
                                    // machine's regional settings.
                                    AoTracing.AoTraceInfo(
@"STATUS UPDATE Logon: Session Key: {0}, Broker IP: {1}, Protocol: {2}, IsBrokered: {3}, AppState: {4}, User SID Hash: {5}, Client product ID: {6}, Client: version: {7} build: {8}, LogonComplete: {9}, IsAnonymous: {10}, Connection mode: {11}",
                                        sessionKey.ToString(),
                                        this.m_InformationManager.RegisteredDdcIp ?? "NULL_REGISTEREDDDCIP",
                                        Stack2Cbp.StackProtocolToCpbSessionProtocol(thisSessionsData.Protocol).ToString(),
                                        thisSessionsData.IsBrokered.ToString(),
                                        appState.ToString(),
                                        userSidHash,
                                        thisSessionsData.ClientProductId.ToString("G", System.Globalization.CultureInfo.InvariantCulture),
                                        thisSessionsData.ClientVersion ?? "NULL_THISSESSIONSDATA OR NULL_CLIENTVERSION",
                                        thisSessionsData.ClientBuildNumber ?? "NULL_THISSESSIONSDATA OR NULL_CLIENTBUILDNUMBER",
                                        sessionEntry.LogonComplete.ToString(),
                                        thisSessionsData.IsAnonymous.ToString(),
                                        thisSessionsData.ConnectionMode.ToString()
                                    );

                                    CdeEvents.BrokerAgentEvents.BrokerAgentLogon(
                                            request.SessionKey.ToString(),
                                            request.SequenceNumber,
                                            request.IsBrokered,
                                            request.DisplayUserName,
                                            request.ClientName,
                                            request.LogonComplete,
                                            brokerReply.Result
                                    );
                                }
                            }
                            break;

                        case AgentSessionEvent.Terminate:
                            {
                                // The terminate reason is sent as the enum value's ToString text.
                                // The request stamps the current UTC time, since no session data
                                // is needed.
                                var request = new TerminatedRequest()
                                {
                                    SequenceNumber = sequenceNumber.Value,
                                    SessionKey = sessionKey,
                                    Timestamp = DateTime.UtcNow,
                                    WorkerId = workerId,
                                    TerminatedReason = reasonCode.ToString()
                                };

                                brokerReply = this.m_Sink.Terminated(request);
                                success = true;
                                // The session's metadata registry key is removed right after the
                                // broker call returns and before ProcessBrokerReply, so it goes
                                // even when the broker answers false. If the Terminated call
                                // itself throws, the key is left in place.
                                this.m_InformationManager.VdaMetaData.RemoveSessionMetaDataRegistryKey(sessionKey);
                                AoTracing.AoTraceInfo(
                                    "STATUS UPDATE Terminated: Session Key: {0}, Broker IP: {1}, Reason code: {2}, Result {3}",
                                    sessionKey.ToString(),
                                    this.m_InformationManager.RegisteredDdcIp ?? "NULL_REGISTEREDDDCIP",
                                    reasonCode.ToString(),
                                    brokerReply.Result
                                );

                                CdeEvents.BrokerAgentEvents.BrokerAgentTerminate(
                                        request.SessionKey.ToString(),
                                        request.SequenceNumber,
                                        request.TerminatedReason,
                                        brokerReply.Result
                                );
                                break;
                            }
 
                        case AgentSessionEvent.Disconnect:
                            {
                                // Disconnect and PreLogoff carry only the session key, worker ID,
                                // sequence number and current UTC time, so neither needs session
                                // data.
                                var request = new DisconnectRequest()
                                {
                                    SequenceNumber = sequenceNumber.Value,
                                    SessionKey = sessionKey,
                                    Timestamp = DateTime.UtcNow,
                                    WorkerId = workerId
                                };

                                brokerReply = this.m_Sink.Disconnect(request);
                                success = true;
                                AoTracing.AoTraceInfo(
                                    "STATUS UPDATE Disconnect: Session Key: {0}, Broker IP: {1}, Result {2}",
                                    sessionKey.ToString(),
                                    this.m_InformationManager.RegisteredDdcIp ?? "NULL_REGISTEREDDDIP",
                                    brokerReply.Result
                                );

                                CdeEvents.BrokerAgentEvents.BrokerAgentDisconnect(
                                        request.SessionKey.ToString(),
                                        request.SequenceNumber,
                                        brokerReply.Result
                                );
                                break;
                            }
                            
                        case AgentSessionEvent.Reconnect:
                            {
                                // Reconnect builds the same client, address, licence, protocol and
                                // display fields as Logon, but without AppState, user SID, display
                                // names, IsAnonymous or LogonComplete. Like Logon, it sends
                                // nothing when session data is null.
                                if (thisSessionsData != null)
                                {
                                    var request = new ReconnectRequest()
                                    {
                                        SequenceNumber = sequenceNumber.Value,
                                        SessionKey = sessionKey,
                                        WorkerId = workerId,
                                        ClientBuildNumber = thisSessionsData.ClientBuildNumber,
                                        ClientHardwareId = thisSessionsData.ClientHardwareId,
                                        ClientProductId = thisSessionsData.ClientProductId,
                                        ClientIp = !String.IsNullOrEmpty(thisSessionsData.ClientIP) ? System.Net.IPAddress.Parse(thisSessionsData.ClientIP) : null,
                                        ClientName = thisSessionsData.ClientName,
                                        ClientVersion = thisSessionsData.ClientVersion,
                                        ConnectedViaIp = !String.IsNullOrEmpty(thisSessionsData.ConnectedViaIP) ? System.Net.IPAddress.Parse(thisSessionsData.ConnectedViaIP) : null,
                                        EncryptionLevel = (int)thisSessionsData.EncryptionLevel,
                                        RdsCal = rdsCal,
                                        RdsCalId = rdsCalId,
                                        ConnectionMode = thisSessionsData.ConnectionMode.ToString(),
                                        Timestamp = thisSessionsData.LogonTime,
                                        IsBrokered = thisSessionsData.IsBrokered,
                                        Protocol = Stack2Cbp.StackProtocolToCpbSessionProtocol(thisSessionsData.Protocol).ToString(),
                                        DisplayHorizontalResolution = thisSessionsData.DisplayHorizontalResolution,
                                        DisplayVerticalResolution = thisSessionsData.DisplayVerticalResolution
                                    };

                                    brokerReply = this.m_Sink.Reconnect(request);
                                    success = true;
                                    AoTracing.AoTraceInfo(
@"STATUS UPDATE Reconnect	Session Key: {0}, Broker IP: {1}, Protocol: {2}, IsBrokered: {3}, Client product ID: {4}, Client: version: {5}, build: {6}, Connection mode: {7}, Result {8}",
                                        sessionKey.ToString(),
                                        this.m_InformationManager.RegisteredDdcIp ?? "NULL_REGISEREDDDCIP",
                                        Stack2Cbp.StackProtocolToCpbSessionProtocol(thisSessionsData.Protocol).ToString(),
                                        thisSessionsData.IsBrokered.ToString(),
                                        thisSessionsData.ClientProductId.ToString("G", System.Globalization.CultureInfo.InvariantCulture),
                                        thisSessionsData.ClientVersion ?? "NULL_THISSESSIONSDATA OR NULL_CLIENTVERSION",
                                        thisSessionsData.ClientBuildNumber ?? "NULL_THISSESSIONSDATA OR NULL_CLIENTBUILDNUMBER",
                                        thisSessionsData.ConnectionMode.ToString(),
                                        brokerReply.Result
                                    );
                                    
                                    CdeEvents.BrokerAgentEvents.BrokerAgentReconnect(
                                        request.SessionKey.ToString(),
                                        request.SequenceNumber,
                                        request.IsBrokered,
                                        request.ClientName,
                                        brokerReply.Result
                                    );
                                }
                            }
                            break;

                        case AgentSessionEvent.PreLogoff:
                            {
                                var request = new PreLogoffRequest()
                                {
                                    SequenceNumber = sequenceNumber.Value,
                                    SessionKey = sessionKey,
                                    Timestamp = DateTime.UtcNow,
                                    WorkerId = workerId
                                };

                                brokerReply = this.m_Sink.PreLogoff(request);
                                success = true;
                                AoTracing.AoTraceInfo("STATUS UPDATE PreLogoff: Session Key: {0}, Broker IP: {1}, Result {2}", 
                                    sessionKey.ToString(), 
                                    this.m_InformationManager.RegisteredDdcIp ?? "NULL_REGISTEREDDDCIP",
                                    brokerReply.Result
                                );

                                CdeEvents.BrokerAgentEvents.BrokerAgentPrelogoff(
                                        request.SessionKey.ToString(),
                                        request.SequenceNumber,
                                        brokerReply.Result
                                );

                                break;
                            }
                            
                        case AgentSessionEvent.Linger:
                            {
                                // Linger does not know the previous state of the session.
                                // This means that it is easier here to simply notify the Broker by supplying the current state of the Session (leave it up to Broker to take context into account)

                                var request = new AppChangeRequest()
                                {
                                    SessionKey = sessionKey,
                                    Timestamp = DateTime.UtcNow,
                                    WorkerId = workerId,
                                    SequenceNumber = sequenceNumber.Value,
                                    AppState = AppState.Lingering.ToString(),
                                    Applications = new Dictionary<string, SessionApplication>()
                                };

                                // The empty Applications dictionary reports no per-application
                                // counts, so only the state value describes the session to the
                                // broker.
                                brokerReply = this.m_Sink.AppChange(request);
                                success = true;

                                CdeEvents.BrokerAgentEvents.BrokerAgentAppChange(
                                        request.SessionKey.ToString(),
                                        request.SequenceNumber,
                                        request.AppState,
                                        brokerReply.Result
                                );

                                break;
                            }

                        case AgentSessionEvent.Connect:
                            {
                                // Connect does not know the previous state of the session.
                                // This means that it is easier here to simply notify the Broker by supplying the current state of the Session (let it up to Broker to take context into account)
                                var request = new AppChangeRequest()
                                {
                                    SessionKey = sessionKey,
                                    Timestamp = DateTime.UtcNow,
                                    WorkerId = workerId,
                                    SequenceNumber = sequenceNumber.Value,
                                    AppState = AppState.Lingering.ToString(),
                                    Applications = new Dictionary<string, SessionApplication>()
                                };

                                brokerReply = this.m_Sink.AppChange(request);

                                success = true;
                                CdeEvents.BrokerAgentEvents.BrokerAgentAppChange(
                                        request.SessionKey.ToString(),
                                        request.SequenceNumber,
                                        request.AppState,
                                        brokerReply.Result
                                );
                            }
                            break;

                        case AgentSessionEvent.ShadowConnect:
                        case AgentSessionEvent.ShadowDisconnect:
                            {
                                Log.BrokerAgent.TraceError("NotificationServiceClassCBPV1_5.NotifySessionEvent - sessionEvent not implemented");
                            }
                            break;

                        default:
                            Log.BrokerAgent.TraceError("NotificationServiceClassCBPV1_5.NotifySessionEvent - Invalid sessionEvent");
                            break;
                    }

                    // Only events that actually reached the broker get here. The event's name is
                    // passed on as the text of the exception thrown on a false Result, for example
                    // "Terminate".
                    if (brokerReply != null)
                    {
                            
                        this.ProcessBrokerReply(brokerReply, sessionEvent.ToString());
                        reply = true;
                    }
                }
            }
            finally
            {
                // Runs on every path, including when the sink is null or a call throws. The
                // brokering mode logged is the one from the last registration, and userSid is null
                // when session data is missing.
                if (CbpLogging.IsEnabled)
                {
                    // Parameters:
                    //   traceMarker
                    //   sessionEvent
                    //   sessionBrokeringMode
                    //   cbpDdcVersion
                    //   computerSid
                    //   sessionKey
                    //   sequenceNumber
                    //   userSid
                    //   terminateReasonCode
                    //   success
                    //   notified
                    //   isInitialised
                    CbpLogging.LogCbpNotifySessionEvent(
                        traceMarker: TracePrefix.AgentTracePrefix,
                        sessionEvent: sessionEvent.ToString(),
                        sessionBrokeringMode: this.m_SessionBrokeringMode.ToString(),
                        cbpDdcVersion: CbpVersion.CBPv1_5.ToString(),
                        computerSid: this.m_InformationManager.ComputerSID,
                        sessionKey: sessionKey,
                        sequenceNumber: sequenceNumber ?? -1L,
                        userSid: thisSessionsData != null ? thisSessionsData.UserSid : null,
                        terminateReasonCode: reasonCode.ToString(),
                        success: success,
                        notified: reply,
                        isInitialised: (this.m_Sink != null));
                }
                // The Success field is success && reply. A call that reached the broker but got a
                // false Result therefore shows Success false, Notified true and ReplyProcessed
                // false.
                Log.BrokerAgent.TraceExit("=========>>>>> NotificationServiceClassCBPV1_5.NotifySessionEvent - (SessionKey:{0}, SessionEvent:{1}, Success:{2}, Notified:{3}, ReplyProcessed:{4}, SinkInit:{5}, ReasonCode:{6}, WorderId:{7}, RdsCalId:{8}, SequenceNumber:{9})",
                    sessionKey, sessionEvent, (success && reply), success, reply, (this.m_Sink != null), reasonCode,
                    String.IsNullOrEmpty(workerId) ? "<UNKNOWN WORKER ID>" : workerId, rdsCalId, 
                    sequenceNumber.HasValue ? sequenceNumber.Value.ToString(CultureInfo.InvariantCulture) : "<UNKNOWN SEQUENCE NUMBER>");

            }
            
        }
        
        /// <summary>
        /// Builds one AppChange request listing the session's applications and their instance
        /// counts, and decides which app state to report. It sends the request unless the change
        /// concerns a pre-launched session with nothing else running.
        /// </summary>
        public void NotifyAppEvent(NotifyAppEntry appEntry)
        {
            bool success = false;
            bool reply = false;
            long? sequenceNumber = null;
            // Starts at NoApps and is overwritten by the session's stored state at the top of the
            // try block; whichever value is current at the end is what the logs report.
            AppState appState = AppState.NoApps;
            bool appChangeIsSkipped = false;

            Guid sessionKey = appEntry.SessionKey;
            AgentAppEvent appEvent = appEntry.AppEvent;
            string browserName = appEntry.BrowserName;         // this could be an array of dictionaries, not needed to convert
            AgentSessionData thisSessionsData = appEntry.ThisSessionsData;
            IDictionary<string, AppCount> sessionApplications = appEntry.SessionApplications;

            try
            {
                // The state is read before the sink check, so the logs show the session's stored
                // state even when no channel is open.
                appState = thisSessionsData.AppState;
                if (this.m_Sink != null)
                {

                    lock (SequenceNumberLock)
                    {
                        // Uses the same plus-one read as NotifySessionEvent; the counter moves
                        // only when ProcessBrokerReply sees a true Result.
                        sequenceNumber = m_NotificationSequenceNumber + 1;
                    }

                    string workerId = this.m_InformationManager.ServerConnectionWorkerId;
                    var applicationHaveRunningApp = false;
                    var appChange = new AppChangeRequest()
                    {
                        SessionKey = sessionKey,
                        Timestamp = DateTime.UtcNow,
                        WorkerId = workerId,
                        SequenceNumber = sequenceNumber.Value,
                        Applications = new Dictionary<string, SessionApplication>(),
                    };

                    // Pre-launch applications are left out of the request entirely. Every other
                    // app is listed with its instance count, including apps at zero. For example,
                    // A with 0 instances and pre-launch B with 2 gives Applications {A: 0} and no
                    // running app.
                    foreach (var app in sessionApplications)
                    {
                        if (LaunchManager.GetResourceType(app.Key, true) == CbpResourceType.PreLaunch)
                        {
                            Log.BrokerAgent.TraceInformation("NotificationServiceClassCBPV1_5.NotifyAppEvent({0}): Suppressing app notification for pre-launch app:{1}", sessionKey, app.Key);
                            continue;
                        }

                        appChange.Applications[app.Key] = new SessionApplication() { Instances = app.Value.Count };
                        // Marks whether any listed, non-pre-launch app has at least one instance;
                        // it drives both the skip check and the state switch below.
                        if (!applicationHaveRunningApp && app.Value.Count > 0)
                        {
                            applicationHaveRunningApp = true;
                        }
                    }

                    // A pre-launched session with nothing else running is not reported. The method
                    // returns from inside the try block, the finally block still logs with
                    // appChangeIsSkipped true, and the counter is left unchanged.
                    if (!applicationHaveRunningApp && appState == AppState.PreLaunched)
                    {
                        Log.BrokerAgent.TraceInformation("NotificationServiceClassCBPV1_5.NotifyAppEvent({0}): Not reported to broker, since this app change is for a pre-launch application: {1}", sessionKey, browserName);
                        appChangeIsSkipped = true;
                        return;
                    }

                    // With no running apps, a state other than Lingering becomes NoApps; with
                    // running apps, a state other than Active becomes Active. The other pairs keep
                    // the stored state: a lingering session with no apps stays Lingering, and an
                    // active session with apps stays Active.
                    if (!applicationHaveRunningApp && thisSessionsData.AppState != AppState.Lingering)
                    {
                        Log.BrokerAgent.TraceInformation("NotificationServiceClassCBPV1_5.NotifyAppEvent({0}): No running apps reported and session not lingering switching AppState to 'NoApps'", sessionKey);
                        appState = AppState.NoApps;
                    }
                    else if (applicationHaveRunningApp && appState != AppState.Active)
                    {
                        Log.BrokerAgent.TraceInformation("NotificationServiceClassCBPV1_5.NotifyAppEvent({0}): Running apps reported switching AppState from '{1}' to 'Active'", sessionKey, appState);
                        appState = AppState.Active;
                    }

                    appChange.AppState = appState.ToString();
                    NotifyBrokerReply brokerReply = this.m_Sink.AppChange(appChange);
                    success = true;

                    // The CDE event reads the reply's Result before ProcessBrokerReply, so it is
                    // recorded even when a false Result then throws.
                    CdeEvents.BrokerAgentEvents.BrokerAgentAppChange(
                            appChange.SessionKey.ToString(),
                            appChange.SequenceNumber,
                            appChange.AppState,
                            brokerReply.Result
                    );

                    // The failure text is "NotifyAppEvent -" followed directly by the app event's
                    // name, with no space after the dash.
                    this.ProcessBrokerReply(brokerReply, "NotifyAppEvent -" + appEvent);
                    reply = true;
                }
            }
            finally
            {
                // The logged application list comes from the full input dictionary, pre-launch
                // entries included, as comma-separated name=count pairs such as "A=0,B=2". The
                // sequence number is logged as -1 when no channel was open.
                if (CbpLogging.IsEnabled)
                {
                    // Parameters:
                    //   traceMarker
                    //   sessionBrokeringMode
                    //   cbpDdcVersion
                    //   computerSid
                    //   sessionKey
                    //   appEvent
                    //   browserName
                    //   sequenceNumber
                    //   sessionApplications
                    //   userSid
                    //   success
                    //   notified
                    //   isInitialised
                    //   appState
                    //   appChangeIsSkipped
                    CbpLogging.LogCbpNotifyApp(
                        traceMarker: TracePrefix.AgentTracePrefix,
                        sessionBrokeringMode: this.m_SessionBrokeringMode.ToString(),
                        cbpDdcVersion: CbpVersion.CBPv1_5.ToString(),
                        computerSid: this.m_InformationManager.ComputerSID,
                        sessionKey: sessionKey,
                        appEvent: (int)appEvent,
                        browserName: browserName,
                        sequenceNumber: sequenceNumber ?? -1,
                        sessionApplications: string.Join(",", sessionApplications.Select(x => x.Key + "=" + x.Value.Count).ToArray()),
                        userSid: thisSessionsData != null ? thisSessionsData.UserSid : null,
                        success: success,
                        notified: reply,
                        isInitialised: (this.m_Sink != null),
                        appState: appState.ToString(),
                        appChangeIsSkipped: appChangeIsSkipped);
                }
                // The browser name goes through TraceBrowserName before tracing, as in the Logon
                // desktop trace; the state shown is the one decided above, or the stored one if
                // the method returned early.
                Log.BrokerAgent.TraceExit("=========>>>>> NotificationServiceClassCBPV1_5.NotifyAppEvent - (Success:{0}, Skipped:{1}, Notified:{2}, ReplyProcessed:{3}, SinkInit:{4}, SessionKey:{5}, AppEvent:{6}, BrowserName:'{7}', SequenceNumber:{8}, AppState: {9})",
                    (success && reply), appChangeIsSkipped, success, reply, (this.m_Sink != null), sessionKey, appEvent, AgentTraceSupportMethods.TraceBrowserName(browserName),
                    sequenceNumber.HasValue ? sequenceNumber.Value.ToString(CultureInfo.InvariantCulture) : "<UNKNOWN SEQUENCE NUMBER>", appState.ToString());
            }
        }

        /// <summary>
        /// logonComplete is true if the logon is fully complete i.e. user logon scripts and GPOs have applied successfully
        /// </summary>
        public void NotifyUserToken(Guid sessionKey, IntPtr userToken, bool logonComplete, string userSID)
        {
            // Sends the user's SID to the broker for this session, plus a stored user token on
            // channels that are IRpcProxy. After an accepted reply, it creates the session's
            // metadata registry key from the token.
            bool success = false;
            bool reply = false;
            long? sequenceNumber = null;
            // Stays empty when no channel is open, and the CBP log then records an empty user SID.
            string sID = string.Empty;
            try
            {
                if (this.m_Sink != null)
                {
                    // Uses the same plus-one read as the other notify methods; the counter moves
                    // only in ProcessBrokerReply.
                    lock (SequenceNumberLock)
                    {
                        sequenceNumber = m_NotificationSequenceNumber + 1;
                    }

                    // Now that we're using the new NotifyProtocol channel for communication with the DDC proxies, it is no
                    // longer feasable to include the user token as part of the request over the wire.  Instead we are using
                    // use the user SID as the identifier instead.  Since VDA's are not allowed to join a multiple forest
                    // topology, we know are windows user SIDs should not overlap across multiple domains.

                    if (InformationManager.g_BrokerAgentOS == BrokerAgentOS.Windows)
                    {
                        // On Windows the SID comes from the token itself through a WindowsIdentity
                        // disposed right after, and it becomes empty when the identity carries no
                        // user SID.
                        using (WindowsIdentity currentUser = new WindowsIdentity(userToken))
                        {
                            sID = ((currentUser.User != null) ? currentUser.User.ToString() : string.Empty);
                        }
                    }
                    else
                    {
                        // Other operating systems take the caller's userSID as given, so the SID
                        // sent is whatever the caller passed.
                        sID = userSID;
                    }
                    NotifyBrokerReply brokerReply = null;

                    // If this is a newer broker proxy support the UserNotify2 command
                    if (this.m_Sink as IRpcProxy != null)
                    {

                        // Reached only when the sink also implements IRpcProxy. The token is read
                        // from the session's data storage; a missing token is traced as an error,
                        // but the request is still sent with an empty string.
                        string sUserToken = "";

                        using (var sessionDataStorage = new SessionDataStorage(sessionKey))
                        {
                            sUserToken = sessionDataStorage.UserToken;

                            if (String.IsNullOrEmpty(sUserToken))
                            {
                                Log.BrokerAgent.TraceError("NotificationServiceClassCBPV1_5.NotifyUserToken UserNotify2Token is null or empty");
                            }
                        }

                        // Only whether a token exists is traced, not its contents.
                        Log.BrokerAgent.TraceInformation("NotificationServiceClassCBPV1_5.NotifyUserToken with UserNotifyRequest2: {0}", String.IsNullOrEmpty(sUserToken) ? "<no token>" : "<token present>");

                        var userNotifyRequest = new UserNotifyRequest2()
                        {
                            SequenceNumber = sequenceNumber.Value,
                            SessionKey = sessionKey,
                            WorkerId = this.m_InformationManager.ServerConnectionWorkerId,
                            LogonComplete = logonComplete,
                            UserToken = sUserToken,
                        };

                        userNotifyRequest.UserSid = sID;

                        brokerReply = this.m_Sink.UserNotify2(userNotifyRequest);
                        success = true;
                        // ProcessBrokerReply runs before the CDE event here, unlike in the session
                        // and app notifications. A false Result throws before the event is
                        // recorded and before the metadata key is created.
                        this.ProcessBrokerReply(brokerReply, "NotifyUserToken");
                        reply = true;
                        
                        CdeEvents.BrokerAgentEvents.BrokerAgentUserNotify(
                                userNotifyRequest.SessionKey.ToString(),
                                userNotifyRequest.SequenceNumber,
                                false,          // old code set this to false : userNotifyRequest.FlushUserCache,
                                userNotifyRequest.UserSid,
                                brokerReply.Result
                        );

                    }
                    else // older broker support only UserNotify
                    {
                        // Channels that are not IRpcProxy get the older request type, which has no
                        // user token field.
                        Log.BrokerAgent.TraceInformation("NotificationServiceClassCBPV1_5.NotifyUserToken with UserNotifyRequest");

                        var userNotifyRequest = new UserNotifyRequest()
                        {
                            SequenceNumber = sequenceNumber.Value,
                            SessionKey = sessionKey,
                            WorkerId = this.m_InformationManager.ServerConnectionWorkerId,
                            LogonComplete = logonComplete,
                        };

                        userNotifyRequest.UserSid = sID;

                        brokerReply = this.m_Sink.UserNotify(userNotifyRequest);
                        success = true;
                        this.ProcessBrokerReply(brokerReply, "NotifyUserToken");
                        reply = true;

                        CdeEvents.BrokerAgentEvents.BrokerAgentUserNotify(
                            userNotifyRequest.SessionKey.ToString(),
                            userNotifyRequest.SequenceNumber,
                            false,          // old code set FlushUserCache to false always - userNotifyRequest.FlushUserCache, 
                            userNotifyRequest.UserSid,
                            brokerReply.Result
                        );

                    }

                    // Creating the metadata key uses the raw token and runs only after the reply
                    // was accepted; any exception above skips it.
                    this.m_InformationManager.VdaMetaData.CreateSessionMetaDataRegistryKey(sessionKey, userToken);

                }
            }
            finally
            {
                if (CbpLogging.IsEnabled)
                { 
                    // Parameters:
                    //   traceMarker
                    //   sessionBrokeringMode
                    //   cbpDdcVersion
                    //   computerSid
                    //   sessionKey
                    //   sequenceNumber
                    //   userSid
                    //   success
                    //   notified
                    //   isInitialised
                    CbpLogging.LogCbpNotifyUserToken(
                        traceMarker: TracePrefix.AgentTracePrefix,
                        sessionBrokeringMode: this.m_SessionBrokeringMode.ToString(),
                        cbpDdcVersion: CbpVersion.CBPv1_5.ToString(),
                        computerSid: this.m_InformationManager.ComputerSID,
                        sessionKey: sessionKey,
                        sequenceNumber: sequenceNumber ?? -1,
                        userSid: sID,
                        success: success,
                        notified: reply,
                        isInitialised: (this.m_Sink != null));
                }
                Log.BrokerAgent.TraceExit("=========>>>>> NotificationServiceClassCBPV1_5.NotifyUserToken - (Success:{0}, Notified:{1}, ReplyProcessed:{2}, SinkInit:{3}, SessionKey:{4}, UserToken:{5}, SequenceNumber:{6}, Logon Complete {7})",
                    (success && reply), success, reply, (this.m_Sink != null), sessionKey, userToken,
                    sequenceNumber.HasValue ? sequenceNumber.Value.ToString(CultureInfo.InvariantCulture) : "<UNKNOWN SEQUENCE NUMBER>", logonComplete);
            }
        }

        #region INotificationManagerInternal Members

        /// <summary>
        /// Create a notification manager client.  Store it as a private handle which will be used
        /// for all interactions with the DDC.
        /// </summary>
        public void OpenChannel()
        {
            // m_Sink is overwritten with the new channel. The multiple-forest flag comes from the
            // information manager, and an open while one is already counted is traced as an error
            // by IncrementOpenChannelCount.
            this.m_Sink = this.m_InformationManager.ControllerChannelFactory.CreateControllerChannel<INotifyBroker>(
                this.m_SinkServices, true, this.m_InformationManager.SupportMultipleForestEnvironment,
                hasSpnInSandbox: true);
            IncrementOpenChannelCount();
        }

        /// <summary>
        /// Create channel using user token passed as parameter
        /// </summary>
        public void OpenChannel(IntPtr userToken)
        {
            // The channel is created while impersonating the token's user.
            using (WindowsIdentity userSecurityContext = new WindowsIdentity(userToken))
            {
                // RunImpersonated runs the delegate synchronously and restores the caller's
                // identity afterwards, even if the factory throws. The count is raised only when
                // creation succeeds, and the multiple-forest argument is fixed at true in this
                // overload.
                WindowsIdentity.RunImpersonated(userSecurityContext.AccessToken, () =>
                {
                    this.m_Sink = this.m_InformationManager.ControllerChannelFactory.CreateControllerChannel<INotifyBroker>(
                        this.m_SinkServices, true, true, false);
                    IncrementOpenChannelCount();
                });
            }
        }

        /// <summary>
        /// Create notify broker channel using login session ticket cache and uid of the user.
        /// </summary>
        /// <param name="TicketCache">login session ticket cache</param>
        /// <param name="Uid">uid of the user</param>
        public void OpenChannel(string TicketCache, int Uid)
        {
            // Uses the factory overload that takes a ticket cache and numeric user ID instead of a
            // token; the count is raised only after the factory returns.
            this.m_Sink = this.m_InformationManager.ControllerChannelFactory.CreateControllerChannel<INotifyBroker>(this.m_SinkServices, TicketCache, Uid);
            IncrementOpenChannelCount();
        }

        public void CloseChannel()
        {
            // m_Sink is passed by reference to build the client channel that the controller
            // factory then closes. The count is lowered and the sink cleared, so later notify
            // calls send nothing until another OpenChannel.
            IAgentClientChannel channel = InformationManager.g_ClientChannelFactory.CreateClientChannel(ref m_Sink);
            this.m_InformationManager.ControllerChannelFactory.CloseConnectionChannel(channel);
            DecrementOpenChannelCount();
            this.m_Sink = null;
        }
        #endregion

        #region CBP Broker Reply Methods

        /// <summary>
        /// Pre-increments, so the first open gives 1 with no trace, and a second open without a
        /// close gives 2, which is traced as an error.
        /// </summary>
        private void IncrementOpenChannelCount()
        {
            if (++this.m_OpenChannelCount > 1)
            {
                Log.BrokerAgent.TraceError("NotificationServiceClassCBPV1_5.IncrementOpenChannelCount: Increment m_OpenChannelCount > 1 error = {0}", this.m_OpenChannelCount);
            }
        }

        /// <summary>
        /// Pre-decrements: closing from 1 gives 0 silently, while closing from 2 gives 1 and is
        /// traced as an error.
        /// </summary>
        private void DecrementOpenChannelCount()
        {
            if (--this.m_OpenChannelCount > 0)
            {
                Log.BrokerAgent.TraceError("NotificationServiceClassCBPV1_5.DecrementOpenChannelCount: Decrement m_OpenChannelCount > 0 error = {0}", this.m_OpenChannelCount);
            }
        }

        /// <summary>
        /// An exception string should be supplied for CBP API calls that returned failure without throwing exception.
        /// </summary>
        /// <param name="reply">gives unknown type of NotifyBrokerReply (actual object may be returned by the specific call (NotifyListenerStateChange, AppChange, Logon etc)</param>
        /// <param name="exceptionString">When the session manager doesn't throw CTXBrokerCBPV15Exception for 'Logon API presence detected' CbpBrokerServiceErrors.LogonAlreadyCalled, instead returns false, that exception is thrown here</param>
        private void ProcessBrokerReply(NotifyBrokerReply reply, string exceptionString)
        {
            // A null reply is ignored: no messages are queued, the counter does not move and
            // nothing is thrown.
            if (reply != null)
            {
                if (reply.Messages != null)
                {
                    // Plugin messages are queued before the result is checked, so they are queued
                    // even when the result is false and the method throws.
                    this.m_InformationManager.PluginCommandQueue.QueuePluginMessages(reply.Messages);
                }

                if (reply.Result)
                {
                    // Only an accepted reply advances the shared counter, and by exactly one,
                    // which moves the next request's number on.
                    lock (SequenceNumberLock)
                    {
                        m_NotificationSequenceNumber++;
                    }
                }
                else
                {
                    // The exception text is the caller's label, for example "NotifyUserToken". The
                    // exception leaves the caller only after that caller's finally block has
                    // logged the attempt.
                    Log.BrokerAgent.TraceError("NotificationManagerCBPV1_5.ProcessBrokerReply: {0}: Error reply from DDC", exceptionString);
                    // Syncronous exception will be caught and converted to LogonAbort protocol message.
                    throw new NotificationCbpv15Exception(exceptionString);
                }
            }
        }

        #endregion
    }
}
