/*
 * Connects the agent to the session stack control server, forwards agent-initiated session,
 * recording, licence and capability calls to it, and answers the stack's callbacks. Callbacks are
 * answered by validating connections and apps through LaunchManager and by passing session, app
 * and listener events on to the information manager's notification manager. Initialize must run
 * first to pick the stack control. After that, every forwarding call goes through ConnectedStack,
 * which reconnects whenever the connected flag is clear. A service shutdown callback clears that
 * flag, so the next call reconnects. The connected flag, the cached capabilities and the high
 * availability flag are written under one lock, while VDA state updates run outside it and only on
 * a change of high availability.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.StackControlCallback;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// The agent's side of the session stack. Calls from the agent go to the stack through
    /// IIcaStackControl; calls from the stack (validate, notify, app lookups) arrive through
    /// IIcaStackControlCallback and are handed to the launch and notification managers. One
    /// instance per process (Singleton&lt;StackManager&gt;).
    /// </summary>
    public class StackManager : IStackManager, IIcaStackControlCallback
    {
        /// <summary>
        /// Attempt count used by ConnectToStackControlServerAndVerify; ConnectedStack makes a
        /// single attempt instead.
        /// </summary>
        private const int DefaultConnectRetryCount = 3;
        /// <summary>
        /// Pause between failed connect attempts. With the default of three attempts, at most two
        /// pauses add up to two seconds.
        /// </summary>
        private static readonly TimeSpan ConnectRetryDelay = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Guards writes to the capability cache, the connected flag and the high availability
        /// flag. Several readers check these fields without taking it.
        /// </summary>
        private readonly object m_Lock = new object();
        private IInformationManager m_InformationManager;
        private IIcaStackControl m_Stack;
        /// <summary>
        /// Last capabilities reported by the stack. It is kept after a service shutdown, so only
        /// the connected flag decides whether to reconnect.
        /// </summary>
        private StackCapabilities m_StackCapabilities;
        /// <summary>
        /// Set after a successful connect and capability query. It is cleared by ServiceShutdown
        /// and Dispose, and ConnectedStack checks it before every forwarded call.
        /// </summary>
        private bool m_StackConnected;
        /// <summary>
        /// Changes only in DetermineHighAvailabilityMode (false to true) and
        /// ExitHighAvailabilityMode (true to false), and each of those pushes the change to
        /// VdaState.
        /// </summary>
        private bool m_InHighAvailabilityMode;
        /// <summary>
        /// Makes Dispose run its body once.
        /// </summary>
        private bool m_Disposed;

        public StackManager()
        {
        }

        /// <summary>
        /// The information manager given to Initialize; null before.
        /// </summary>
        internal IInformationManager AgentInformation
        {
            get { return m_InformationManager; }
        }

        #region IStackManager

        /// <summary>
        /// Without a stack passed in, the stack control is made by the PAL's stack factory. The
        /// stack's callback server is started last by BrokerAgent.ActualOnStart.
        /// </summary>
        public void Initialize(IInformationManager cache, IIcaStackControl simulatedStack)
        {
            Log.BrokerAgent.TraceEntry("StackManager.Initialize");
            // A null cache is rejected here because NotificationManager, the high availability
            // checks and the validate results all read m_InformationManager.
            if (cache == null) throw new ArgumentNullException("cache");
            m_InformationManager = cache;
            IIsacSettingsFactory factory = InformationManager.g_IsacSettingsFactory;
            // A simulated stack wins over the factory. With no factory, m_Stack stays null and
            // Initialize does not throw; later calls fail in Stack() with
            // InvalidOperationException.
            m_Stack = simulatedStack ?? (factory != null ? factory.CreateIcaStackControl(cache) : null);
            if (m_Stack == null)
            {
                Log.BrokerAgent.TraceError("StackManager.Initialize: no stack control is available");
            }
            Log.BrokerAgent.TraceExit("StackManager.Initialize");
        }

        public StackCapabilities ConnectToStackControlServerAndVerify()
        {
            // The cache and flag are read without the lock. If both say connected, the cached
            // capabilities are returned without contacting the stack.
            StackCapabilities capabilities = m_StackCapabilities;
            if (capabilities == null || !m_StackConnected)
            {
                // On failure after all three attempts the last exception propagates to the caller.
                // On success the ref argument receives the fresh capabilities.
                ConnectToStackControlServer(ref capabilities, DefaultConnectRetryCount);
            }
            return capabilities;
        }

        /// <summary>
        /// Tries retryCount times (at least once), one second apart; the last failure is thrown.
        /// </summary>
        public void ConnectToStackControlServer(ref StackCapabilities actualStackCapabilities, int retryCount)
        {
            IIcaStackControl stack = Stack();
            // A retry count of zero or a negative one still makes one attempt, for example
            // retryCount -2 gives attempts = 1.
            int attempts = Math.Max(1, retryCount);
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // Connect and query form one attempt. If the query throws after the connect
                    // succeeded, the whole attempt is retried and the connected flag stays
                    // unchanged.
                    stack.ConnectToStackControlServer();
                    StackCapabilities capabilities = stack.QueryStackCapabilities();
                    // Capabilities and the connected flag are published together, so a reader that
                    // takes the lock never sees connected set with older capabilities from this
                    // attempt.
                    lock (m_Lock)
                    {
                        m_StackCapabilities = capabilities;
                        m_StackConnected = true;
                    }
                    actualStackCapabilities = capabilities;
                    Log.BrokerAgent.TraceInformation("StackManager.ConnectToStackControlServer: stack {0}, capabilities {1}", capabilities != null ? capabilities.StackVersion : "<none>", capabilities != null ? capabilities.ActualStackCapabilities.ToString() : "<none>");
                    return;
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("StackManager.ConnectToStackControlServer: attempt {0} of {1} failed: {2}", attempt, attempts, ex.Message);
                    // On the final attempt the bare throw rethrows the caught exception with its
                    // stack trace intact, without sleeping first.
                    if (attempt >= attempts)
                    {
                        throw;
                    }
                    Thread.Sleep(ConnectRetryDelay);
                }
            }
        }

        public PrepareForConnectionReply PrepareForConnection(AgentProtocol protocol, Guid sessionKey, string launchToken, TimeSpan timeout, bool isReconnect, byte[] launchRefHash, byte[] ticketHash, string browserName)
        {
            Log.BrokerAgent.TraceInformation("StackManager.PrepareForConnection({0}): protocol {1}, reconnect {2}, app '{3}'", sessionKey, protocol, isReconnect, browserName);
            // The launch token is traced neither here nor forwarded. The stack receives only the
            // protocol, key, timeout, reconnect flag, both hashes and the browser name.
            return ConnectedStack().PrepareForConnection(protocol, sessionKey, timeout, isReconnect, launchRefHash, ticketHash, browserName);
        }

        public PrepareForRendezvousReply PrepareRendezvousConnection(int protocol, string token, string fqdn, int port)
        {
            // The short overload fixes the rendezvous version at 1.
            return PrepareRendezvousConnection(protocol, token, fqdn, port, 1);
        }

        public PrepareForRendezvousReply PrepareRendezvousConnection(int protocol, string token, string fqdn, int port, int rendezvousVersion)
        {
            Log.BrokerAgent.TraceInformation("StackManager.PrepareRendezvousConnection: protocol {0}, {1}:{2}, version {3}", protocol, fqdn, port, rendezvousVersion);
            return ConnectedStack().PrepareRendezvousConnection(protocol, token, fqdn, port, rendezvousVersion);
        }

        public void CancelPrepareForConnection(Guid sessionKey)
        {
            ConnectedStack().CancelPrepareForConnection(sessionKey);
        }

        public void Disconnect(Guid sessionKey, TimeSpan timeout, SessionOpReason reason)
        {
            Log.BrokerAgent.TraceInformation("StackManager.Disconnect({0}): reason {1}", sessionKey, reason);
            // The session is checked before disconnecting, so an unknown key raises
            // SessionNotFoundException instead of reaching the stack. The check itself already
            // ensures a connection.
            CheckSessionOperation(sessionKey);
            ConnectedStack().Disconnect(sessionKey);
        }

        public void LogOff(Guid sessionKey, TimeSpan timeout, SessionOpReason reason)
        {
            Log.BrokerAgent.TraceInformation("StackManager.LogOff({0}): reason {1}", sessionKey, reason);
            // Same pre-check as Disconnect. Timeout and reason only go to the trace here.
            CheckSessionOperation(sessionKey);
            ConnectedStack().Logoff(sessionKey);
        }

        /// <summary>
        /// The stack takes the message box timeout in whole seconds.
        /// </summary>
        public void SendMessage(Guid sessionKey, string title, string message, uint style, TimeSpan timeout, SessionOpReason reason)
        {
            CheckSessionOperation(sessionKey);
            // Converts the timeout to whole seconds. For example, 90.7 s truncates to 90, a
            // negative timeout becomes 0, and anything from int.MaxValue seconds upward,
            // TimeSpan.MaxValue included, is clamped to int.MaxValue so the cast cannot overflow.
            int seconds = timeout >= TimeSpan.FromSeconds(int.MaxValue) ? int.MaxValue : (int)Math.Max(0, timeout.TotalSeconds);
            ConnectedStack().SendMessage(sessionKey, title, message, style, seconds);
        }

        /// <summary>
        /// A session that fails to disconnect is traced; the others are still disconnected.
        /// </summary>
        public void DisconnectAll(TimeSpan timeout, SessionOpReason reason)
        {
            // Keys are enumerated once, and an enumeration failure propagates. Each key skips
            // CheckSessionOperation, which would enumerate again per session.
            foreach (Guid sessionKey in EnumerateSessionKeys())
            {
                try
                {
                    // ConnectedStack is asked again per session, so a shutdown announced mid-loop
                    // makes the next disconnect reconnect first.
                    ConnectedStack().Disconnect(sessionKey);
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("StackManager.DisconnectAll({0}): {1}", sessionKey, ex.Message);
                }
            }
        }

        public void StartRecording(Guid sessionKey, bool notifyUser, TimeSpan timeout, SessionOpReason reason)
        {
            CheckSessionOperation(sessionKey);
            ConnectedStack().StartRecording(sessionKey, notifyUser);
        }

        public void StopRecording(Guid sessionKey, TimeSpan timeout, SessionOpReason reason)
        {
            CheckSessionOperation(sessionKey);
            ConnectedStack().StopRecording(sessionKey);
        }

        public void GetRecordingStatus(Guid sessionKey, TimeSpan timeout, SessionOpReason reason, out bool recordingStatus)
        {
            CheckSessionOperation(sessionKey);
            ConnectedStack().GetRecordingStatus(sessionKey, out recordingStatus);
        }

        public IList<Guid> EnumerateSessionKeys()
        {
            // A null list from the stack becomes an empty one, so CheckSessionOperation and
            // DisconnectAll can use it without null checks.
            return ConnectedStack().EnumerateSessionKeys() ?? new List<Guid>();
        }

        public void ExitHighAvailabilityMode()
        {
            // Testing and clearing under the lock makes only one concurrent caller see the
            // true-to-false change and report it.
            lock (m_Lock)
            {
                if (!m_InHighAvailabilityMode)
                {
                    return;
                }
                m_InHighAvailabilityMode = false;
            }
            Log.BrokerAgent.TraceInformation("StackManager.ExitHighAvailabilityMode");
            // The VdaState call runs after the lock is released. A failure there is traced and
            // leaves the flag already cleared.
            SafeVdaState(() => VdaState.ManageInHighAvailabilityMode(false));
        }

        /// <summary>
        /// High availability starts when it is allowed and registration has failed for longer than
        /// the HA registration timeout since the first attempt.
        /// </summary>
        public bool DetermineHighAvailabilityMode(DateTime? firstRegistrationAttemptTime)
        {
            // All four conditions must hold. Example: with a 5 minute HA registration timeout and
            // a first attempt 6 minutes ago, enter is true; with no first attempt recorded, enter
            // is false. Both times are compared as UTC, so the caller's value must be UTC.
            bool enter = m_InformationManager != null && m_InformationManager.HighAvailabilityActive && firstRegistrationAttemptTime.HasValue &&
                         DateTime.UtcNow - firstRegistrationAttemptTime.Value >= m_InformationManager.HighAvailabilityRegistrationTimeout;
            Log.BrokerAgent.TraceInformation("StackManager.DetermineHighAvailabilityMode: first attempt {0}, HA allowed {1}, enter {2}", firstRegistrationAttemptTime, m_InformationManager != null && m_InformationManager.HighAvailabilityActive, enter);
            // A false result only reports that HA should not start. It never clears an existing HA
            // state; ExitHighAvailabilityMode does that.
            if (enter)
            {
                bool changed;
                lock (m_Lock)
                {
                    changed = !m_InHighAvailabilityMode;
                    m_InHighAvailabilityMode = true;
                }
                // VdaState is told only on the false-to-true change, so repeated calls while
                // already in HA do not repeat the update.
                if (changed)
                {
                    SafeVdaState(() => VdaState.ManageInHighAvailabilityMode(true));
                }
            }
            return enter;
        }

        public bool InHighAvailabilityMode
        {
            // Read without the lock; a bool read cannot tear, but it may lag a concurrent change.
            get { return m_InHighAvailabilityMode; }
        }

        public VdaOperationMode VdaOperationModeValue
        {
            get
            {
                // Order of checks sets precedence: no information manager gives None, and
                // stand-alone mode wins over high availability. Only brokered operation
                // distinguishes HA from normal.
                if (m_InformationManager == null)
                {
                    return VdaOperationMode.None;
                }
                if (m_InformationManager.SkylightMode)
                {
                    return VdaOperationMode.StandAlone;
                }
                return m_InHighAvailabilityMode ? VdaOperationMode.BrokeredHa : VdaOperationMode.Brokered;
            }
        }

        public void SetStackFeatures(uint stackFeatures, uint hashCrypMethod)
        {
            ConnectedStack().SetStackFeatures(stackFeatures, hashCrypMethod);
        }

        public StackCapabilities QueryStackCapabilities()
        {
            // Refreshes the capability cache. The connected flag is left alone because
            // ConnectedStack has already set it.
            StackCapabilities capabilities = ConnectedStack().QueryStackCapabilities();
            lock (m_Lock)
            {
                m_StackCapabilities = capabilities;
            }
            return capabilities;
        }

        /// <summary>
        /// The stack finds the token of the session's user itself (process id 0).
        /// </summary>
        public uint QuerySingleUserToken(Guid sessionKey, bool domainUserOnly)
        {
            // Process id 0 is passed here, and domainUserOnly is not forwarded.
            return ConnectedStack().GetUserToken(sessionKey, 0);
        }

        public UserInfo QuerySingleUserInfo(Guid sessionKey)
        {
            return ConnectedStack().GetUserInfo(sessionKey);
        }

        public void RestartVda()
        {
            Log.BrokerAgent.TraceInformation("StackManager.RestartVda");
            ConnectedStack().RestartVda();
        }

        public byte[] QueryRdsCal(int rdsCalId)
        {
            return ConnectedStack().QueryRdsCal(rdsCalId);
        }

        public int[] QueryRdsCalIds()
        {
            return ConnectedStack().QueryRdsCalIds();
        }

        public void MarkRdsCalsReplicated(int[] rdsCalIds)
        {
            ConnectedStack().MarkRdsCalsReplicated(rdsCalIds);
        }

        #endregion

        #region IIcaStackControlCallback

        public void NotifySessionEvent(Guid sessionKey, SESSION_EVENT sessionEvent, SESSION_EVENT_REASON sessionReasonCode, int rdsCalId)
        {
            // The event is mapped before tracing so the log shows both the stack and agent forms.
            AgentSessionEvent agentEvent = ToAgentSessionEvent(sessionEvent);
            Log.BrokerAgent.TraceInformation("StackManager.NotifySessionEvent({0}): {1} ({2}), reason {3}, RDS CAL {4}", sessionKey, sessionEvent, agentEvent, sessionReasonCode, rdsCalId);
            INotificationManager notificationManager = NotificationManager();
            // Events with no agent equivalent are traced but not forwarded, and nothing is
            // forwarded before Initialize has supplied an information manager.
            if (notificationManager == null || agentEvent == AgentSessionEvent.Undefined)
            {
                return;
            }
            byte[] rdsCal = null;
            // RDS CAL id 0 means no CAL, so no stack query is made.
            if (rdsCalId != 0)
            {
                try
                {
                    // This calls back into the stack from inside a stack callback. A failure is
                    // traced and the event still goes out with a null CAL but the original id.
                    rdsCal = QueryRdsCal(rdsCalId);
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("StackManager.NotifySessionEvent({0}): RDS CAL {1} unavailable: {2}", sessionKey, rdsCalId, ex.Message);
                }
            }
            notificationManager.NotifySessionEvent(sessionKey, agentEvent, ToTerminateReasonCode(sessionReasonCode), rdsCal, rdsCalId);
        }

        /// <summary>
        /// The stack service is going away: the next call connects again.
        /// </summary>
        public void ServiceShutdown()
        {
            Log.BrokerAgent.TraceInformation("StackManager.ServiceShutdown: the stack service is shutting down");
            // Only the connected flag is cleared. The capability cache survives, and no reconnect
            // happens until the next forwarded call.
            lock (m_Lock)
            {
                m_StackConnected = false;
            }
        }

        public ValidationResult ValidateConnection(ConnectionDetails details)
        {
            // The first callback version shares Validate with the later ones but carries only part
            // of the result, for example no validate result or connection mode.
            AgentValidateResult result = Validate(details.TicketHash, details.LaunchRefHash, details.SessionKeys, details.ClientAddress, details.ClientName, details.BrowserName, details.UserSid, details.ClientAddressType, details.Protocol, details.ClientHardwareID, details.RdsCalId);
            return new ValidationResult
            {
                RdsCal = result.RdsCal,
                EncryptedPassword = result.EncryptedPassword,
                SessionKey = result.SessionKey,
                UserName = result.UserName,
                Domain = result.Domain,
                BrokeredUserSid = result.BrokeredUserSid,
                IsReconnect = (short)(result.IsReconnect ? 1 : 0),
                LicenseResult = result.IsValidated == ValidateTicketExchangeResult.Unlicensed ? LICENSE_RESULT.LICENSE_RESULT_NO_LICENSES_FOUND
                              : result.AnonymousUser ? LICENSE_RESULT.LICENSE_RESULT_ANONYMOUS : LICENSE_RESULT.LICENSE_RESULT_LICENSED,
                EncryptionLevel = Agent2Stack.AgentEncryptionLevelToStackEncryptionLevel(result.MinEncryptionLevel)
            };
        }

        public ValidationResult2 ValidateConnection2(ConnectionDetails details)
        {
            // Built from version 3, so both share the same result mapping; only CredentialsType is
            // not carried into this shape.
            ValidationResult3 result = ValidateConnection3(details);
            return new ValidationResult2
            {
                RdsCal = result.RdsCal,
                EncryptedPassword = result.EncryptedPassword,
                SessionKey = result.SessionKey,
                UserName = result.UserName,
                Domain = result.Domain,
                BrokeredUserSid = result.BrokeredUserSid,
                IsReconnect = result.IsReconnect,
                CredSecAlgorithm = result.CredSecAlgorithm,
                EncryptionLevel = result.EncryptionLevel,
                ValidateResult = result.ValidateResult,
                ConnectionMode = result.ConnectionMode,
                IsSessionToLinger = result.IsSessionToLinger
            };
        }

        public ValidationResult3 ValidateConnection3(ConnectionDetails details)
        {
            return ToValidationResult3(Validate(details.TicketHash, details.LaunchRefHash, details.SessionKeys, details.ClientAddress, details.ClientName, details.BrowserName, details.UserSid, details.ClientAddressType, details.Protocol, details.ClientHardwareID, details.RdsCalId));
        }

        public ValidationResult3 ValidateConnection4(ConnectionDetails2 details)
        {
            Log.BrokerAgent.TraceInformation("StackManager.ValidateConnection4: transaction {0}", details.CasTransactionID);
            // Takes the same Validate path as version 3; the transaction ID is used only in the
            // trace.
            return ToValidationResult3(Validate(details.TicketHash, details.LaunchRefHash, details.SessionKeys, details.ClientAddress, details.ClientName, details.BrowserName, details.UserSid, details.ClientAddressType, details.Protocol, details.ClientHardwareID, details.RdsCalId));
        }

        public RSApp[] EnumerateReverseSeamlessApps(Guid sessionKey)
        {
            RsAppList list = LaunchManager.QueryRsAppInformation(sessionKey);
            // A missing list or app collection yields an empty array rather than null.
            if (list == null || list.Apps == null)
            {
                return new RSApp[0];
            }
            // Cast throws if an element is not an IRsApp. Booleans become 0 or 1 for the stack,
            // and a null FTA collection becomes an empty extension array.
            return list.Apps.Cast<IRsApp>().Select(app => new RSApp
            {
                AddtoStartMenu = app.AddToStartMenu ? 1 : 0,
                AddToClientDesktop = app.AddToClientDesktop ? 1 : 0,
                UseArbitraryParameters = app.UseArbitraryParameters ? 1 : 0,
                Icon = app.Icon,
                ConfiguredFTAs = app.ConfiguredFtas == null ? new string[0] : app.ConfiguredFtas.Cast<ConfiguredFta>().Select(f => f.Extension).ToArray(),
                DisplayName = app.DisplayName,
                BrowserName = app.BrowserName,
                Description = app.Description,
                CommandLineExecutable = app.CommandLineExecutable,
                CommandLineArguments = app.CommandLineArguments,
                WorkingDirectory = app.WorkingDirectory,
                StartMenuFolder = app.StartMenuFolder
            }).ToArray();
        }

        public INITIAL_PROGRAM_TYPE IsPublishedApp(string browserName)
        {
            // Null or empty means no application was named, which is treated as a desktop launch.
            if (string.IsNullOrEmpty(browserName))
            {
                return INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_DESKTOP;
            }
            switch (LaunchManager.GetResourceType(browserName, true))
            {
                case CbpResourceType.Application:
                    return INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_APP;
                case CbpResourceType.Desktop:
                    return INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_DESKTOP;
                // Any other resource type, including an unknown name, maps to UNKNOWN rather than
                // failing.
                default:
                    return INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_UNKNOWN;
            }
        }

        public INITIAL_PROGRAM_TYPE IsPublishedApp2(AppLaunchRefInfo appLaunchRefInfo)
        {
            // A null info object falls into IsPublishedApp's empty-name case and yields DESKTOP.
            return IsPublishedApp(appLaunchRefInfo != null ? appLaunchRefInfo.BrowserName : null);
        }

        public Obrotro.StackControlCallback.AppLaunchInfo GetAppLaunchInfo(string browserName)
        {
            AgentAppLaunchInfo info = AppLaunchInfoFor(browserName);
            if (info == null)
            {
                // Apps that LaunchManager does not allow, or for which it returns no reply, yield
                // null to the stack.
                return null;
            }
            return new Obrotro.StackControlCallback.AppLaunchInfo
            {
                Encryption = info.Encryption ?? 0,
                ConfiguredFTAs = Ftas(info),
                DisplayName = info.DisplayName,
                CommandLineExecutable = info.CommandLineExecutable,
                CommandLineArguments = info.CommandLineArguments,
                WorkingDirectory = info.WorkingDirectory,
                CpuPriorityLevel = info.CpuPriorityLevel,
                AudioRequired = info.AudioRequired == true ? 1 : 0,
                WaitForPrinterCreation = info.WaitForPrinterCreation == true ? 1 : 0
            };
        }

        public AppLaunchInfo2 GetAppLaunchInfo2(string browserName)
        {
            AgentAppLaunchInfo info = AppLaunchInfoFor(browserName);
            if (info == null)
            {
                return null;
            }
            return new AppLaunchInfo2
            {
                Encryption = info.Encryption ?? 0,
                ConfiguredFTAs = Ftas(info),
                AllowedUsers = info.AllowedUsers != null ? info.AllowedUsers.ToArray() : new string[0],
                DisplayName = info.DisplayName,
                CommandLineExecutable = info.CommandLineExecutable,
                CommandLineArguments = info.CommandLineArguments,
                WorkingDirectory = info.WorkingDirectory,
                CpuPriorityLevel = info.CpuPriorityLevel,
                AudioRequired = info.AudioRequired == true ? 1 : 0,
                WaitForPrinterCreation = info.WaitForPrinterCreation == true ? 1 : 0
            };
        }

        public void NotifyAppEvent(Guid sessionKey, AppEvent appEvent, string browserName)
        {
            INotificationManager notificationManager = NotificationManager();
            if (notificationManager == null)
            {
                return;
            }
            // Unlike session events, an unmapped app event is still forwarded, as Undefined.
            AgentAppEvent agentEvent = appEvent == AppEvent.AppEvent_AppLaunch ? AgentAppEvent.AppLaunch
                                     : appEvent == AppEvent.AppEvent_AppKilled ? AgentAppEvent.AppKilled
                                     : AgentAppEvent.Undefined;
            notificationManager.NotifyAppEvent(sessionKey, agentEvent, browserName);
        }

        public void NotifyListenerStateChange(ListenerState listenerState, PROTOCOL_TYPE protocolType)
        {
            INotificationManager notificationManager = NotificationManager();
            if (notificationManager == null)
            {
                return;
            }
            // Every state other than Listening and AutoClientReconnect is reported as Disabled.
            AgentListenerState state = listenerState == ListenerState.ListenerState_Listening ? AgentListenerState.Listening
                                     : listenerState == ListenerState.ListenerState_AutoClientReconnect ? AgentListenerState.AutoClientReconnect
                                     : AgentListenerState.Disabled;
            notificationManager.NotifyListenerStateChange(ToAgentProtocol(protocolType), state);
        }

        public void NotifyConnectEvent(PROTOCOL_TYPE protocolType)
        {
            INotificationManager notificationManager = NotificationManager();
            // Dropped silently when there is no information manager or notification manager.
            if (notificationManager != null)
            {
                notificationManager.NotifyConnectEvent(ToAgentProtocol(protocolType));
            }
        }

        /// <summary>
        /// The lease fields arrive as UTF-8 bytes; the controller's signed validate result goes
        /// back the same way (empty when the reverse prepare failed).
        /// </summary>
        public SessionResult ReversePrepareForConnection(ConnectionLeaseDetails connectionLeaseDetails)
        {
            // Decodes UTF-8 and strips trailing NULs. For example, the bytes of "abc" followed by
            // two zero bytes become "abc", and a null field stays null.
            Func<byte[], string> text = bytes => bytes != null ? Encoding.UTF8.GetString(bytes).TrimEnd('\0') : null;
            Guid resourceKey;
            // A missing or malformed app id leaves resourceKey as Guid.Empty, because TryParse
            // sets its out value to default on failure. The return value is not checked.
            Guid.TryParse(text(connectionLeaseDetails.AppId), out resourceKey);
            ReversePrepareSessionReply reply = LaunchManager.ReversePrepareSession(text(connectionLeaseDetails.UserId), resourceKey, text(connectionLeaseDetails.CpfToken), text(connectionLeaseDetails.ConnectionLease));
            string signed = reply != null ? reply.SignedValidateSessionResult : null;
            // A null reply or a null signed result is returned as an empty byte array, never null.
            return new SessionResult { result = signed != null ? Encoding.UTF8.GetBytes(signed) : new byte[0] };
        }

        #endregion

        #region Helpers

        private IIcaStackControl Stack()
        {
            // Reached when Initialize found no stack control or after Dispose has cleared it.
            if (m_Stack == null)
            {
                throw new InvalidOperationException("StackManager: the stack control is not initialized");
            }
            return m_Stack;
        }

        /// <summary>
        /// Connects first when the stack was never reached or announced a shutdown.
        /// </summary>
        private IIcaStackControl ConnectedStack()
        {
            IIcaStackControl stack = Stack();
            // The flag is read without the lock, so two threads can both find it clear and both
            // connect. A failure of the single attempt propagates to the caller.
            if (!m_StackConnected)
            {
                StackCapabilities capabilities = null;
                ConnectToStackControlServer(ref capabilities, 1);
            }
            return stack;
        }

        /// <summary>
        /// A session the stack does not know is reported as not found.
        /// </summary>
        private void CheckSessionOperation(Guid sessionKey)
        {
            // Each check asks the stack for all session keys, so every session operation costs an
            // extra enumeration round trip.
            if (!EnumerateSessionKeys().Contains(sessionKey))
            {
                throw new SessionNotFoundException(sessionKey);
            }
        }

        private INotificationManager NotificationManager()
        {
            // Null before Initialize or when the information manager has no notification manager.
            // Each callback tests for this before notifying.
            return m_InformationManager != null ? m_InformationManager.NotificationManager : null;
        }

        private AgentValidateResult Validate(byte[] ticketHash, byte[] launchRefHash, string[] sessionKeys, string clientAddress, string clientName, string browserName,
                                             string userSid, IP_ADDRESS_TYPE clientAddressType, PROTOCOL_TYPE protocol, int clientHardwareId, int rdsCalId)
        {
            var details = new AgentConnectionDetails
            {
                TicketHash = ticketHash,
                LaunchRefHash = launchRefHash,
                BrowserName = browserName,
                ClientName = clientName,
                ClientAddress = clientAddress,
                ClientAddressType = Stack2Agent.StackIpAddressTypeToAgentIpAddressType(clientAddressType),
                ClientHardwareId = clientHardwareId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                SessionKey = Guid.Empty,
                Protocol = ToAgentProtocol(protocol),
                UserSid = userSid,
                UserSessions = sessionKeys != null ? sessionKeys.Select(k => k == null ? null : k.TrimEnd('\0').Trim()).ToArray() : null,
                RdsCalId = rdsCalId
            };
            return LaunchManager.ValidateConnection(details);
        }

        private ValidationResult3 ToValidationResult3(AgentValidateResult result)
        {
            VALIDATE_RESULT validateResult;
            switch (result.IsValidated)
            {
                case ValidateTicketExchangeResult.Allow:
                    // Only an allowed result splits further: anonymous users get the auto-logoff
                    // variant when DisableAnonymousAutoLogoff is set.
                    validateResult = result.AnonymousUser
                        ? (result.DisableAnonymousAutoLogoff ? VALIDATE_RESULT.ALLOWED_ANONYMOUS_DISABLEAUTOLOGOFF : VALIDATE_RESULT.ALLOWED_ANONYMOUS)
                        : VALIDATE_RESULT.ALLOW;
                    break;
                case ValidateTicketExchangeResult.Unlicensed:
                    validateResult = VALIDATE_RESULT.DENIED_UNLICENSED;
                    break;
                // Every outcome other than Allow and Unlicensed is reported as a plain denial.
                default:
                    validateResult = VALIDATE_RESULT.DENIED;
                    break;
            }
            return new ValidationResult3
            {
                RdsCal = result.RdsCal,
                EncryptedPassword = result.EncryptedPassword,
                SessionKey = result.SessionKey,
                UserName = result.UserName,
                Domain = result.Domain,
                BrokeredUserSid = result.BrokeredUserSid,
                IsReconnect = (short)(result.IsReconnect ? 1 : 0),
                CredSecAlgorithm = m_InformationManager != null ? m_InformationManager.LastNegotiatedCredentialSecurityAlgorithm : 0,
                EncryptionLevel = Agent2Stack.AgentEncryptionLevelToStackEncryptionLevel(result.MinEncryptionLevel),
                ValidateResult = validateResult,
                ConnectionMode = Agent2Stack.AgentConnectionModeToStackConnectionMode(result.ConnectionModeValue),
                IsSessionToLinger = (short)(result.IsSessionToLinger ? 1 : 0),
                CredentialsType = result.CredentialsType
            };
        }

        private static AgentAppLaunchInfo AppLaunchInfoFor(string browserName)
        {
            AgentValidateAppReply reply = LaunchManager.ValidateApp(browserName);
            // A missing reply and any result other than Allow are both reported as null, so
            // callers cannot tell them apart.
            if (reply == null || reply.ValidateAppResult != ValidateApplicationResult.Allow)
            {
                Log.BrokerAgent.TraceInformation("StackManager.AppLaunchInfoFor: application '{0}' is not allowed", browserName);
                return null;
            }
            return reply.AppLaunchInfo;
        }

        private static string[] Ftas(AgentAppLaunchInfo info)
        {
            // A null FTA list yields an empty array; each entry contributes its extension field.
            return info.ConfiguredFtaList != null ? info.ConfiguredFtaList.Select(f => f.ExtensionField).ToArray() : new string[0];
        }

        private static AgentProtocol ToAgentProtocol(PROTOCOL_TYPE protocol)
        {
            switch (protocol)
            {
                case PROTOCOL_TYPE.PROTOCOL_TYPE_CONSOLE: return AgentProtocol.ProtocolTypeConsole;
                case PROTOCOL_TYPE.PROTOCOL_TYPE_ICA: return AgentProtocol.ProtocolTypeIca;
                case PROTOCOL_TYPE.PROTOCOL_TYPE_RDP: return AgentProtocol.ProtocolTypeRdp;
                // Unmapped stack protocols become Undefined, which callers forward unchanged.
                default: return AgentProtocol.ProtocolTypeUndefined;
            }
        }

        private static AgentSessionEvent ToAgentSessionEvent(SESSION_EVENT sessionEvent)
        {
            switch (sessionEvent)
            {
                case SESSION_EVENT.SESSION_EVENT_LOGON: return AgentSessionEvent.Logon;
                case SESSION_EVENT.SESSION_EVENT_CONNECT: return AgentSessionEvent.Connect;
                case SESSION_EVENT.SESSION_EVENT_DISCONNECT: return AgentSessionEvent.Disconnect;
                case SESSION_EVENT.SESSION_EVENT_SHADOWCONNECT: return AgentSessionEvent.ShadowConnect;
                case SESSION_EVENT.SESSION_EVENT_SHADOWDISCONNECT: return AgentSessionEvent.ShadowDisconnect;
                case SESSION_EVENT.SESSION_EVENT_PRELOGOFF: return AgentSessionEvent.PreLogoff;
                case SESSION_EVENT.SESSION_EVENT_LOGONCOMPLETE: return AgentSessionEvent.LogonComplete;
                case SESSION_EVENT.SESSION_EVENT_RECONNECT: return AgentSessionEvent.Reconnect;
                case SESSION_EVENT.SESSION_EVENT_LINGER: return AgentSessionEvent.Linger;
                case SESSION_EVENT.SESSION_EVENT_TERMINATE: return AgentSessionEvent.Terminate;
                // Undefined is what NotifySessionEvent uses to drop an event.
                default: return AgentSessionEvent.Undefined;
            }
        }

        /// <summary>
        /// The stack's reasons are the terminate reasons in the same order (Logoff = 1 ... Shell).
        /// </summary>
        private static TerminateReasonCode ToTerminateReasonCode(SESSION_EVENT_REASON reason)
        {
            int value = (int)reason;
            // Any reason whose value lies outside the Logoff..Shell range of TerminateReasonCode,
            // below Logoff or above Shell, becomes NoValue; values inside it are cast unchanged.
            return value >= (int)TerminateReasonCode.Logoff && value <= (int)TerminateReasonCode.Shell ? (TerminateReasonCode)value : TerminateReasonCode.NoValue;
        }

        private static void SafeVdaState(Action action)
        {
            try
            {
                // Any exception from the VDA state update is caught and traced with full detail,
                // so changes to the high availability flag are never undone by it.
                action();
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("StackManager: VDA state update failed, {0}", ex);
            }
        }

        #endregion

        public void Dispose()
        {
            // A second call returns at once. The flag is not guarded by the lock, so concurrent
            // calls are not excluded.
            if (m_Disposed)
            {
                return;
            }
            m_Disposed = true;
            // The stack control is disposed only if it implements IDisposable. Clearing m_Stack
            // then makes every later forwarding call fail in Stack().
            var disposable = m_Stack as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
            m_Stack = null;
            m_StackConnected = false;
        }
    }
}
