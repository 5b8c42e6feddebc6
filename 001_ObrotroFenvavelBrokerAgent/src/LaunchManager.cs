using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.XPath;

using Obrotro.BrokerAgent.EventLog;
using Obrotro.Fenvavel.LegacyCbp;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.Fenvavel.Protocol.Worker;
using Obrotro.Fenvavel.BrokerAgent.Cde.Events;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace Obrotro.Fenvavel.BrokerAgent
{
    // LaunchManager provides launch management capabilities to jobs. 
    public sealed class LaunchManager : ILaunch, IDisposable
    {
        /// <summary>
        /// Prepare protocol string that FindProtocolToUse treats the same as an empty protocol, so
        /// a request naming it keeps the ICA default instead of being used as the protocol name.
        /// </summary>
        private const string Ica30String = "ica30";

        /// <summary>
        /// Guards the registration-derived fields (version, session mode, ticket services,
        /// registration id, registered and high-availability flags). It is only created in
        /// Initialize, so any lock on it before Initialize runs throws ArgumentNullException, as C#
        /// does for lock on a null reference.
        /// </summary>
        private static object m_LockInstance;
        /// <summary>
        /// Session mode from the latest hard registration. It is assigned only in
        /// RegistrationEventHandler and only outside skylight mode, and NotRegistered puts it back
        /// to UnInitialized; the instance PrepareSession passes it on as the mode for each prepare.
        /// </summary>
        private static SessionBrokeringMode m_SessionMode = SessionBrokeringMode.UnInitialized;
        /// <summary>
        /// CBP version in force for launches and validations. Skylight mode pins it to CBPv1_5 at
        /// Initialize; otherwise it comes from each hard registration and drops back to
        /// UnInitialized on NotRegistered, which changes which validation path ValidateConnection
        /// takes.
        /// </summary>
        private static CbpVersion m_CbpVersion = CbpVersion.UnInitialized;
        /// <summary>
        /// Stack manager taken from the information manager; used to probe capabilities, prepare
        /// listeners, enumerate session keys and report the stack's high-availability state.
        /// </summary>
        private static IStackManager m_StackManager = null;
        /// <summary>
        /// Shared store of prepared launches; PrepareSession adds entries, ValidateConnection
        /// exchanges ticket or launch-reference hashes against them, and the session query helpers
        /// read from it.
        /// </summary>
        private static LaunchStore m_LaunchStore;
        private static IInformationManager m_InformationManager = null;
        private static IMonitorManager m_MonitorManager = null;
        private static IRegistrationManager m_RegistrationManager = null;
        /// <summary>
        /// Separate lock for AppLaunchInfoCache, so cache reads and updates do not wait on the
        /// registration-state lock and vice versa.
        /// </summary>
        private static object m_AppLaunchInfoCacheLock = null;
        /// <summary>
        /// Cache of validated app or desktop launch details keyed by browser name, compared
        /// case-insensitively, so "Notepad" and "NOTEPAD" share one entry. Each add or update sets
        /// the expiry three minutes ahead, and AppLaunchAppInfoCacheCleanup removes entries whose
        /// expiry has passed.
        /// </summary>
        private static readonly Dictionary<string, CachedAppLaunchInfo> AppLaunchInfoCache = new Dictionary<string, CachedAppLaunchInfo>(StringComparer.OrdinalIgnoreCase);
        private static IMxPolicyManager m_MxPolicyManager = null;
        /// <summary>
        /// Component locator for the pre-launch executable, built from the component identifier
        /// string only when Value is first read in the pre-launch rewrite of resource details, and
        /// then reused for the life of the process.
        /// </summary>
        private static readonly Lazy<MsiComponentLocator> CtxPreLaunch = new Lazy<MsiComponentLocator>(() => new MsiComponentLocator("{C909DDD0-54EE-4367-BEDA-590CD5D5303F}"));
        /// <summary>
        /// Translates the stack-level prepare outcome into the value the monitor manager records.
        /// Any PrepareResult not listed here falls back to AgentPrepareResult.Failed at the
        /// TryGetValue in PrepareSession.
        /// </summary>
        private static readonly Dictionary<PrepareResult, AgentPrepareResult> PrepareResultsTable = new Dictionary<PrepareResult, AgentPrepareResult>()
        {
            { PrepareResult.Failed, AgentPrepareResult.Failed },
            { PrepareResult.Overloaded, AgentPrepareResult.Overloaded },
            { PrepareResult.ProtocolMismatch, AgentPrepareResult.ProtocolMismatch },
            { PrepareResult.ReservationMismatch, AgentPrepareResult.ReservationMismatch },
            { PrepareResult.RetryReconnectNotAllowed, AgentPrepareResult.RetryReconnectNotAllowed },
            { PrepareResult.RetryReconnectRequired, AgentPrepareResult.RetryReconnectRequired },
            { PrepareResult.Success, AgentPrepareResult.Success },
        };
        /// <summary>
        /// Broker ticketing endpoints used by ValidateConnection, ValidateApp and
        /// QueryRsAppInformation. Set on hard registration, cleared on NotRegistered, and replaced
        /// by each CBPv1 prepare or PrepareAppSession; while it is null those methods make no
        /// broker call.
        /// </summary>
        private static IList<ServiceReference> m_TicketServices;
        /// <summary>
        /// True once the launch store has been set up for the negotiated version and mode. Skylight
        /// Initialize sets it at once; otherwise the first hard registration reinitializes the
        /// store and sets it, and nothing shown sets it false again afterwards.
        /// </summary>
        private static bool m_LauncherRegistered = false;
        /// <summary>
        /// Whether a hard registration is currently in effect; gates brokered prepares, broker
        /// validation and reverse prepares. ValidatePrepareRequest also polls it without the lock
        /// while waiting for registration.
        /// </summary>
        private static bool m_VdaRegistered = false;
        /// <summary>
        /// Id of the current registration, passed to ReRegisterWithAnyDdc so the registration
        /// manager knows which registration triggered the request; Int32.MinValue marks no
        /// registration.
        /// </summary>
        private static int m_RegistrationId = Int32.MinValue;
        /// <summary>
        /// Static, so the shared launch store is disposed once per process no matter how many
        /// instances call Dispose.
        /// </summary>
        private static bool m_Disposed;
        /// <summary>
        /// Set as the last step of Initialize, after the subscriptions, so entry points that test
        /// it keep returning their default results until the whole setup is done.
        /// </summary>
        private static bool m_LaunchManagerInitialized = false;

        /// <summary>
        /// Copied from the information manager at Initialize; it fixes the version and mode,
        /// forbids leased connections and relaxes several validation checks.
        /// </summary>
        private static bool m_SkylightMode = false;
        /// <summary>
        /// Raised by the InHighAvailabilityMode registration event and cleared by a hard
        /// registration or NotRegistered; while set, QuerySessionConnectionMode reports unbrokered
        /// sessions as VdaHighAvailabilityMode.
        /// </summary>
        private static bool m_InHighAvailabilityMode = false;
        /// <summary>
        /// Last negotiated mode and version, persisted through the information manager so a restart
        /// can initialize the launch store before any registration; leased prepares also use them
        /// in place of the current values.
        /// </summary>
        private static SessionBrokeringMode m_LastNegotiatedSessionMode = SessionBrokeringMode.UnInitialized;
        private static CbpVersion m_LastNegotiatedCbpVersion = CbpVersion.UnInitialized;
        /// <summary>
        /// Address and port details from the last single-session stack prepare. A single-session
        /// app-sharing prepare skips the stack call and reuses these; if no earlier prepare filled
        /// it, it is null and the reply carries no addresses.
        /// </summary>
        private static IList<ProtocolIPPortDetails2> m_CachedAddressPorts = null;

        #region Initialization
        // Initializes the Launch Manager
        public static void Initialize(IInformationManager informationManager)
        {
            // Every manager below is read through informationManager, so a null argument is
            // rejected before any state is changed.
            if (informationManager == null)
            {
                throw new ArgumentNullException("informationManager");
            }

            // create a new lock object for launch manager state
            m_LockInstance = new object();
            // Both locks are created before any subscription below, since the notification
            // handlers and cache callbacks lock on them as soon as they are called.
            m_AppLaunchInfoCacheLock = new object();

            // save information manager
            m_InformationManager = informationManager;

            // get monitor manager
            m_MonitorManager = informationManager.MonitorManager;

            // create a new stack manager object
            m_StackManager = informationManager.StackManager;

            // get the registration manager
            m_RegistrationManager = informationManager.RegistrationManager;

            // The store is created here but is not usable for launches until InitializeLaunchStore
            // runs in one of the two branches below.
            m_LaunchStore = new LaunchStore(m_InformationManager);

            m_MxPolicyManager = informationManager.MxPolicyManager;

            // Are we operating in skylight mode?
            m_SkylightMode = m_InformationManager.SkylightMode;

            // Skylight mode does not wait for negotiation: the store starts at CBPv1_5 single
            // session and the launcher counts as registered, so a later hard registration does not
            // reinitialize the store.
            if (m_SkylightMode)
            {
                // The launcher should always be ready to launch
                m_LaunchStore.InitializeLaunchStore(CbpVersion.CBPv1_5, SessionBrokeringMode.SingleSession);
                // Keeps RegistrationEventHandler from calling ReInitializeLaunchStore on the first
                // hard registration in skylight mode.
                m_LauncherRegistered = true;

                // However, we start with a known value until the VDA connects. Why? Later once
                // the VDA is up we can verify the right values were used.
                m_CbpVersion = CbpVersion.CBPv1_5;
                // The version is preset but the VDA still counts as unregistered, so brokered
                // prepares keep waiting for a real hard registration.
                m_VdaRegistered = false;
            }
            else
            {
                // Restores the values that RegistrationEventHandler persisted through the
                // information manager on an earlier hard registration; the version can still be
                // UnInitialized here if none was ever persisted.
                m_LastNegotiatedCbpVersion = m_InformationManager.LastNegotiatedCbpVersion;
                m_LastNegotiatedSessionMode = m_InformationManager.LastNegotiatedSessionMode;
                m_LauncherRegistered = false;
                m_VdaRegistered = false;

                // If not negotiated previously, then select some default
                if (m_LastNegotiatedSessionMode == SessionBrokeringMode.UnInitialized)
                {
                    // Probes the stack: when its actual capabilities include the
                    // MultiBrokeredSession bit the default is MultiSession, otherwise
                    // SingleSession. For example a stack reporting that bit yields MultiSession
                    // even though no broker has negotiated anything yet.
                    m_LastNegotiatedSessionMode = (m_StackManager.ConnectToStackControlServerAndVerify().ActualStackCapabilities & StackCapabilityValues.MultiBrokeredSession) == StackCapabilityValues.MultiBrokeredSession
                                                      ? SessionBrokeringMode.MultiSession
                                                      : SessionBrokeringMode.SingleSession;
                }

                // The launcher is ready to launch
                m_LaunchStore.InitializeLaunchStore(m_LastNegotiatedCbpVersion, m_LastNegotiatedSessionMode);
            }

            // Listen in for CSE registration updates
            m_InformationManager.RegistrationManager.SubscribeForRegistrationNotifications(new RegistrationNotification(RegistrationEventHandler));

            // Listen in on session events
            m_InformationManager.NotificationManager.SubscribeForNotificationsEvents(new NotificationEventDelegate(NotificationEventHandler));

            // Listen in for app launch through registry cleanup
            m_InformationManager.ReaperThreadForCleanup.SubscribeForReaperNotifications(new ReaperThreadNotification(AppLaunchAppInfoCacheCleanup));

            // Only after the store is initialized and all three subscriptions are in place do the
            // guarded entry points start doing real work.
            m_LaunchManagerInitialized = true;
        }

        /// <summary>
        /// Applies registration manager callbacks to the shared state under m_LockInstance. Only
        /// hard registration, NotRegistered and InHighAvailabilityMode change anything; every other
        /// event is ignored.
        /// </summary>
        private static void RegistrationEventHandler(RegistrationEvent registrationEvent, SessionBrokeringMode sessionMode, CbpVersion cbpVersion, IList<ServiceReference> brokerServices, int registrationId)
        {
            Log.BrokerAgent.TraceEntry("LaunchManager.RegistrationEventHandler: (Registration Event = {0})", registrationEvent);

            switch (registrationEvent)
            {
                // A hard registration replaces the ticket services and registration id, marks the
                // VDA registered and leaves high-availability mode.
                case RegistrationEvent.RegisteredHard:
                {
                    // Register the events we can send back to the VDA
                    lock (m_LockInstance)
                    {
                        m_TicketServices = brokerServices;
                        m_RegistrationId = registrationId;
                        m_VdaRegistered = true;
                        m_InHighAvailabilityMode = false;

                        // Skylight mode keeps the version it pinned at Initialize; otherwise the
                        // negotiated values become current and are persisted for the next
                        // Initialize.
                        if (!m_SkylightMode)
                        {
                            m_CbpVersion = cbpVersion;
                            m_SessionMode = sessionMode;
                            m_LastNegotiatedCbpVersion = cbpVersion;
                            m_LastNegotiatedSessionMode = sessionMode;
                            m_InformationManager.LastNegotiatedCbpVersion = cbpVersion;
                            m_InformationManager.LastNegotiatedSessionMode = sessionMode;
                        }

                        // Reinitialize the launch store in case something went sideways
                        if (!m_LauncherRegistered)
                        {
                            // Runs only the first time after a non-skylight startup, because
                            // Initialize started the store with persisted or probed values that
                            // may differ from what was just negotiated.
                            m_LaunchStore.ReInitializeLaunchStore(cbpVersion, sessionMode);
                            m_LauncherRegistered = true;
                        }
                    }

                    // The fields are read after the lock is released, so a concurrent event could
                    // make this trace show newer values than those just written.
                    Log.BrokerAgent.TraceInformation("LaunchManager.RegistrationEventHandler: CBP Version: {0}, Session Mode {1}", m_CbpVersion, m_SessionMode);
                }
                break;

                // Losing registration clears the broker endpoints and id so later validation and
                // app queries make no broker call; m_LauncherRegistered is left as it is, so the
                // store keeps its settings.
                case RegistrationEvent.NotRegistered:
                {
                    // Don't allow any actions on the VDA
                    lock (m_LockInstance)
                    {
                        m_TicketServices = null;
                        m_RegistrationId = Int32.MinValue;
                        m_VdaRegistered = false;
                        m_InHighAvailabilityMode = false;

                        // In skylight mode the pinned CBPv1_5 version survives deregistration;
                        // otherwise version and mode return to UnInitialized until the next hard
                        // registration.
                        if (!m_SkylightMode)
                        {
                            m_CbpVersion = CbpVersion.UnInitialized;
                            m_SessionMode = SessionBrokeringMode.UnInitialized;
                        }
                    }
                }
                break;

                // Only the flag changes: ticket services, registration id and the registered flag
                // keep their last values.
                case RegistrationEvent.InHighAvailabilityMode:
                {
                    // Don't allow any actions on the VDA
                    lock (m_LockInstance)
                    {
                        m_InHighAvailabilityMode = true;
                    }
                }
                break;

                // Soft and other registration events leave all state untouched.
                default:
                    break;
            }

            Log.BrokerAgent.TraceExit("LaunchManager.RegistrationEventHandler");
        }

        /// <summary>
        /// Reacts to session notifications only. Logon refreshes the ConnectionMode session setting
        /// and marks the launch entry as logged on; Reconnect only refreshes the setting. Other
        /// notification types and session events are ignored.
        /// </summary>
        private static void NotificationEventHandler(NotificationType notificationType, object notificationObject)
        {
            if (notificationType == NotificationType.NotifySession)
            {
                // A payload that is not a NotifySessionEntry turns into null through the as cast
                // and is silently ignored.
                NotifySessionEntry nse = notificationObject as NotifySessionEntry;
                if (nse != null)
                {
                    Guid sessionKey = nse.SessionKey;

                    switch (nse.SessionEvent)
                    {
                        // UpdateSessionParameters runs before the launch store is updated, so the
                        // setting reflects the store's connection mode for the key as it stands
                        // before this logon is recorded.
                        case AgentSessionEvent.Logon:
                        {
                            // Make sure Connection Mode is set 
                            UpdateSessionParameters(sessionKey);

                            // It is possible that a brokered connection has logged on without having connected first, like with automatic logon
                            // In these cases, the launch store never knows about the connection as no prepares or validates have occurred
                            // The code below addresses marking the launch entry as logged on, or exchanged, in the event that the logon 
                            // was not completed prior to this point
                            m_LaunchStore.MarkLaunchEntryAsLoggedOnOrReconnected(sessionKey);
                        }

                        break;
                        // Reconnects only refresh the connection mode; the launch store entry was
                        // already marked when the original logon arrived.
                        case AgentSessionEvent.Reconnect:
                        {
                            UpdateSessionParameters(nse.SessionKey);
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the session's ConnectionMode policy setting from QuerySessionConnectionMode. The
        /// agent connection mode is converted by name with ToString and Enum.Parse, so a value such
        /// as Brokered maps to the Connection_Mode member of the same name; a key that cannot be
        /// converted to a session id, or a name Connection_Mode lacks, throws and is swallowed,
        /// leaving the setting unwritten.
        /// </summary>
        internal static void UpdateSessionParameters(Guid sessionKey)
        {
            try
            {
                var sessionId = InformationManager.g_SessionIdKeyConversion.SessionKeyToSessionId(sessionKey);
                // The session id comes from the session key conversion before the setting is
                // written, because the policy writer addresses sessions by id rather than by key.
                PolicyUtilities.PolicyWriter.SetSetting(typeof(Accessors.ISessionParametersAccessors), sessionId, "ConnectionMode", (Accessors.Connection_Mode)Enum.Parse(typeof(Accessors.Connection_Mode), QuerySessionConnectionMode(sessionKey).ToString()));
            }
            catch
            {
                // Do nothing. If we don't have a valid key the we will default to unbrokered
            }
        }

        #endregion

        #region Public Methods

        // Initiate prepare session for a rendezvous connection.
        public RendezvousReply PrepareRendezvousSession(RendezvousRequest rendezvousRequest)
        {
            // The argument is checked before the try block, so a null request throws to the caller
            // instead of returning a Failed reply.
            if (rendezvousRequest == null)
            {
                throw new ArgumentNullException("rendezvousRequest");
            }

            // The reply starts as Failed, so an exception from the stack or a non-zero stack
            // result both reach the caller as Failed.
            var returnReply = new RendezvousReply
            {
                Result = RendezvousResult.Failed
            };

            try
            {
                // Prepare the agent's underlying protocol for the incoming connection using rendezvous
                PrepareForRendezvousReply prepareForRendezvousReply = m_StackManager.PrepareRendezvousConnection(
                                                                        rendezvousRequest.Protocol,
                                                                        rendezvousRequest.Token,
                                                                        rendezvousRequest.RendezvousFqdn,
                                                                        rendezvousRequest.RendezvousPort);

                // The stack reports success as 0; any other value, positive or negative, maps to
                // Failed.
                returnReply.Result = prepareForRendezvousReply.Result == 0 ? RendezvousResult.Success : RendezvousResult.Failed;
            }

            catch (Exception exception)
            {
                // Exceptions are logged and swallowed here; the caller only sees the Failed
                // result.
                Log.BrokerAgent.TraceInformation("PrepareRendezvousSession exception: {0}", exception.Message);
            }

            finally
            {
                // Logging sits in finally so both the success and the failure path record the
                // request details and the result.
                if (CbpLogging.IsEnabled)
                {
                    CbpLogging.LogCbpPrepareRendezvouSession(TracePrefix.AgentTracePrefix, m_CbpVersion.ToString(), rendezvousRequest.Protocol, rendezvousRequest.Token, rendezvousRequest.RendezvousFqdn, rendezvousRequest.RendezvousPort);
                }

                Log.BrokerAgent.TraceInformation("PrepareRendezvousSession (Protocol: {0})  RendezvousFqdn: {1} RendezvousPort: {2} VDA Address: {3} Token: {4} Exit(Result: {5})",
                                                  rendezvousRequest.Protocol,
                                                  rendezvousRequest.RendezvousFqdn,
                                                  rendezvousRequest.RendezvousPort,
                                                  rendezvousRequest.VdaAddress?.AddressValue == null ? "VDA address empty" : rendezvousRequest.VdaAddress?.AddressValue,
                                                  rendezvousRequest.Token,
                                                  returnReply.Result.ToString());
            }

            return returnReply;
        }

        // Prepare the agent for an incoming connection from the specified user
        public PrepareReply PrepareSession(PrepareRequest prepareSessionRequest)
        {
            // The null check must precede the connection-mode conversion, which reads
            // ConnectionMode from the request.
            if (prepareSessionRequest == null)
            {
                throw new ArgumentNullException("prepareSessionRequest");
            }

            // The broker's connection-mode string is turned into the agent enum here, and the
            // current session mode is read without taking m_LockInstance.
            return PrepareSession(prepareSessionRequest, Cbp2Agent.ConnectionModeToAgentConnectionMode(prepareSessionRequest.ConnectionMode), m_SessionMode);
        }

        // BVT refactor
        // Server Prepare Session method above calls this one below.  Created so BVT can call this function for static functions.
        public static PrepareReply PrepareSession(PrepareRequest prepareSessionRequest, AgentConnectionMode connectionMode, SessionBrokeringMode sessionMode)
        {
            // The reply starts as Failed so that every early exit and every exception path reports
            // failure unless a later step sets Success.
            var reply = new PrepareReply { Result = PrepareResult.Failed };
            var sessionKey = Guid.Empty;
            // A fresh id per call, used only to correlate the audit entries that this prepare
            // writes.
            var transactionUniqueId = Guid.NewGuid();

            if (prepareSessionRequest == null)
            {
                throw new ArgumentNullException("prepareSessionRequest");
            }

            try
            {
                sessionKey = prepareSessionRequest.SessionKey;
                CbpVersion  lclCbpVersion;
                int         lclRegistrationId;
                bool        lclVdaRegistered;
                // Leased prepares follow separate rules in validation and session lookup; this
                // flag is passed through CanAcceptLaunch for those decisions and for the failure
                // trace.
                bool        leasingMode = (connectionMode == AgentConnectionMode.LeasedConnection);

                // Short circuit this all if we aren't ready yet
                lock (m_LockInstance)
                {
                    // Registration state is copied once under the lock so the whole prepare works
                    // with one consistent version, registration id and registered flag even if a
                    // registration event arrives mid-call.
                    lclCbpVersion = m_CbpVersion;
                    lclRegistrationId = m_RegistrationId;
                    lclVdaRegistered = m_VdaRegistered;

                    // A CBPv1 broker sends its ticketing endpoints with each prepare, and they
                    // replace the stored list that ValidateConnection later uses.
                    if (lclCbpVersion == CbpVersion.CBPv1)
                    {
                        m_TicketServices = prepareSessionRequest.TicketServices;
                    }
                }

                // Get SHA256 hashes of broker token and launch token
                string sha256ofBrokeringToken;
                string sha256ofLaunchToken;
                // Each token is hashed with SHA-256 and formatted by BitConverter.ToString as
                // hyphen-separated hex, 32 byte pairs with 31 hyphens; a null token becomes a
                // fixed placeholder instead.
                using (var sha = BrokerAgent.BrokerAgentSHAFactory.CreateSHA256())
                {
                    sha256ofBrokeringToken = prepareSessionRequest.BrokeringToken != null ? BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(prepareSessionRequest.BrokeringToken))) : "NULL_BROKERINGTOKEN";
                    sha256ofLaunchToken = prepareSessionRequest.LaunchToken != null ? BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(prepareSessionRequest.LaunchToken))) : "NULL_LAUNCHTOKEN";
                }

                // Audit log the request
                AoTracing.AoTraceInfo("LAUNCH Prepare launch Request: Session Key unique ID: {0}, Transaction unique ID: {1}, Broker IP address: {2}, User SID hash: {3}, Launch Token hash: {4}, Ticket hash: {5}, Launch ref hash: {6}, Protocol: {7}, IsAnonymous: {8}, IsSessionSharing: {9}, Linger: {10}, Reverse Seamless App count: {11}, Connection mode: {12}, IsReconnect: {13}, Launch app ID: {14}, Command Message count: {15}",
                                      prepareSessionRequest.SessionKey.ToString(),
                                      transactionUniqueId.ToString(),
                                      m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP",
                                      sha256ofBrokeringToken,
                                      sha256ofLaunchToken,
                                      prepareSessionRequest.TicketHash != null ? BitConverter.ToString(prepareSessionRequest.TicketHash) : "NULL_TICKETHASH",
                                      prepareSessionRequest.LaunchRefHash != null ? BitConverter.ToString(prepareSessionRequest.LaunchRefHash) : "NULL_LAUNCHREFHASH",
                                      prepareSessionRequest.Protocol ?? "NULL_PROTOCOL",
                                      prepareSessionRequest.IsAnonymous,
                                      prepareSessionRequest.IsSessionSharingAppLaunch,
                                      prepareSessionRequest.LingerSessionAfterLastApp,
                                      prepareSessionRequest.ReverseSeamlessApps != null ? prepareSessionRequest.ReverseSeamlessApps.Count.ToString("G", CultureInfo.InvariantCulture) : "NULL_REVERSESEAMLESSAPPS",
                                      prepareSessionRequest.ConnectionMode ?? "NULL_CONNECTIONMODE",
                                      prepareSessionRequest.IsReconnect,
                                      (prepareSessionRequest.ResourceDetails != null && prepareSessionRequest.ResourceDetails.AppDetails != null && prepareSessionRequest.ResourceDetails.AppDetails.DisplayName != null) ? prepareSessionRequest.ResourceDetails.AppDetails.DisplayName : "NULL_APPDISPLAYNAME",
                                      prepareSessionRequest.Messages != null ? prepareSessionRequest.Messages.Count.ToString("G", CultureInfo.InvariantCulture) : "NULL_MESSAGES"
                                      );

                Log.BrokerAgent.TraceInformation("=========>>>>> CONNECTION STARTING POINT PrepareSession entry Session Key {0}, ConnectionMode {1}, IsReconnect {2}, Launch Token {3}, Brokering Token {4}",
                                                 sessionKey,
                                                 connectionMode,
                                                 prepareSessionRequest.IsReconnect,
                                                 prepareSessionRequest.LaunchToken,
                                                 prepareSessionRequest.BrokeringToken);

                Log.BrokerAgent.TraceInformation("               Ticket           {0}", prepareSessionRequest.TicketHash == null || prepareSessionRequest.TicketHash.Length == 0 ? "missing" : BitConverter.ToString(prepareSessionRequest.TicketHash));
                Log.BrokerAgent.TraceInformation("               Launch ref       {0}", prepareSessionRequest.LaunchRefHash == null || prepareSessionRequest.LaunchRefHash.Length == 0 ? "missing" : BitConverter.ToString(prepareSessionRequest.LaunchRefHash));
                Log.BrokerAgent.TraceInformation("               AllowedUsers     {0}", prepareSessionRequest.ResourceDetails != null && prepareSessionRequest.ResourceDetails.AppDetails != null && prepareSessionRequest.ResourceDetails.AppDetails.AllowedUsers != null ? string.Join(",", prepareSessionRequest.ResourceDetails.AppDetails.AllowedUsers) : "Not Provided");

                // Can we accept this launch?
                reply.Result = CanAcceptLaunch(prepareSessionRequest, connectionMode, lclVdaRegistered, lclRegistrationId, ref leasingMode, ref lclCbpVersion, ref sessionMode, out sessionKey);

                // CanAcceptLaunch can replace sessionKey and rewrite the request's SessionKey,
                // IsReconnect and IsSessionSharingAppLaunch, and for leased prepares the version
                // and mode; every later step uses these updated values.
                if (reply.Result == PrepareResult.Success)
                {
                    // if we have a sessionsharingkey then we are setting up sessionsharing so add it to the shared memory of the agent
                    // before we launch the session with it starting the new wfica.exe this launch will call the sessionsharing plugin to get 
                    // the sessionsharing key set on the new wfica.exe, then is sessionsharing will needed to task it back to us.
                    if (!string.IsNullOrEmpty(prepareSessionRequest.SessionSharingKey))
                    {
                        // Session data is stored under the session key chosen above, so a new
                        // session gets its sharing key before the stack hands the connection over;
                        // the using block disposes the storage right after the write.
                        using (var sessionInfo = new SessionDataStorage(sessionKey))
                        {
                            sessionInfo.SessionSharingKey = prepareSessionRequest.SessionSharingKey;
                        }
                    }

                    // Grab the userToken if we got it from Broker
                    if(!string.IsNullOrEmpty(prepareSessionRequest.UserToken))
                    {
                        using(var sessionInfo = new SessionDataStorage(sessionKey))
                        {
                            sessionInfo.UserToken = prepareSessionRequest.UserToken;
                        }
                    }
                    else
                    {
                        Log.BrokerAgent.TraceInformation("User Token is Null or empty");
                    }

                    // With raw-credentials logon the brokering token is stored as the brokering
                    // user SID for the session; an empty token is only traced.
                    if(m_InformationManager.LogonType == LogonType.RawCredentials)
                    {
                        if(!String.IsNullOrEmpty(prepareSessionRequest.BrokeringToken))
                        {
                            using( var sessionInfo = new SessionDataStorage( sessionKey ))
                            {
                                sessionInfo.BrokeringUserSid = prepareSessionRequest.BrokeringToken;
                            }
                        }
                        else
                        {
                            Log.BrokerAgent.TraceInformation("BrokeringUserSid is Null or empty");
                        }
                    }

                    // Caching the resource details here lets a later ValidateApp or
                    // GetResourceType for the same browser name be answered without a broker call.
                    // For pre-launch resources the call also rewrites this same details object in
                    // place, before AddLaunchEntry stores the request.
                    if (prepareSessionRequest.ResourceDetails != null)
                    {
                        UpdateAppLaunchAppInfoCache(prepareSessionRequest.ResourceDetails);
                    }
                    
                    // Update properties with a map of them if they don't contain brokering user sid key
                    // Determine userSID for logging
                    try
                    {
                        if (prepareSessionRequest.SessionProperties != null)
                        {
                            // The pair is added only when no property already has the
                            // Brokering.UserSid key, so a broker-supplied value is never replaced.
                            if (prepareSessionRequest.SessionProperties.All(p => p.Key != "Brokering.UserSid"))
                            {
                                // Concat and ToList build a new list that is assigned back to the
                                // request; for example two properties become three, the third
                                // holding the brokering token, which may itself be null.
                                prepareSessionRequest.SessionProperties = prepareSessionRequest.SessionProperties.Concat(new[] { new KeyValuePair<string, string>("Brokering.UserSid", prepareSessionRequest.BrokeringToken) }).ToList();
                            }
                        }

                        // The protocol decision depends on session mode and agent settings as well
                        // as the requested protocol, so the stack can be asked for RDP even when
                        // the request names ICA.
                        AgentProtocol thisProtocol = FindProtocolToUse(sessionKey, prepareSessionRequest.Protocol, sessionMode);
                        
                        Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): Launch Protocol {1}", sessionKey, thisProtocol);

                        // Validate prepare the agent's underlying protocol for the incoming connection
                        var prepareForConnectionReply = CallStackPrepareConnection(prepareSessionRequest, thisProtocol, sessionMode);

                        // Process the reply from the stack
                        ProcessStackPrepareConnectionReply(sessionKey, prepareSessionRequest, connectionMode, sessionMode, prepareForConnectionReply, lclRegistrationId, thisProtocol, lclCbpVersion, ref reply);
                        
                        // The stack reply has already been processed at this point, so for a
                        // single-session sharing prepare these details are the cached ones that
                        // ProcessStackPrepareConnectionReply put in.
                        var ProtocolIPPortDetails = prepareForConnectionReply.ProtocolIPPortDetails;
                        // Each address becomes a bracketed entry holding IP, type and comma-joined
                        // ports, with placeholders for nulls, and the entries are joined with
                        // commas; the Count check keeps Aggregate from running on an empty
                        // sequence.
                        var vdaAddressPorts = (ProtocolIPPortDetails != null && ProtocolIPPortDetails.Count > 0) ? string.Join("; ", ProtocolIPPortDetails.Select(protocolIPPortDetail => "[IPAddress: " + (protocolIPPortDetail.IpAddress ?? "NULL_IPADDRESS") + ", IPAddressTypeValue: " + protocolIPPortDetail.IpAddressTypeValue.ToString()
                                                                                                                                                                                                                      + ", Ports: " + (protocolIPPortDetail.Ports != null ? string.Join(",", protocolIPPortDetail.Ports) : "NULL_PORTS") + "]"

                                                                                                                                                                                                                      ).Aggregate((string i, string j) => i + "," + j)) : "NULL_PROTOCOLIPPORTDETAILS";
                     
                        // Audit log the success
                        AoTracing.AoTraceInfo("LAUNCH Prepare launch Success: Session Key unique ID {0}, Transaction unique ID {1}, Broker IP address {2}, VDA address ports {3}",
                                                                    prepareSessionRequest.SessionKey.ToString(),
                                                                    transactionUniqueId,
                                                                    m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP",
                                                                    vdaAddressPorts);
                    }
                    catch (Exception exception)
                    {
                        // Any exception from the protocol decision, the stack call or reply
                        // processing turns a validated prepare into Failed without rethrowing; the
                        // inner exception type is audited when there is one.
                        reply.Result = PrepareResult.Failed;
                        if (exception.InnerException != null)
                        {
                            Log.BrokerAgent.TraceError("LaunchManager.PrepareSession({0}): StartListening call to comms stack has FAILED, exception {1}, innerExceptionType {2}", sessionKey, exception.Message, exception.InnerException.GetType());
                            AoTracing.AoTraceError("LAUNCH Prepare launch Fail: Session Key unique ID: {0}, Transaction unique ID: {1}, Broker IP Address: {2}, Error code: {3}",
                                                    prepareSessionRequest.SessionKey.ToString(),
                                                    transactionUniqueId,
                                                    m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP",
                                                    exception.InnerException.GetType());
                        }
                        else
                        {
                            Log.BrokerAgent.TraceError("LaunchManager.PrepareSession({0}): StartListening call to comms stack has FAILED, exception {1}", sessionKey, exception);
                            AoTracing.AoTraceError("LAUNCH Prepare launch Fail: Session Key unique ID: {0}, Transaction unique ID: {1}, Broker IP Address: {2}, Error code: {3}",
                                                    prepareSessionRequest.SessionKey.ToString(),
                                                    transactionUniqueId,
                                                    m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP",
                                                    exception.GetType());
                        }
                    }

                    AgentPrepareResult prepareResult;
                    // Results missing from the table are recorded as Failed for the monitor; the
                    // reply sent back to the broker keeps its own value.
                    if (!PrepareResultsTable.TryGetValue(reply.Result, out prepareResult))
                    {
                        prepareResult = AgentPrepareResult.Failed;
                    }

                    // The monitor gets an entry for every prepare that passed CanAcceptLaunch,
                    // whether the stack prepare then succeeded or failed.
                    m_MonitorManager.AddPrepareSessionStateEntry(
                        sessionKey,
                        prepareSessionRequest.UserName,
                        prepareSessionRequest.Domain,
                        prepareSessionRequest.LaunchToken,
                        prepareSessionRequest.IsReconnect,
                        connectionMode.ToString(),
                        prepareSessionRequest.IsAnonymous,
                        prepareResult,
                        prepareSessionRequest.TenantId,
                        prepareSessionRequest.UserId,
                        prepareSessionRequest.SessionData);
                }
                else
                {
                    // Validation failures get no monitor entry; only this trace and the audit
                    // entry record them.
                    Log.BrokerAgent.TraceError("LaunchManager.PrepareSession({0}): FAILED with Result:{1}, VdaRegistered:{2}, ConnectionLeasingMode:{3}, SkylightMode:{4}",
                                               sessionKey,
                                               reply.Result,
                                               lclVdaRegistered,
                                               leasingMode,
                                               m_SkylightMode);
                    // Audit log the failure
                    AoTracing.AoTraceError("LAUNCH Prepare launch Fail: Session Key unique ID: {0}, Transaction unique ID: {1}, Broker IP Address: {2}, Error code: reply result {3}",
                                            prepareSessionRequest.SessionKey.ToString(),
                                            transactionUniqueId,
                                            m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP",
                                            reply.Result);
                }

                // Plugin messages are queued after either outcome, so a rejected prepare still
                // delivers its commands to plugins.
                if (prepareSessionRequest.Messages != null)
                {
                    m_InformationManager.PluginCommandQueue.QueuePluginMessages(prepareSessionRequest.Messages);
                    // Messages with a null payload are skipped in the total; for example payloads
                    // of 100 and 50 bytes plus one null add 150 to the counters.
                    int totalLength = prepareSessionRequest.Messages.Where(message => message.Payload != null).Sum(message => message.Payload.Length);
                    m_MonitorManager.UpdateAsynchronousMessageQueueCounters(totalLength, MessageDirection.MessageToPlugins);
                }

                // The event carries the request's original session key, which can differ from the
                // sessionKey that CanAcceptLaunch chose.
                CdeEvents.BrokerAgentEvents.BrokerAgentPrepareSession(prepareSessionRequest.SessionKey.ToString(), prepareSessionRequest.IsReconnect, prepareSessionRequest.LaunchToken, prepareSessionRequest.BrokeringToken, prepareSessionRequest.UserName, prepareSessionRequest.Domain, prepareSessionRequest.IsAnonymous, reply.Result.ToString());
                Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): Result:{1}, VdaRegistered:{2}, RendezvousVdaSupport:{3}",
                                                 sessionKey,
                                                 reply.Result,
                                                 lclVdaRegistered,
                                                 reply.RendezvousVdaSupport);
                return reply;
            }
            catch (Exception exception)
            {
                // Unexpected exceptions are audited and then rethrown unchanged to the caller; the
                // finally block still logs.
                Log.BrokerAgent.TraceError("LaunchManager.PrepareSession({0}): Exception thrown during service action:\n{1}", sessionKey, exception);
                // Audit log the failure
                AoTracing.AoTraceError("LAUNCH Prepare launch Fail: Session Key unique ID: {0}, Transaction unique ID: {1}, Broker IP Address: {2}, Error code: {3}",
                                        prepareSessionRequest.SessionKey.ToString(),
                                        transactionUniqueId,
                                        m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP",
                                        exception.InnerException != null ? exception.InnerException.GetType() : exception.GetType());
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            finally
            {
                if (CbpLogging.IsEnabled)
                {
                    // Nulls are swapped for one-byte arrays and empty strings so the logger always
                    // receives values; the key logged is the possibly reassigned sessionKey.
                    CbpLogging.LogCbpPrepareSession(TracePrefix.AgentTracePrefix, m_CbpVersion.ToString(), sessionMode.ToString(), m_InformationManager.ComputerSID, sessionKey, prepareSessionRequest.TicketHash ?? new byte[1], prepareSessionRequest.LaunchRefHash ?? new byte[1], prepareSessionRequest.LaunchToken ?? string.Empty, prepareSessionRequest.IsReconnect, prepareSessionRequest.IsSessionSharingAppLaunch, prepareSessionRequest.Protocol ?? string.Empty, prepareSessionRequest.Domain ?? string.Empty, prepareSessionRequest.UserName ?? string.Empty, prepareSessionRequest.ResourceDetails?.BrowserName, prepareSessionRequest.ResourceDetails?.ResourceType, reply.Result.ToString(), connectionMode.ToString(), prepareSessionRequest.IsAnonymous);
                }

                Log.BrokerAgent.TraceExit("PrepareSession({0}): Exit(Result: {1})", sessionKey, reply.Result);
            }
        }

        // Prepare the agent to receive a session sharing request from the specified user for a specific app
        public PrepareAppReply PrepareAppSession(PrepareAppRequest request)
        {
            // The result is a plain string, starting as Failed so uninitialized and non-CBPv1
            // calls return that text.
            var returnReply = new PrepareAppReply {Result = "Failed"};
            try
            {
                Log.BrokerAgent.TraceEntry("=========>>>>> LaunchManager.PrepareAppSession");

                // Before Initialize the lock object is still null, so the call returns Failed
                // instead of reaching the lock.
                if (!m_LaunchManagerInitialized)
                {
                    return returnReply;
                }

                // Because the initialization check comes first, a null request before Initialize
                // returns Failed instead of throwing.
                if (request == null)
                {
                    throw new ArgumentNullException("request");
                }

                lock (m_LockInstance)
                {
                    // Only CBPv1 brokers use this call; it just replaces the stored ticket
                    // services, and other versions leave the result Failed.
                    if (m_CbpVersion == CbpVersion.CBPv1)
                    {
                        m_TicketServices = request.TicketServices;
                        returnReply.Result = "Success";
                    }
                    else
                    {
                        Log.BrokerAgent.TraceError("LaunchManager.PrepareAppSession: Was called for unsupported CBP version: {0}", m_CbpVersion);
                    }
                }

                return returnReply;
            }
            catch (Exception exception)
            {
                Log.BrokerAgent.TraceError("LaunchManager.PrepareAppSession: Exception thrown during service action:\n{0}", exception);
                throw;
            }
            finally
            {
                if (CbpLogging.IsEnabled)
                {
                    // Uses the current shared version and mode, read without the lock, for the log
                    // record.
                    CbpLogging.LogCbpPrepareAppSession(TracePrefix.AgentTracePrefix, m_CbpVersion.ToString(), m_SessionMode.ToString(), m_InformationManager.ComputerSID, returnReply.Result);
                }

                Log.BrokerAgent.TraceExit("LaunchManager.PrepareAppSession: Exit(Result: {0})", returnReply.Result);
            }
        }

        // Process cancelation of launch and send success or failure message to the broker
        public CancelLaunchReply CancelLaunch(CancelLaunchRequest request)
        {
            // get transaction unique ID
            Guid transactionUniqueId = Guid.NewGuid();
            
            // Get launch tokens from the request
            String launchTokenListString;
            // The tokens are joined only for audit and logging; an empty or null list is logged as
            // a placeholder.
            if (request.LaunchTokens != null && request.LaunchTokens.Count > 0)
            {
                launchTokenListString = String.Join(",", request.LaunchTokens);
            }
            else
            {
                launchTokenListString = "NULL_LAUNCHTOKENS";
            }

            // audit log the entry
            AoTracing.AoTraceInfo("LAUNCH Cancel launch request: VDA machine SID: {0}, Transaction unique ID: {1}, Broker IP address: {2}, Launch Token list: {3}",
                                  m_InformationManager != null && m_InformationManager.ComputerSID != null ? m_InformationManager.ComputerSID : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERSID",
                                  transactionUniqueId,
                                  m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP",
                                  launchTokenListString);

            // The CBP log call is skipped when tokens are null so the string join never sees a
            // null list.
            if (CbpLogging.IsEnabled && m_InformationManager != null && request.LaunchTokens != null)
            {
                CbpLogging.LogCbpCancelLaunch(TracePrefix.AgentTracePrefix, m_CbpVersion.ToString(), m_SessionMode.ToString(), m_InformationManager.ComputerSID, string.Join(",", request.LaunchTokens.Select(p=>p).ToArray()), true);
            }

            // try to process cancel session
            try
            {
                // The reply is returned with default contents; this method records the
                // cancellation through audit and event logging and does not itself touch the
                // launch store.
                var reply = new CancelLaunchReply();
                // audit log the success
                AoTracing.AoTraceInfo("LAUNCH Cancel launch success: VDA machine SID: {0}, Transaction unique ID: {1}, Broker IP Address: {2}",
                                                                m_InformationManager != null && m_InformationManager.ComputerSID != null ? m_InformationManager.ComputerSID : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERSID",
                                                                transactionUniqueId,
                                                                m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP");
                CdeEvents.BrokerAgentEvents.BrokerAgentCancelSession();
                return reply;
            }
            catch (Exception exception)
            {
                // audit log the failure
                AoTracing.AoTraceError("LAUNCH Cancel launch Fail: VDA machine SID: {0}, Transaction unique ID: {1}, Broker IP Address: {2}, Error code: {3}",
                                      m_InformationManager != null && m_InformationManager.ComputerSID != null ? m_InformationManager.ComputerSID : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERSID",
                                      transactionUniqueId,
                                      m_InformationManager != null && m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATIONMANAGER OR NULL_REGISTEREDDDCIP",
                                      exception.GetType());
                throw;
            }
        }

        /// <summary>
        /// Runs the acceptance steps in order: request validation (which may swap in the last
        /// negotiated version and mode for leased prepares), the launch store's acceptance check,
        /// session key lookup or allocation, and for CBPv1_5 the pre-logoff check. The chosen key
        /// is returned through sessionKey and written back into the request.
        /// </summary>
        private static PrepareResult CanAcceptLaunch(PrepareRequest prepareSessionRequest, AgentConnectionMode connectionMode, bool lclVdaRegistered, int lclRegistrationId, ref bool leasingMode, ref CbpVersion lclCbpVersion, ref SessionBrokeringMode sessionMode, out Guid sessionKey)
        {
            // The out key starts as the broker's key; the launch store may replace it, and if it
            // ends up empty a key is found or allocated below.
            sessionKey = prepareSessionRequest.SessionKey;

            // Syntax access validation on the incoming message
            var preparedResult = ValidatePrepareRequest(prepareSessionRequest, connectionMode, lclVdaRegistered, lclRegistrationId, ref lclCbpVersion, ref sessionMode);

            if (preparedResult == PrepareResult.Success)
            {
                // Validate that we haven't seen this message before and that it still meets a launch entry
                string       reason;
                // The launch store can refuse the brokering token, for example a prepare it has
                // already seen, and it may also hand back a session key through the ref argument.
                if (!m_LaunchStore.CanAcceptLaunch(prepareSessionRequest.BrokeringToken, ref sessionKey, out reason))
                {
                    // The same refusal maps to Overloaded while registered and to Failed while
                    // unregistered.
                    preparedResult = lclVdaRegistered ? PrepareResult.Overloaded : PrepareResult.Failed;
                }

                // Validate connection mode, version and state
                if (preparedResult == PrepareResult.Success)
                {
                    // get the most recent session list
                    IList<Guid> sessionKeyList     = m_InformationManager.StackManager.EnumerateSessionKeys();
                    // Null means no resource details were sent; otherwise true when ResourceType
                    // equals the Application name ignoring case, so "application" counts and
                    // "Desktop" gives false.
                    bool?       isAppSession = prepareSessionRequest.ResourceDetails == null ? (bool?)null : string.Compare(prepareSessionRequest.ResourceDetails.ResourceType, CbpResourceType.Application.ToString(), StringComparison.OrdinalIgnoreCase) == 0;

                    Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): IsAppSession:{1}, IsSessionSharingAppLaunch: {2}, LaunchExpiration:{3}",
                                                      sessionKey,
                                                      isAppSession.HasValue ? isAppSession.Value : (object)"UNKNOWN",
                                                      prepareSessionRequest.IsSessionSharingAppLaunch,
                                                      TimeSpan.FromMilliseconds(prepareSessionRequest.Timeout));

                    // Only when neither the broker nor the launch store supplied a key is an
                    // existing session searched for or a new key made.
                    if (sessionKey == Guid.Empty)
                    {
                        sessionKey = FindOrAllocateSessionKey(prepareSessionRequest, sessionMode, lclCbpVersion, leasingMode, isAppSession, sessionKeyList);
                    }

                    // Check for pre-logoff
                    if (lclCbpVersion == CbpVersion.CBPv1_5)
                    {
                        // For CBPv1_5 the pre-logoff result replaces the Success from the earlier
                        // steps, so an existing session in pre-logoff or needing a retry can still
                        // reject the launch.
                        preparedResult = CheckForSessionPreLogoff(sessionKey, prepareSessionRequest, connectionMode, sessionMode, sessionKeyList);
                    }

                    // update the prepare wrapper with the session key
                    prepareSessionRequest.SessionKey = sessionKey;
                }
            }

            // The key traced here is the final key that the rest of PrepareSession uses.
            Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): CanAcceptLaunch, Result: {1}", sessionKey, preparedResult);

            return preparedResult;
        }

        /// <summary>
        /// Returns the first failing check in this order: session-sharing constraints,
        /// leased-connection rules, brokered registration wait, then credentials type. For leased
        /// prepares it also rewrites the caller's version and mode to the last negotiated values
        /// and returns before the credentials check.
        /// </summary>
        private static PrepareResult ValidatePrepareRequest(PrepareRequest prepareSessionRequest, AgentConnectionMode connectionMode, bool vdaRegistered, int registrationId, ref CbpVersion lclCbpVersion, ref SessionBrokeringMode lclSessionMode)
        {
            // A sharing launch must not be CBPv1, must not target a desktop resource under CBPv1_5
            // or later, and must be a reconnect.
            if (prepareSessionRequest.IsSessionSharingAppLaunch)
            {
                if (lclCbpVersion == CbpVersion.CBPv1)
                {
                    Log.BrokerAgent.TraceError("LaunchManager.PrepareSession({0}): IsSessionSharingAppLaunch cannot be true for CBPv1", prepareSessionRequest.SessionKey);
                    return PrepareResult.Failed;
                }
                else if ((lclCbpVersion >= CbpVersion.CBPv1_5) && prepareSessionRequest.ResourceDetails != null)
                {
                    if (string.Compare(prepareSessionRequest.ResourceDetails.ResourceType, CbpResourceType.Desktop.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Log.BrokerAgent.TraceError("LaunchManager.PrepareSession({0}): IsSessionSharingAppLaunch cannot be true for desktop resource: {1}", prepareSessionRequest.SessionKey, prepareSessionRequest.ResourceDetails.BrowserName);
                        return PrepareResult.Failed;
                    }
                }

                // Sharing attaches an app to an existing session, so a request not flagged as a
                // reconnect is rejected even when the earlier checks passed.
                if (!prepareSessionRequest.IsReconnect)
                {
                    Log.LaunchStore.TraceError("LaunchManager.PrepareSession({0}): IsReconnect is FALSE during a session sharing launch for resource: {1}", prepareSessionRequest.SessionKey, prepareSessionRequest.ResourceDetails != null ? prepareSessionRequest.ResourceDetails.BrowserName : "<NO BROWSER NAME>");
                    return PrepareResult.Failed;
                }
            }

            // Cannot Lease in Skylight mode
            if (connectionMode == AgentConnectionMode.LeasedConnection)
            {
                // Skylight mode rejects leasing with its own result code before any heartbeat is
                // sent.
                if (m_SkylightMode)
                {
                    // Don't support the leased connection mode when in skylight mode
                    Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): Leasing Not Supported when in Skylight mode",
                                                     prepareSessionRequest.SessionKey);

                    return PrepareResult.ConnectionModeNotSupported;
                }

                // While registered, a leased prepare sends an immediate heartbeat and may then be
                // refused by policy.
                if (vdaRegistered)
                {
                    Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): Urgent Ping sent", prepareSessionRequest.SessionKey);

                    // Turn off traffic shaping to allow faster connections
                    // Otherwise users could wait for a long time
                    m_InformationManager.RegistrationManager.SendImmediateHeartbeat();
                    // With this setting a registered VDA turns leased prepares away with a retry
                    // result, so only unregistered VDAs serve leased connections.
                    if (m_InformationManager.AcceptLeasedConnectionsOnlyIfUnRegistered)
                    {
                        // Already registered, punt to a new VDA
                        return PrepareResult.RetryLaunchRequestNotAllowedInRegisteredMode;
                    }
                }

                lock (m_LockInstance)
                {
                    // Leased prepares can arrive while unregistered, when the current version and
                    // mode may be UnInitialized, so the persisted last negotiated values are used
                    // in their place.
                    lclCbpVersion = m_LastNegotiatedCbpVersion;
                    lclSessionMode = m_LastNegotiatedSessionMode;
                }

                // Leased prepares skip the brokered registration wait and the credentials-type
                // check.
                return PrepareResult.Success;
            }

            // Third-party and other modes skip this block; only brokered prepares need the VDA to
            // be registered.
            if (connectionMode == AgentConnectionMode.Brokered)
            {
                // The registration delay is reset, then m_VdaRegistered is polled once a second
                // for up to five checks. If registration lands about 2.3 seconds in, the check at
                // roughly three seconds sees it and the loop ends.
                if (!vdaRegistered)
                {
                    // VDA not registered Try to force registration
                    m_InformationManager.RegistrationManager.ResetDelayForAnyActiveRegistrations();

                    // Wait for some time, to complete the registration process.
                    for (int i = 0; i < 5; i++)
                    {
                        // While we wait, check if registered and load configuration
                        if (m_VdaRegistered || m_SkylightMode)
                        {
                            break;
                        }

                        Thread.Sleep(1000);
                    }

                    // After the wait the VDA asks to re-register; brokers that sent no
                    // ConnectionMode string get Failed, and the others get a retry result.
                    if (!m_VdaRegistered)
                    {
                        // VDA is still not registered.
                        // So cannot broker until we are. Oddly though, tell someone
                        // something for backwards compatibility. Pre-Arthur DDC versions
                        // will go away if we reject this launch request, but if they are
                        // in self-forward then post-arthur DDCs will continue, but if
                        // they are in forward operation they weill tell the VDA to reregister

                        // Trying to reregister for the small minority of back-rev self-forward brokers
                        var isPreArthurBroker = String.IsNullOrEmpty(prepareSessionRequest.ConnectionMode);

                        Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): Waited long enough to switch to registered mode, but did not happen, IsPreArthurBroker:{1}", prepareSessionRequest.SessionKey, isPreArthurBroker);
                        // The registration id passed is the snapshot taken when the prepare
                        // started, not a value read after the wait.
                        ReRegisterWithAnyDdc(Strings.PrepareSessionControllerAssumesRegistered, registrationId);

                        // Pre-Arthur don't have RegistrationId in Prepare message, fallback on old way, post-Arthur will deal with this 
                        return isPreArthurBroker ? PrepareResult.Failed : PrepareResult.RetryLaunchRequestNotAllowedInUnRegisteredMode;
                    }
                }
            }

            // Validate that we know about authentication type being asked for.
            // Try to load it from registry or we explode into pieces.
            if (prepareSessionRequest.CredentialsType != null)
            {
                // A credentials type that parses as a known LogonCredentialsType name, ignoring
                // case, passes straight to Success; Enum.TryParse also accepts numeric strings.
                LogonCredentialsType type;
                // Unknown names fall to the platform checks below; any type they do not reject
                // ends as Success at the final return.
                if (!Enum.TryParse(prepareSessionRequest.CredentialsType, true, out type))
                {
                    // Do the Linux check
                    if (BrokerAgentOS.Linux == InformationManager.g_BrokerAgentOS && string.Equals(prepareSessionRequest.CredentialsType, "ObrotroAuthenticationAssertion"))
                    {
                        // On Linux this exact, case-sensitive name is accepted without consulting
                        // the registry.
                        Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession: Got ObrotroAuthenticationAssertion");
                        return PrepareResult.Success;
                    }

                    // Now let's do windows..
                    if ((string)InformationManager.g_RegistryFactory.NewInstance().GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Obrotro\\Obrotro Virtual Desktop Agent\\Authentication\\HdxCredentialSelectorPlugins", prepareSessionRequest.CredentialsType, null) == null)
                    {
                        // Don't have it, so we should tell the Broker that we can't continue (this should never happen)
                        Log.BrokerAgent.TraceError("LaunchManager.ValidatePrepareRequest({0}):  Error PrepareResult.CredentialsTypeNotSupported - DDC has asked for an unknown CredentialsType of {1}", prepareSessionRequest.SessionKey, prepareSessionRequest.CredentialsType);
                        // A credentials type with no value under the credential selector plugin
                        // key is refused; a present value lets the prepare continue.
                        return PrepareResult.CredentialsTypeNotSupported;
                    }
                }
            }

            // Reached with no credentials type sent, or with one that parsed or was found in the
            // registry.
            return PrepareResult.Success;
        }

        /// <summary>
        /// Picks the session key when neither the broker nor the launch store supplied one. CBPv1_5
        /// and later leased prepares try to reconnect to the user's session; CBPv1 uses the legacy
        /// session lookup; every other case, and any failed lookup, gets a fresh GUID written into
        /// the request.
        /// </summary>
        private static Guid FindOrAllocateSessionKey(PrepareRequest prepareSessionRequest, SessionBrokeringMode sessionMode, CbpVersion lclCbpVersion, bool leasingMode, bool? isAppSession, ICollection<Guid> sessionKeyList)
        {
            Guid    sessionKey = Guid.Empty;

            // This path reads ResourceDetails.BrowserName, so leased CBPv1_5 prepares need
            // resource details; a null there throws and ends in PrepareSession's rethrowing catch.
            if (lclCbpVersion >= CbpVersion.CBPv1_5 && leasingMode)
            {
                IcaSessionState     sessionState;

                // Can we reconnect?
                sessionKey = FindExistingSession(prepareSessionRequest.BrokeringToken,
                    prepareSessionRequest.UserName,
                    prepareSessionRequest.Domain,
                    prepareSessionRequest.IsAnonymous,
                    prepareSessionRequest.ResourceDetails.BrowserName,
                    prepareSessionRequest.Protocol,
                    isAppSession,
                    sessionMode,
                    out sessionState,
                    sessionKeyList);

                // A found session turns the prepare into a reconnect for that key.
                if (sessionKey != Guid.Empty)
                {
                    prepareSessionRequest.SessionKey = sessionKey;
                    prepareSessionRequest.IsReconnect = true;

                    // Only an Active session takes the launch as app sharing, and only when the
                    // resource is an application; a Disconnected or other state gets a plain
                    // reconnect.
                    if (sessionState == IcaSessionState.Active)
                    {
                        prepareSessionRequest.IsSessionSharingAppLaunch = isAppSession.HasValue && isAppSession.Value;
                    }
                    else
                    {
                        prepareSessionRequest.IsSessionSharingAppLaunch = false;
                    }
                }
            }
            else if (lclCbpVersion == CbpVersion.CBPv1)
            {
                // Find a session if we can...
                string legacySessionId = string.Empty;
                // Reconnect stays false when the stack reports no sessions, in which case the
                // lookup is skipped and a new key is allocated below.
                bool reconnect = false;
                if (sessionKeyList.Count > 0)
                {
                    // The legacy helper picks a session key and legacy id from the enumerated
                    // keys; how it chooses is not decided here.
                    QuerySessionParametersCbv1.FindLegacySessionIdKey(sessionKeyList, out sessionKey, out legacySessionId);
                    // The prepare counts as a reconnect only if the chosen key is among the
                    // sessions the stack enumerated.
                    reconnect = sessionKeyList.Contains(sessionKey);
                }

                if (sessionKey != Guid.Empty)
                {
                    prepareSessionRequest.IsReconnect = reconnect;
                    Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): CBPv1 IsReconnect:{1}, legacySessionId:{2}", sessionKey, prepareSessionRequest.IsReconnect, legacySessionId);
                }
            }

            // Also reached for CBPv1_5 non-leased prepares and for versions below CBPv1_5 other
            // than CBPv1, which never search.
            if (sessionKey == Guid.Empty)
            {
                // We get here if no session found, or not reconnecting
                sessionKey = Guid.NewGuid();
                // The trace shows the request's previous key beside the new one, which helps match
                // broker and agent logs.
                Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): Allocating new session key: {1}", prepareSessionRequest.SessionKey, sessionKey);
                prepareSessionRequest.SessionKey = sessionKey;
            }

            return sessionKey;
        }
        
        /// <summary>
        /// Scans the stack's sessions for the brokering user's session and returns the first that
        /// passes the app, desktop and protocol checks, with its state through sessionState; an
        /// empty GUID means allocate a new session.
        /// </summary>
        private static Guid FindExistingSession(string brokeringToken, string userName, string domainName, bool isAnonymous, string browserName, string protocol, bool? isAppSession, SessionBrokeringMode sessionMode, out IcaSessionState sessionState, ICollection<Guid> sessionKeyList)
        {
            Guid foundSessionKey = Guid.Empty;
            sessionState = IcaSessionState.Undefined;

            // Anonymous launches never reconnect, so each one gets a new session.
            if (isAnonymous)
            {
                Log.BrokerAgent.TraceInformation("LaunchManager.FindExistingSession: No domain/user name provided, anon session, allocate a new session, reconnect NOT allowed");
                return Guid.Empty;
            }

            string userSid;
            string userNameToCompare;

            // The brokering token is the user SID matched against each session's stored SID;
            // without it no match is possible.
            if (!string.IsNullOrEmpty(brokeringToken))
            {
                userSid = brokeringToken;
                userNameToCompare = !string.IsNullOrEmpty(domainName) && !string.IsNullOrEmpty(userName) ? domainName + "\\" + userName : UserSupport.GetUserName(brokeringToken);
            }
            else
            {
                Log.BrokerAgent.TraceError("LaunchManager.FindExistingSession: Brokering token NOT provided, reconnects NOT possible, will start a new session");
                return Guid.Empty;
            }

            // The count is of every enumerated session, not only active ones.
            Log.BrokerAgent.TraceInformation("LaunchManager.FindExistingSession: Found {0} active sessions, locate a session to reconnect for '{1}'", sessionKeyList.Count, userNameToCompare);

            foreach (var sk in sessionKeyList)
            {
                AgentSessionData agentSessionData;

                // Session details come from the session parameter query; a session without data is
                // skipped rather than failing the search.
                m_InformationManager.SessionParameterQuery.QuerySessionParameterDetails(sk, out agentSessionData);

                // Enumerated a session which has no data, trace and continue
                if (agentSessionData == null)
                {
                    Log.BrokerAgent.TraceInformation("LaunchManager.FindExistingSession: Session data not found for {0}", sk);
                    continue;
                }

                var enumeratedSessionUserName = agentSessionData.DomainName + "\\" + agentSessionData.UserName;
                // Sessions belong to the user when the stored SID equals the token, ignoring case.
                var userMatches              = string.Compare(agentSessionData.UserSid, userSid, StringComparison.OrdinalIgnoreCase) == 0;

                Log.BrokerAgent.TraceInformation("LaunchManager.FindExistingSession: Enumerated session({0}, {1}), {2} user '{3}'",
                                                 sk,
                                                 enumeratedSessionUserName,
                                                 userMatches ? "matches" : "does not match",
                                                 userNameToCompare);

                if (userMatches)
                {
                    // We don't care about the application name if this isn't an application type session being hijacked
                    if (isAppSession != null && isAppSession.Value)
                    {
                        // For app launches, a session with no initial program is skipped when
                        // multi-session or when it is Connected. In single-session mode a
                        // Disconnected or Active desktop session is still accepted.
                        if ((sessionMode == SessionBrokeringMode.MultiSession || agentSessionData.SessionState == IcaSessionState.Connected) && String.IsNullOrEmpty(agentSessionData.InitialProgram))
                        {
                            Log.BrokerAgent.TraceInformation("LaunchManager.FindExistingSession: Enumerated session({0}, {1}), Not an application session, skipping", sk, enumeratedSessionUserName);
                            continue;
                        }
                    }
                    else
                    {
                        Log.BrokerAgent.TraceInformation("LaunchManager.FindExistingSession: Enumerated session {0}, comparing desktop session PublishedName:'{1}' and BrowserName:'{2}', SessionMode:{3}, SessionState:{4}", sk, agentSessionData.PublishedName, browserName, sessionMode, agentSessionData.SessionState);

                        // Compare the 'Desktop' name against the 'Published Name' of the session being hijacked
                        // Check if this logic applies, leased connections can elevate CBPv1 connection to CBPv2 or CBPv3, in which case 'PublishedName' will not match the browser name
                        if (sessionMode == SessionBrokeringMode.MultiSession || agentSessionData.SessionState == IcaSessionState.Connected) 
                        {
                            // Desktop launches need the session's published name to match the
                            // browser name, ignoring case, but only under multi-session or a
                            // Connected session; other single-session states skip the name check.
                            if (String.Compare(agentSessionData.PublishedName, browserName, StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                Log.BrokerAgent.TraceInformation("LaunchManager.FindExistingSession: Enumerated session({0}, {1}), ignored as BrowserNames '{2}' and '{3}' don't match", sk, enumeratedSessionUserName, agentSessionData.PublishedName, browserName);
                                continue;
                            }
                        }                       
                    }

                    // Protocol is checked only in multi-session mode, where ICA and RDP sessions
                    // can coexist.
                    bool protocolMatches = false;

                    if (sessionMode == SessionBrokeringMode.MultiSession)
                    {
                        // The stored protocol must agree with the requested name. For example a
                        // stored Rdp session with a request for "ica" fails both tests and the
                        // scan moves on.
                        protocolMatches = (agentSessionData.Protocol == Accessors.Protocol.Ica && String.Compare("ICA", protocol, StringComparison.OrdinalIgnoreCase) == 0);

                        if (!protocolMatches)
                        {
                            protocolMatches = (agentSessionData.Protocol == Accessors.Protocol.Rdp && String.Compare("RDP", protocol, StringComparison.OrdinalIgnoreCase) == 0);
                        }
                    }
                    else
                    {
                        // Single-session mode has one session, so any protocol is accepted.
                        protocolMatches = true;
                    }

                    if (protocolMatches)
                    {
                        // The first fully matching session wins; later sessions for the same user
                        // are not considered.
                        foundSessionKey = sk;
                        sessionState = agentSessionData.SessionState;
                        Log.BrokerAgent.TraceInformation("LaunchManager.FindExistingSession: Using existing session with session key '{0}' for '{1}', SessionState:{2}", foundSessionKey, userNameToCompare, sessionState);
                        break;
                    }
                    else
                    {
                        Log.BrokerAgent.TraceInformation("LaunchManager.FindExistingSession: Enumerated session({0}, {1}), ignored as its protocol '{2}' and '{3}' do not match", sk, enumeratedSessionUserName, agentSessionData.Protocol, protocol);
                    }
                }
            }

            return foundSessionKey;
        }

        /// <summary>
        /// Maps session existence, the reconnect flag and the pre-logoff flag to a result. No
        /// session or a reconnect with the flag clear gives Success; an existing session with the
        /// flag clear on a new launch gives RetryReconnectRequired; a set flag gives
        /// RetryReconnectNotAllowed.
        /// </summary>
        private static PrepareResult CheckForSessionPreLogoff(Guid sessionKey, PrepareRequest prepareSessionRequest, AgentConnectionMode connectionMode, SessionBrokeringMode sessionMode, ICollection<Guid> sessionKeyList)
        {
            int         sessionInPreLogoff  = 0;
            PrepareResult   isPreLogoff         = PrepareResult.Success;

            // Existence is taken from the stack's enumeration, so the settings read below is
            // skipped for keys the stack does not list.
            bool        sessionExists       = sessionKeyList.Contains(sessionKey);

            try
            {
                if (sessionExists)
                {
                    // This protects from a broken stack saying a session exists when it really doesn't
                    using (var sessionInfo = PolicyUtilities.PolicySettingsFactory.CreateSessionParametersAccessor(sessionKey))
                    {
                        // A non-zero value means the session is in pre-logoff; reading it can
                        // throw when the stack lists a session that has no parameters.
                        sessionInPreLogoff = sessionInfo.SessionInPreLogoff;
                    }
                }
            }
            catch
            {
                // No op. Keep with default logic as with skylight if we don't find it. Do not change this!
                if (connectionMode == AgentConnectionMode.ThirdPartyBroker || connectionMode == AgentConnectionMode.ThirdPartyBrokerWithLicensing)
                {
                    // When the flag could not be read for a third-party broker in single-session
                    // mode with sessions present, the launch is marked Overloaded.
                    if (sessionMode == SessionBrokeringMode.SingleSession && sessionKeyList.Count > 0)
                    {
                        // Special switch for skylight because the VDA is sending CBPv2 prepares instead of CBPv1 as expected
                        Log.BrokerAgent.TraceError("LaunchManager.PrepareSession({0}): Skylight mode: OVERLOADED", sessionKey);
                        // Overloaded set here survives only when the request is a reconnect; for a
                        // new launch the check below replaces it with RetryReconnectRequired,
                        // because a failed read leaves the flag at 0.
                        isPreLogoff = PrepareResult.Overloaded;
                    }
                }
            }

            // A flag of 0 covers both a session not in pre-logoff and a session whose flag could
            // not be read.
            if (sessionInPreLogoff == 0)
            {
                // Session is not in prelogoff, behave how we did previously. 
                // The desktop wasn't totally torn down so reconnect failed

                // Dont tell the broker we want to retry if this was a reconnect and the session is already in prelogoff
                if (!prepareSessionRequest.IsReconnect && sessionExists)
                {
                    // An existing session that the prepare did not flag as a reconnect asks the
                    // broker to retry as a reconnect.
                    isPreLogoff = PrepareResult.RetryReconnectRequired;
                }
            }
            else
            {
                // Any non-zero flag wins over the Overloaded or Success set earlier.
                isPreLogoff = PrepareResult.RetryReconnectNotAllowed;
            }

            Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): CheckForSessionPreLogoff, Result: {1}", sessionKey, isPreLogoff);

            return isPreLogoff;
        }

        /// <summary>
        /// Returns RDP or ICA. Single-session mode with RemoteFX or brokered RDP enabled forces RDP
        /// whatever the request says; otherwise the requested name is used unless it is empty or
        /// ica30. Only a name equal to RDP, ignoring case, selects RDP, so "rdp" gives RDP, while
        /// "ica30" and an unknown name such as "xyz" give ICA.
        /// </summary>
        private static AgentProtocol FindProtocolToUse(Guid sessionKey, string prepareProtocol, SessionBrokeringMode lclSessionMode)
        {
            // We always use ICA, except office anywhere uses RDP. If the Remote FX flag is enabled too then we should use that
            var          thisProtocol           = AgentProtocol.ProtocolTypeIca;

            // Preset the protocol to Ica
            var            protocolToUse = "ICA";
            // The agent settings override the broker here: even a request naming ICA becomes RDP
            // in this case.
            if (lclSessionMode == SessionBrokeringMode.SingleSession && (m_InformationManager.RemoteFxEnabled || m_InformationManager.BrokeredRdpEnabled))
            {
                protocolToUse = "RDP";
            }
            else if (!string.IsNullOrEmpty(prepareProtocol) && String.Compare(prepareProtocol, Ica30String, StringComparison.OrdinalIgnoreCase) != 0)
            {
                // The requested string is kept as is for the trace, but only the RDP comparison
                // below affects the enum returned.
                protocolToUse = prepareProtocol;
            }
            
            if (String.Compare(protocolToUse, "RDP", StringComparison.OrdinalIgnoreCase) == 0)
            {
                thisProtocol = AgentProtocol.ProtocolTypeRdp;
            }

            Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): Chosen Protocol {1}", sessionKey, protocolToUse);

            return thisProtocol;
        }

        /// <summary>
        /// Fills the broker reply with one address per stack entry, using the stack's ports but a
        /// loopback address in place of the stack's IP, and copies the UDP transport choice.
        /// </summary>
        private static void AddPortDetails(Guid sessionKey, PrepareForConnectionReply prepareForConnectionReply, CbpVersion lclCbpVersion, PrepareReply reply)
        {
            // The list is created before the null check, so a stack reply without details still
            // yields an empty, non-null address list.
            reply.Addresses = new List<Obrotro.Fenvavel.Protocol.Cbp.Address>();

            if (prepareForConnectionReply.ProtocolIPPortDetails == null)
            {
                Log.BrokerAgent.TraceError("LaunchManager.PrepareSession({0}): ***WARN*** No address ports returned from the stack", sessionKey);
                return;
            }

            Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): Got '{1}' addresses from protocol stack", sessionKey, prepareForConnectionReply.ProtocolIPPortDetails.Count);

            bool useIpv6;
            AddressType ipType;
            string localAddress;

            // CBPv1 replies always use IPv4 loopback; later versions follow the agent's IPv6
            // setting.
            if (lclCbpVersion == CbpVersion.CBPv1)
            {
                useIpv6 = false;
            }
            else
            {
                string ipv6Settings;
                // Only the boolean result is used; the settings string returned alongside it is
                // not looked at here.
                useIpv6 = m_InformationManager.QueryIpv6Settings(out ipv6Settings);
            }

            // Every address gets the same type and loopback value, so with IPv6 on, two stack
            // entries become two "::1" addresses with their own port lists.
            if (useIpv6)
            {
                ipType = AddressType.IPv6;
                localAddress = "::1";
            }
            else
            {
                ipType = AddressType.DottedQuad;
                localAddress = "127.0.0.1";
            }

            foreach (var protocolIPPortDetail in prepareForConnectionReply.ProtocolIPPortDetails)
            {
                Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): Returns address '{1}' port {2}", sessionKey, protocolIPPortDetail.IpAddress, protocolIPPortDetail.Ports.Length > 0 ? protocolIPPortDetail.Ports[0].ToString(CultureInfo.InvariantCulture) : "None");
                // The ports array is shared with the stack reply, not copied.
                reply.Addresses.Add(new Address { Ports = protocolIPPortDetail.Ports, AddressType = ipType, AddressValue = localAddress });
            }

            // Each stack choice is written as the name of the matching protocol value; a value
            // outside these three leaves HdxOverUdp unset.
            switch (prepareForConnectionReply.HdxOverUdp)
            {
                case HdxOverUdp.UseUdp:
                    reply.HdxOverUdp = Protocol.Cbp.HdxOverUdp.UseUdp.ToString();
                    break;

                case HdxOverUdp.UseTcp:
                    reply.HdxOverUdp = Protocol.Cbp.HdxOverUdp.UseTcp.ToString();
                    break;

                case HdxOverUdp.UdpWithFallbackToTcp:
                    reply.HdxOverUdp = Protocol.Cbp.HdxOverUdp.UdpWithFallbackToTcp.ToString();
                    break;
            }
        }

        /// <summary>
        /// Turns the stack's answer into the prepare result: a reconnect whose key the stack
        /// rejects fails and asks to re-register; a zero result records the launch and adds
        /// addresses; any other result fails without a store entry.
        /// </summary>
        private static void ProcessStackPrepareConnectionReply(Guid sessionKey, PrepareRequest prepareSessionRequest, AgentConnectionMode connectionMode, SessionBrokeringMode sessionMode, PrepareForConnectionReply prepareForConnectionReply, int lclRegistrationId, AgentProtocol lclThisProtocol, CbpVersion lclCbpVersion, ref PrepareReply reply)
        {
            // Rendezvous support is copied first so it reaches the broker even when the result is
            // Failed.
            reply.RendezvousVdaSupport = prepareForConnectionReply.RendezvousVdaSupport;

            // The trace text identifies this particular stack result on a reconnect as an invalid
            // session key; other non-zero results fall through to the general failure below.
            if (prepareSessionRequest.IsReconnect && prepareForConnectionReply.ConnectionResults == -2147446783)
            {
                Log.BrokerAgent.TraceError("LaunchManager.PrepareSession({0}): IsReconnect is TRUE, but stack indicates invalid session key", sessionKey);
                reply.Result = PrepareResult.Failed;

                // Tell DDC not to use this VDA anymore, because the protocol stack indicated an unrecognized session key
                if (!m_SkylightMode)
                {
                    // Skylight mode has no controller to re-register with, so only the failure
                    // result is returned there.
                    ReRegisterWithAnyDdc(Strings.PrepareSessionSessionDoesNotExist, lclRegistrationId);
                }

                return;
            }

            // success, then add the entry to the store for validation later
            if (prepareForConnectionReply.ConnectionResults == 0)
            {
                // add prepared launch to the launch store
                m_LaunchStore.AddLaunchEntry(sessionKey, prepareSessionRequest, TimeSpan.FromMilliseconds(prepareSessionRequest.Timeout), lclThisProtocol, connectionMode);

                // Single-session sharing prepares did not call the stack, so they reuse the ports
                // cached by the last single-session stack prepare; the launch entry has already
                // been added above with the original reply.
                if ((sessionMode == SessionBrokeringMode.SingleSession) && prepareSessionRequest.IsSessionSharingAppLaunch)
                {
                    // If no earlier prepare cached ports, this is null and AddPortDetails returns
                    // an empty address list.
                    prepareForConnectionReply.ProtocolIPPortDetails = m_CachedAddressPorts;

                    Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): Using Cached address ports returned from the stack, CachedPortsAvailable:{1}", sessionKey, m_CachedAddressPorts != null);
                }

                // Addresses are added only for successful prepares; failed ones return without an
                // address list.
                AddPortDetails(sessionKey, prepareForConnectionReply, lclCbpVersion, reply);

                reply.Result = PrepareResult.Success;
            }
            else
            {
                // Any other non-zero stack result fails the prepare and leaves the launch store
                // untouched.
                reply.Result = PrepareResult.Failed;
            }
        }

        /// <summary>
        /// Calls the stack unless the prepare is single-session app sharing, which attaches to the
        /// one existing session and is reported as result 0 without a stack call.
        /// </summary>
        private static PrepareForConnectionReply CallStackPrepareConnection(PrepareRequest prepareSessionRequest, AgentProtocol lclThisProtocol, SessionBrokeringMode sessionMode)
        {
            // This preset is replaced in both branches below, since every request is either
            // handled by the stack or is a single-session sharing launch.
            var prepareForConnectionReply = new PrepareForConnectionReply {ConnectionResults = -2147446781};

            // Non-sharing launches always reach the stack; sharing launches do only in
            // multi-session mode, where each launch needs its own listener.
            if (!prepareSessionRequest.IsSessionSharingAppLaunch || (sessionMode == SessionBrokeringMode.MultiSession))
            {
                prepareForConnectionReply = m_StackManager.PrepareForConnection(lclThisProtocol,
                                                                                prepareSessionRequest.SessionKey,
                                                                                prepareSessionRequest.LaunchToken,
                                                                                TimeSpan.FromMilliseconds(prepareSessionRequest.Timeout),
                                                                                prepareSessionRequest.IsReconnect,
                                                                                prepareSessionRequest.LaunchRefHash,
                                                                                prepareSessionRequest.TicketHash,
                                                                                prepareSessionRequest.ResourceDetails != null ? prepareSessionRequest.ResourceDetails.BrowserName : string.Empty);

                // Single-session prepares refresh the port cache so that later sharing prepares
                // can return the same addresses.
                if (sessionMode == SessionBrokeringMode.SingleSession)
                {
                    Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): Caching address ports returned from the stack", prepareSessionRequest.SessionKey);
                    m_CachedAddressPorts = prepareForConnectionReply.ProtocolIPPortDetails;
                }
            }
            else if (prepareSessionRequest.IsSessionSharingAppLaunch)
            {
                Log.BrokerAgent.TraceInformation("LaunchManager.PrepareSession({0}): Not calling Prepare on Stack, as this is an app session sharing request", prepareSessionRequest.SessionKey);
                // Zero is the stack's success value, so the caller records the launch as prepared.
                prepareForConnectionReply.ConnectionResults = 0;
            }

            return prepareForConnectionReply;
        }

        // Validate the client ticket in the connection
        public static AgentValidateResult ValidateConnection(AgentConnectionDetails connectionDetails)
        {
            ValidateRequest     validationRequest   = null;
            ValidateReply       reply               = null;
            ExchangeResult      exchangeResult      = null;
            bool                protocolMatch       = false;
            CbpVersion          lclCbpVersion;
            bool                lclVdaRegistered;

            // Get the brokers we could authenticate with
            IList<ServiceReference>       lclTicketServices;
            int                           lclRegistrationId;

            // Registration state is copied once so the whole validation uses one consistent view
            // while registration events may run concurrently.
            lock (m_LockInstance)
            {
                lclCbpVersion      = m_CbpVersion;
                lclTicketServices  = m_TicketServices;
                lclVdaRegistered   = m_VdaRegistered;
                lclRegistrationId  = m_RegistrationId;
            }

            // Hex strings with a missing placeholder, used for tracing and the final event.
            var lclTicketHash = connectionDetails.TicketHash != null && connectionDetails.TicketHash.Length > 0 ? BitConverter.ToString(connectionDetails.TicketHash) : "missing";
            var lclLaunchRef  = connectionDetails.LaunchRefHash != null && connectionDetails.LaunchRefHash.Length > 0 ? BitConverter.ToString(connectionDetails.LaunchRefHash) : "missing";
            // This initial value is replaced by the result of ProcessValidationResponse before the
            // method returns.
            var returnResult = new AgentValidateResult {IsValidated = ValidateTicketExchangeResult.Deny, SessionKey = Guid.NewGuid()};

            // Before Initialize no exchange is done; reply stays null and the fallback below
            // applies.
            if (m_LaunchManagerInitialized)
            {
                Log.BrokerAgent.TraceInformation("=========>>>>> LaunchManager.ValidateConnection: Connection Protocol: {0}, Session Key: {1}", connectionDetails.Protocol, connectionDetails.SessionKey);

                Log.BrokerAgent.TraceInformation("    ticket        {0}", lclTicketHash);
                Log.BrokerAgent.TraceInformation("    launch ref    {0}", lclLaunchRef);
                Log.BrokerAgent.TraceInformation("    client h/w id {0}", connectionDetails.ClientHardwareId);
                Log.BrokerAgent.TraceInformation("    client addr   {0}", connectionDetails.ClientAddress);
                Log.BrokerAgent.TraceInformation("    client name   {0}", connectionDetails.ClientName);

                m_RegistrationManager.VdaIsTainted();

                try
                {
                    // See if we have a ticket or a launch ref
                    if (connectionDetails.TicketHash != null && connectionDetails.TicketHash.Length > 0 || connectionDetails.LaunchRefHash != null && connectionDetails.LaunchRefHash.Length > 0)
                    {
                        // exchange through the launch store
                        exchangeResult = m_LaunchStore.ExchangeHash(connectionDetails.TicketHash,
                                                                    connectionDetails.LaunchRefHash,
                                                                    connectionDetails.SessionKey,
                                                                    TimeSpan.FromMinutes(20));

                        // A null result means the store matched nothing; the fallback and
                        // ProcessValidationResponse then decide.
                        if (exchangeResult != null)
                        {
                            Log.BrokerAgent.TraceInformation("    Brokered Connection: Prepare Protocol {0}, Connection Protocol {1}, Connection Mode {2}",
                                                            exchangeResult.PrepareProtocol,
                                                            connectionDetails.Protocol,
                                                            exchangeResult.LaunchPrepareRequest != null ? exchangeResult.LaunchPrepareRequest.ConnectionMode : "Non-Brokered Connection");

                            // Protocol agreement is only set for brokered exchanges; a brokered
                            // ICA prepare followed by an RDP connection leaves it false and blocks
                            // the broker validation path.
                            if (exchangeResult.Brokered && exchangeResult.PrepareProtocol == connectionDetails.Protocol)
                            {
                                protocolMatch = true;
                            }

                            // Raw-credentials logon takes the user SID from the prepare,
                            // overwriting whatever the connection reported.
                            if (m_InformationManager.LogonType == LogonType.RawCredentials && exchangeResult.LaunchPrepareRequest != null)
                            {
                                // Get UserSid directly from the Launch Prepare Request
                                connectionDetails.UserSid =  exchangeResult.LaunchPrepareRequest.UserId;
                            }
                        }
                    }
                    else
                    {
                        // Without ticket or launch reference the connection is treated as
                        // non-brokered.
                        Log.BrokerAgent.TraceInformation("    Non-Brokered Connection: UserSessions Count {0}", connectionDetails.UserSessions != null ? connectionDetails.UserSessions.Length : 0);

                        // The store arbitrates among the user's sessions, and protocol agreement
                        // is assumed for this path.
                        exchangeResult = m_LaunchStore.PerformSessionArbitration(connectionDetails.UserSessions, connectionDetails.Protocol);
                        protocolMatch  = true;
                    }

                    // An empty desktop id disables the broker validation path below.
                    var desktopId = m_InformationManager.DesktopId;

                    // the validate though the ticketing validation service if we have a validate handle and the call was exchanged
                    if (exchangeResult != null)
                    {
                        // Broker validation needs all of these: registered, not leased, a known
                        // protocol, a successful exchange, protocol agreement and a desktop id.
                        bool highAvailabilityCase = lclVdaRegistered &&
                                                    exchangeResult.ConnectionMode != AgentConnectionMode.LeasedConnection &&
                                                    connectionDetails.Protocol != default(AgentProtocol) && 
                                                    exchangeResult.ExchangeSuccess && 
                                                    protocolMatch && 
                                                    !string.IsNullOrEmpty(desktopId);

                        // CBPv1_5 validates with the broker for every such exchange; CBPv1 only
                        // for brokered exchanges. Other versions fall to the leased and skylight
                        // checks below.
                        if (highAvailabilityCase && (lclCbpVersion == CbpVersion.CBPv1_5 || (lclCbpVersion == CbpVersion.CBPv1 && exchangeResult.Brokered)))
                        {
                            IAgentClientChannel clientChannel = null;

                            try
                            {
                                // With no ticket services the reply stays null and the fallback
                                // decides the result.
                                if (lclTicketServices != null)
                                {
                                    // Use the de-serialized message from the ticketing listener
                                    validationRequest = BuildValidationRequest(connectionDetails, desktopId, exchangeResult, lclCbpVersion);

                                    // First attempt uses the services from registration or from
                                    // the last CBPv1 prepare.
                                    ITicketing ticketingService = m_InformationManager.ControllerChannelFactory.CreateControllerChannel<ITicketing>(
                                        lclTicketServices, false, m_InformationManager.SupportMultipleForestEnvironment, true);

                                    // For CBPv1_5 a failed channel is retried with the services
                                    // listed in the original prepare, if it carried any.
                                    if (ticketingService == null && lclCbpVersion == CbpVersion.CBPv1_5 && exchangeResult.LaunchPrepareRequest != null &&
                                        exchangeResult.LaunchPrepareRequest.TicketServices != null && exchangeResult.LaunchPrepareRequest.TicketServices.Count > 0)
                                    {
                                        // If Renewal with token failed it may be in multi-forest, try again with the launch prepare request ticket services list.
                                        Log.BrokerAgent.TraceInformation("LaunchManager.ValidateConnection: WCF Connection to Registered DDC failed, trying PrepareSession DDC.");

                                        ticketingService = m_InformationManager.ControllerChannelFactory.CreateControllerChannel<ITicketing>(
                                            exchangeResult.LaunchPrepareRequest.TicketServices, false, m_InformationManager.SupportMultipleForestEnvironment, true);
                                    }
                                    // The client channel factory takes the service by reference
                                    // and may replace it, so the null check below is made on the
                                    // value after this call.
                                    clientChannel = InformationManager.g_ClientChannelFactory.CreateClientChannel(ref ticketingService);

                                    // validate with this server
                                    if(null != ticketingService)
                                    {
                                        // The broker's reply carries the allow or deny decision,
                                        // credentials for CBPv1, policy settings and plugin
                                        // messages.
                                        reply = ticketingService.Validate(validationRequest);
                                    }
                                    
                                    // On success the channel is closed normally; the exception
                                    // path below aborts it instead.
                                    m_InformationManager.ControllerChannelFactory.CloseConnectionChannel(clientChannel);
                                }
                            }
                            catch (Exception exception)
                            {
                                // A validation error denies through the fallback, asks to
                                // re-register using the snapshot registration id, and writes an
                                // audit failure.
                                Log.BrokerAgent.TraceError("LaunchManager.ValidateConnection: An error has occurred while trying to validate ticket / launch reference, Exception {0} of type {1}", exception.Message, exception.GetType());

                                // Abort discards the channel without a close handshake, which the
                                // failed call may not support.
                                if (clientChannel != null)
                                {
                                    // If Certificate authentication fails here then disconnect and use backup Broker
                                    clientChannel.Abort();
                                }

                                // Make sure we don't re-register with the broker
                                reply = null;

                                // Now that we've failed to Validate, let's tell the broker we should reregister
                                ReRegisterWithAnyDdc(Strings.ValidateConnectionValidateFailure, lclRegistrationId);

                                // audit log the failure
                                AoTracing.AoTraceFailure("TICKETING Validate Fail: Session Key: {0}, Broker IP: {1}, Error: {2}",
                                                        connectionDetails != null ? connectionDetails.SessionKey.ToString() : "NULL_CONNECTIONDETAILS OR NULL_SESSIONKEY",
                                                        m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_REGISTEREDDDCIP",
                                                        exception.GetType());
                            }
                        }
                        else
                        {
                            // Leased connections are judged locally from the stored prepare,
                            // needing a successful exchange, a known protocol and protocol
                            // agreement.
                            bool leasedConnectionCase = exchangeResult.ConnectionMode == AgentConnectionMode.LeasedConnection &&
                                                        connectionDetails.Protocol != default(AgentProtocol) &&
                                                        exchangeResult.ExchangeSuccess &&
                                                        protocolMatch;

                            if (leasedConnectionCase)
                            {
                                // This path reads the prepare's resource details, so a leased
                                // prepare without them throws into the outer catch, which denies.
                                reply = new ValidateReply {ValidateResult = ValidateResult.Allow, Settings = exchangeResult.LaunchPrepareRequest.Settings};

                                // The ordinal comparison is case-sensitive: "Desktop" maps to
                                // DesktopSession, while "desktop" or an unknown type ends as Deny.
                                if (string.CompareOrdinal(exchangeResult.LaunchPrepareRequest.ResourceDetails.ResourceType, CbpResourceType.Desktop.ToString()) == 0)
                                {
                                    reply.RequestType = "DesktopSession";
                                }
                                else if (string.CompareOrdinal(exchangeResult.LaunchPrepareRequest.ResourceDetails.ResourceType, CbpResourceType.Application.ToString()) == 0)
                                {
                                    reply.RequestType = "AppSession";
                                }
                                else
                                {
                                    reply.ValidateResult = ValidateResult.Deny;
                                }
                            }
                            else if (m_SkylightMode)
                            {
                                // Skylight mode allows brokered and licensed third-party
                                // connections without a broker call and marks every other mode
                                // Unlicensed.
                                if (exchangeResult.ConnectionMode == AgentConnectionMode.Brokered || exchangeResult.ConnectionMode == AgentConnectionMode.ThirdPartyBrokerWithLicensing)
                                {
                                    reply = new ValidateReply {ValidateResult = ValidateResult.Allow};
                                }
                                else
                                {
                                    reply = new ValidateReply {ValidateResult = ValidateResult.Unlicensed};
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any exception clears the reply so the fallback decides the result.
                    reply = null;
                    Log.BrokerAgent.TraceError("LaunchManager.ValidateConnection: No current active launch - Deny; Exception: {0}", exception);

                    // audit log the failure
                    AoTracing.AoTraceFailure("TICKETING Validate Fail: Session Key: {0}, Broker IP: {1}, Error: {2}", connectionDetails != null ? connectionDetails.SessionKey.ToString() : "NULL_CONNECTIONDETAILS OR NULL_SESSIONKEY", m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_REGISTEREDDDCIP", exception.GetType());
                }
            }

            // if no reply from the broker means an error has occured, then reply according to the registration state
            if (reply == null)
            {
                // When no reply exists the default is Deny for CBPv1_5 and for brokered CBPv1
                // exchanges, and Allow otherwise, for example with an UnInitialized version or a
                // non-brokered CBPv1 exchange; ProcessValidationResponse still applies the
                // registration rules afterwards.
                reply = new ValidateReply {ValidateResult = lclCbpVersion == CbpVersion.CBPv1_5 || lclCbpVersion == CbpVersion.CBPv1 && exchangeResult != null && exchangeResult.Brokered ? ValidateResult.Deny : ValidateResult.Allow };
            }

            // The final decision, session key and credentials all come from this call; the reply
            // only feeds into it.
            returnResult = ProcessValidationResponse(reply, exchangeResult, validationRequest, connectionDetails, lclCbpVersion, lclVdaRegistered);

            Log.BrokerAgent.TraceInformation("LaunchManager.ValidateConnection: Exit(Validated:{0})", returnResult.IsValidated);

            // The launch token is taken from the stored prepare when present and is used for
            // logging only.
            var sessionLaunchToken = (exchangeResult != null && exchangeResult.LaunchPrepareRequest != null) ? exchangeResult.LaunchPrepareRequest.LaunchToken : "NoLaunchToken";
            if (CbpLogging.IsEnabled)
            {
                CbpLogging.LogCbpValidate(TracePrefix.AgentTracePrefix, m_CbpVersion.ToString(), m_SessionMode.ToString(), m_InformationManager.ComputerSID, returnResult.SessionKey, connectionDetails.TicketHash, connectionDetails.LaunchRefHash, sessionLaunchToken, connectionDetails.Protocol.ToString(), connectionDetails.BrowserName, connectionDetails.ClientAddress, connectionDetails.ClientAddressType.ToString(), connectionDetails.ClientHardwareId, connectionDetails.ClientName, connectionDetails.RdsCalId, connectionDetails.UserSid, returnResult.IsValidated.ToString());
            }

            // audit log the entry if authentication successful
            if (returnResult.IsValidated == ValidateTicketExchangeResult.Allow)
            {
                // get the hash of the user sid
                string userSidhash;
                string launchToken;
                // Only SHA-256 hashes of the user SID and launch token go into the success audit
                // entry.
                using (var sha = BrokerAgent.BrokerAgentSHAFactory.CreateSHA256())
                {
                    userSidhash = connectionDetails.UserSid != null ? BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(connectionDetails.UserSid))) : "NULL_USERSID";
                    launchToken = sessionLaunchToken != null ? BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sessionLaunchToken))) : "NULL_LAUNCHTOKEN";
                }
                AoTracing.AoTraceInfo("TICKETING Validate Success: Session Key: {0}, Broker IP: {1}, User SID Hash: {2}, Launch Token Hash: {3}, Ticket hash: {4}, Launch ref hash: {5}, Protocol: {6}, Connection mode: {7}, Session type: {8}, Command message count: {9}",
                                        returnResult.SessionKey.ToString(),
                                        m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_REGISTEREDDDCIP",
                                        userSidhash,
                                        launchToken,
                                        connectionDetails.TicketHash != null ? BitConverter.ToString(connectionDetails.TicketHash) : "NULL_TICKETHASH",
                                        connectionDetails.LaunchRefHash != null ? BitConverter.ToString(connectionDetails.LaunchRefHash) : "NULL_LAUNCHREFHASH",
                                        connectionDetails.Protocol.ToString(),
                                        validationRequest != null ? validationRequest.ConnectionMode ?? "NULL_CONNECTIONMODE" : "NULL_VALIDATIONREQUEST",
                                        reply != null && reply.RequestType != null ? reply.RequestType : "NULL_REPLY OR NULL_REQUESTTYPE",
                                        reply != null && reply.Messages != null ? reply.Messages.Count.ToString("G", CultureInfo.InvariantCulture) : "NULL_REPLY OR NULL_MESSAGES");
            }
            else
            {
                // The failure audit records the validation result name as the error.
                AoTracing.AoTraceFailure("TICKETING Validate Fail: Session Key: {0}, Broker IP: {1}, Error: {2}", connectionDetails != null ? connectionDetails.SessionKey.ToString() : "NULL_CONNECTIONDETAILS", m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_REGISTEREDDDCIP", returnResult.IsValidated.ToString());
            }

            // The event always fires, with the hex hashes computed at the start and the final key
            // and decision.
            CdeEvents.BrokerAgentEvents.BrokerAgentValidate(lclTicketHash, lclLaunchRef, returnResult.SessionKey.ToString(), returnResult.IsValidated.ToString());

            return returnResult;
        }

        /// <summary>
        /// Returns an empty string before Initialize; afterwards it asks the launch store for the
        /// named broker property of the session.
        /// </summary>
        public static string QueryBrokerControllerSessionId(Guid sessionKey, string sessionProperty)
        {
            if (!m_LaunchManagerInitialized)
            {
                return string.Empty;
            }

            // The property name is passed through unchanged, so the store decides which values
            // exist.
            return m_LaunchStore.QuerySingleBrokerSessionProperty(sessionKey, sessionProperty);
        }

        /// <summary>
        /// Builds the broker validate request from the client's claimed details, the stored prepare
        /// and the exchange result; CBPv1 adds the raw ticket and launch reference, and all
        /// versions add the detected desktop, user and protocol.
        /// </summary>
        private static ValidateRequest BuildValidationRequest(AgentConnectionDetails connectionDetails, string desktopId, ExchangeResult exchangeResult, CbpVersion lclCbpVersion)
        {
            // The launch token is null for exchanges without a stored prepare, such as arbitrated
            // non-brokered sessions.
            var request = new ValidateRequest
            {
                ClaimedSessionInformation = new ClientConnectionInfo
                {
                    ClientAddress = connectionDetails.ClientAddress,
                    ClientHardwareID = connectionDetails.ClientHardwareId,
                    ClientName = connectionDetails.ClientName,
                    RdsCalId = connectionDetails.RdsCalId
                },
                LaunchToken = exchangeResult.LaunchPrepareRequest != null ? exchangeResult.LaunchPrepareRequest.LaunchToken : null,
                WorkerId = m_InformationManager.ServerConnectionWorkerId,
                SessionKey = exchangeResult.SessionKey,
                ConnectionMode = exchangeResult.ConnectionMode.ToString(),
            };

            // Detected information is what the agent itself observed, unlike the client-reported
            // values above.
            var detectedSessionInformation = new WorkerConnectionInfo
            {
                DesktopId = desktopId,
                User = connectionDetails.UserSid,
            };

            // An empty SID leaves the display domain and user name unset instead of attempting a
            // lookup.
            if (!string.IsNullOrEmpty(connectionDetails.UserSid))
            {
                String accountName, domainName;
                WinApi32.GetUserDomainNameFromUserSid(connectionDetails.UserSid, out domainName, out accountName);
                detectedSessionInformation.DisplayDomain = domainName;
                detectedSessionInformation.DisplayUserName = accountName;
            }
              
            // CBPv1 brokers check the ticket and launch reference themselves, so both go into the
            // request as strings, and the protocol is always reported as ICA.
            if (lclCbpVersion == CbpVersion.CBPv1)
            {
                if (connectionDetails.LaunchRefHash != null && connectionDetails.LaunchRefHash.Length > 0)
                {
                    // The converted string, not the byte array, is what the CBPv1 broker receives
                    // and what ProcessValidationResponse later uses as the password encryption
                    // key.
                    request.LaunchReference = AgentSupportMethods.ConvertByteArrayToString(connectionDetails.LaunchRefHash);
                    Log.BrokerAgent.TraceInformation("LaunchManager.BuildValidateRequest: LaunchRef {0}, Length {1}", request.LaunchReference, request.LaunchReference.Length);
                }

                if (connectionDetails.TicketHash != null && connectionDetails.TicketHash.Length > 0)
                {
                    // The ticket type is sent empty.
                    request.Ticket = new Ticket { Data = AgentSupportMethods.ConvertByteArrayToString(connectionDetails.TicketHash), Type = string.Empty };
                    Log.BrokerAgent.TraceInformation("LaunchManager.BuildValidateRequest: Ticket {0}, Length {1}", request.Ticket.Data, request.Ticket.Data.Length);
                }

                // CBPv1 requests report ICA even for an RDP connection.
                detectedSessionInformation.Protocol = ConnectionProtocol.Ica;
            }
            else
            {
                // All versions of CBP greater than 1 recognize protocol types.  Neither of the
                // current callers to BuildValidateRequest are expected to use a protocol type
                // other than ConnectionProtocol.Ica or ConnectionProtocol.Rdp.
                detectedSessionInformation.Protocol = connectionDetails.Protocol == AgentProtocol.ProtocolTypeRdp ? ConnectionProtocol.Rdp : ConnectionProtocol.Ica;
            }

            request.DetectedSessionInformation = detectedSessionInformation;
            return request;
        }

        // depenedant on the result of the the validate call return an agent validation result
        private static AgentValidateResult ProcessValidationResponse(ValidateReply reply, ExchangeResult exchangeResult, ValidateRequest validationRequest, AgentConnectionDetails connectionDetails, CbpVersion lclCbpVersion, bool lclVdaRegistered)
        {
            // Deny with a random key is the result unless one of the branches below changes it.
            var returnResult = new AgentValidateResult { IsValidated = ValidateTicketExchangeResult.Deny, SessionKey = Guid.NewGuid() };

            // Before Initialize no monitor or event log entry is written.
            if (!m_LaunchManagerInitialized)
            {
                return returnResult;
            }

            // When an exchange happened, its key becomes the result key so later steps address the
            // prepared session.
            if (exchangeResult != null)
            {
                Log.BrokerAgent.TraceInformation("LaunchManager.ProcessValidationResponse: Processing the validation response for session: {0}", exchangeResult.SessionKey);
                returnResult.SessionKey = exchangeResult.SessionKey;
            }

            // We allow leased connections in both brokered and unbrokered mode
            bool leaseAllowed = (exchangeResult != null) && (exchangeResult.ConnectionMode == AgentConnectionMode.LeasedConnection);

            // Registered, skylight or leased connections are judged on the exchange and reply;
            // everything else falls to the high-availability rules at the end.
            if (lclVdaRegistered || m_SkylightMode || leaseAllowed)
            {
                // A failed or missing exchange leaves the result as Deny.
                if (exchangeResult != null && exchangeResult.ExchangeSuccess)
                {
                    returnResult.Brokered = exchangeResult.Brokered;
                    returnResult.IsReconnect = exchangeResult.IsReconnect;

                    // Brokered exchanges use the broker's reply; non-brokered exchanges, including
                    // leased ones, take the simpler branch below.
                    if (exchangeResult.Brokered)
                    {
                        // A brokered exchange with no reply keeps Deny.
                        if (reply != null)
                        {
                            // only do this for brokered sessions - never for leased sessions
                            if (m_InformationManager.PluginManager != null && reply.Messages != null)
                            {
                                // Messages are queued one by one so a failure for one plugin is
                                // logged and the remaining messages are still delivered.
                                foreach (var message in reply.Messages)
                                {
                                    // Counters only grow for messages that were queued and carry a
                                    // payload.
                                    try
                                    {
                                        m_InformationManager.PluginManager.QueueMessageToPlugin(message.ComponentName, message.CommandName, message.Payload);
                                        if (message.Payload != null)
                                        {
                                            m_MonitorManager.UpdateAsynchronousMessageQueueCounters(message.Payload.Length, MessageDirection.MessageToPlugins);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.BrokerAgent.TraceError("LaunchManager.ProcessValidationResponse: Queue message to plugin {0} failed with command {1} with exception {2}", message.ComponentName, message.CommandName, ex);
                                    }
                                }
                            }

                            // The brokered user SID is the prepare's brokering token; anonymous
                            // launches clear it again.
                            if (exchangeResult.LaunchPrepareRequest != null)
                            {
                                Log.BrokerAgent.TraceInformation("LaunchManager.ProcessValidationResponse: BrokeredUserSid: {0}", exchangeResult.LaunchPrepareRequest.BrokeringToken ?? "Not Provided");
                                returnResult.BrokeredUserSid = exchangeResult.LaunchPrepareRequest.BrokeringToken;

                                // Anonymous sessions carry an empty SID and pass the prepare's
                                // auto-logoff setting on.
                                if (exchangeResult.LaunchPrepareRequest.IsAnonymous)
                                {
                                    returnResult.AnonymousUser   = true;
                                    returnResult.BrokeredUserSid = String.Empty;

                                    Log.BrokerAgent.TraceInformation("LaunchManager.ProcessValidationResponse: DisableAnonymousAutoLogoff={0}", exchangeResult.LaunchPrepareRequest.DisableAnonymousAutoLogoff);
                                    returnResult.DisableAnonymousAutoLogoff = exchangeResult.LaunchPrepareRequest.DisableAnonymousAutoLogoff;
                                }
                            }

                            // CBPv1 brokers return credentials in the reply, while later versions
                            // supply them in the prepare.
                            if (lclCbpVersion == CbpVersion.CBPv1)
                            {
                                // on v1 we get encrypted credentials from the broker
                                if (reply.Credentials != null && validationRequest != null)
                                {
                                    try
                                    {
                                        // manually calling the encrypt, because we do not want to wipeout nulls.
                                        byte[] encryptedPassword = CryptHash.CryptHashMethods.EncryptPassword(CryptHash.EncryptionAlgorithm.Legacy, reply.Credentials.Password, validationRequest.Ticket.Data);

                                        // The credentials fields are set only after encryption
                                        // succeeds, so a failure leaves them empty while the
                                        // decision still follows the broker.
                                        returnResult.EncryptedPassword      = encryptedPassword;
                                        returnResult.Domain                 = reply.Credentials.Domain;
                                        returnResult.UserName               = reply.Credentials.Name;
                                        returnResult.CredentialsType        = LogonCredentialsType.Password.ToString();
                                    }
                                    catch(Exception exception)
                                    {
                                        Log.BrokerAgent.TraceError("Password Encryption exception: {0}", exception);
                                    }
                                }
                            }
                            else
                            {
                                // Later versions take linger, credentials type and credentials
                                // from the stored prepare; without one these stay at their
                                // defaults.
                                if (exchangeResult.LaunchPrepareRequest != null)
                                {
                                    // Default to off, only allow linger when we're in 2.5
                                    //  or later and we are requested to do so by the broker
                                    returnResult.IsSessionToLinger = exchangeResult.LaunchPrepareRequest.LingerSessionAfterLastApp;
                                    // For non-raw logon the prepare's encrypted password is passed
                                    // through as is, defaulting the type to Password.
                                    if (m_InformationManager.LogonType != LogonType.RawCredentials)
                                    {
                                        returnResult.CredentialsType   = exchangeResult.LaunchPrepareRequest.CredentialsType ?? LogonCredentialsType.Password.ToString();

                                        // The backchannel socket will destroy all encrypted passwords
                                        // due to the implementation of the Legacy Encryption
                                        // The libxml encoding with LAX loses NULL bytes and can only handle UTF16 and not UTF8
                                        returnResult.EncryptedPassword = exchangeResult.LaunchPrepareRequest.EncryptedPassword;
                                        returnResult.Domain = exchangeResult.LaunchPrepareRequest.Domain;
                                        returnResult.UserName = exchangeResult.LaunchPrepareRequest.UserName;
                                    }
                                    else
                                    {
                                        // Raw-credentials logon uses a local account: its SID, the
                                        // password retrieved with that SID, and a key built from
                                        // the connection's ticket hash.
                                        try
                                        {
                                            returnResult.CredentialsType = LogonCredentialsType.Password.ToString();

                                            // The account name is translated to a SID, which also
                                            // becomes the brokered user SID.
                                            var userSidObj = (SecurityIdentifier)new NTAccount(exchangeResult.LocalAccount.Username).Translate(typeof(SecurityIdentifier));
                                            returnResult.BrokeredUserSid = userSidObj.ToString();

                                            var sidByteArray = new byte[userSidObj.BinaryLength];
                                            userSidObj.GetBinaryForm(sidByteArray, 0);
                                            // The password is retrieved with the SID's binary
                                            // form, so the same account name under a different SID
                                            // yields a different lookup.
                                            string decryptedPassword = exchangeResult.LocalAccount.GetPassword(sidByteArray);
                                            // The ticket hash bytes are read as UTF-16 text, so
                                            // every two bytes become one character; a 32-byte hash
                                            // gives a 16-character key.
                                            string decryptKey = System.Text.Encoding.Unicode.GetString(connectionDetails.TicketHash);

                                            // Windows uses the Legacy algorithm; other platforms
                                            // use the credential security routine with the version
                                            // argument shown.
                                            if (BrokerAgentOS.Windows == InformationManager.g_BrokerAgentOS)
                                            {
                                                returnResult.EncryptedPassword = CryptHash.CryptHashMethods.EncryptPassword(CryptHash.EncryptionAlgorithm.Legacy, decryptedPassword, decryptKey);
                                            }
                                            else
                                            {
                                                returnResult.EncryptedPassword = CredentialSecurity.EncryptPassword(2, decryptedPassword, decryptKey);
                                            }

                                            // Local accounts use the machine name as domain.
                                            returnResult.Domain = Environment.MachineName;
                                            returnResult.UserName = exchangeResult.LocalAccount.Username;
                                            Log.BrokerAgent.TraceInformation("LaunchManager.ProcessValidationResponse: Local user {0}, Domain {1}, UserSid {2}", returnResult.UserName, returnResult.Domain, returnResult.BrokeredUserSid);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.BrokerAgent.TraceError("LaunchManager.ProcessValidationResponse: Failed to prepare local user account information: {0}", ex);
                                        }
                                    }
                                }

                                // We don't preset an edition, and if we get that, we expect the edition identifier to be correct
                                returnResult.RdsCal = AgentSupportMethods.UnzipBytePayloadFromByte(reply.RdsCal);
                            }

                            // Process the policy settings returned by the broker
                            int minEncryptionLevel;
                            // A false result from the policy settings forces Deny below even when
                            // the broker allowed the connection.
                            bool policyValid = ProcessReplySettings(reply.Settings, returnResult, out minEncryptionLevel);

                            // Update the minimum encryption level from policy if present, uses default if not
                            returnResult.MinEncryptionLevel = minEncryptionLevel;
                            // Licensed third-party mode forces the broker result to Allow, but
                            // invalid policy can still deny.
                            if (exchangeResult.ConnectionMode == AgentConnectionMode.ThirdPartyBrokerWithLicensing)
                            {
                                // Ignore all messages forcefully and return allow when the mode is ThirdPartyBrokerWithLicensing.
                                reply.ValidateResult = ValidateResult.Allow;
                            }

                            // Deny and any other result keep the Deny preset.
                            switch (reply.ValidateResult)
                            {
                                case ValidateResult.Allow:

                                    // Allow is granted only when the policy settings were
                                    // processed successfully.
                                    returnResult.IsValidated = policyValid ? ValidateTicketExchangeResult.Allow : ValidateTicketExchangeResult.Deny;

                                    // For backwards compatibility we have to start setting requested type
                                    if (returnResult.IsValidated == ValidateTicketExchangeResult.Allow)
                                    {
                                        // An empty or DesktopSession request type means Desktop;
                                        // any other string, for example AppSession, means
                                        // Application.
                                        if (string.IsNullOrEmpty(reply.RequestType) || reply.RequestType == "DesktopSession")
                                        {
                                            returnResult.RequestType = AgentValidateRequestType.Desktop;
                                        }
                                        else
                                        {
                                            returnResult.RequestType = AgentValidateRequestType.Application;
                                        }

                                        // interim solution - we need to prepend the domain as XenGuest is not expecting domain as part of username
                                        if (BrokerAgentOS.Windows == InformationManager.g_BrokerAgentOS && returnResult.UserName != null)
                                        {
                                            // Windows user names without a domain are split into
                                            // user and domain: first through a SID round trip,
                                            // then through the user@domain form.
                                            bool splitDone = false;
                                            // A supplied domain leaves the user name untouched.
                                            if (string.IsNullOrEmpty(returnResult.Domain))
                                            {
                                                // Toggle domain\username style authentication
                                                try
                                                {
                                                    string[] userCannonicalNameParts = (new NTAccount(returnResult.UserName)).Translate(typeof(SecurityIdentifier)).Translate(typeof(NTAccount)).Value.Split(new char[] { '\\' });
                                                    if (userCannonicalNameParts.Length > 1)
                                                    {
                                                        returnResult.UserName = userCannonicalNameParts[1];
                                                        returnResult.Domain = userCannonicalNameParts[0];
                                                    }
                                                    else
                                                    {
                                                        splitDone = true;
                                                    }
                                                }
                                                catch
                                                {
                                                    splitDone = true;
                                                }

                                                if (splitDone)
                                                {
                                                    // Try username@domain toggle based on \ exists
                                                    string[] userCannonicalNameParts = returnResult.UserName.Split(new char[] { '@' });
                                                    if (userCannonicalNameParts.Length > 1)
                                                    {
                                                        returnResult.UserName = userCannonicalNameParts[0];
                                                        returnResult.Domain = userCannonicalNameParts[1];
                                                    }
                                                }
                                            }
                                        }
                                        else if (BrokerAgentOS.Linux == InformationManager.g_BrokerAgentOS)
                                        {
                                            // On Linux a missing domain is filled in from LDAP as
                                            // a user principal name, but only for assertion
                                            // credentials, or for password credentials that also
                                            // lack a user name.
                                            Log.BrokerAgent.TraceInformation("LaunchManager.ProcessValidationResponse: Domain {0}, UserName {1}, CredentialsType {2}", returnResult.Domain ?? "NULL", returnResult.UserName ?? "NULL", returnResult.CredentialsType);

                                            // Assertion credentials need only a missing domain;
                                            // password credentials need both domain and user name
                                            // missing.
                                            if ( ((string.IsNullOrEmpty(returnResult.Domain)) && string.Equals(returnResult.CredentialsType,"ObrotroAuthenticationAssertion"))
                                              || ((string.IsNullOrEmpty(returnResult.Domain)) && string.IsNullOrEmpty(returnResult.UserName) && string.Equals(returnResult.CredentialsType,"Password")) )
                                            {
                                                // The directory is searched by the brokered user
                                                // SID, and only the first result is used.
                                                var netBiosResult = InformationManager.g_LdapSearch.Search("NONE", ("(objectSid=" + returnResult.BrokeredUserSid + ")"), "netBiosName");
    
                                                if (netBiosResult != null && netBiosResult.Count > 0)
                                                {
                                                    var netBiosUpn = netBiosResult[0];
                                                    Log.BrokerAgent.TraceInformation("LaunchManager.ProcessValidationResponse: LdapSearch result {0}", netBiosUpn);
                                                    // Semicolons are dropped before parsing the
                                                    // distinguished-name style result.
                                                    netBiosUpn = netBiosUpn.Replace(";", "");
                                                    var samAccountNamePreamble = "samAccountName=";
                                                    var dcPreamble             = "DC=";
                                                    // Everything after samAccountName= becomes the user
                                                    // name.
                                                    var userName               = netBiosUpn.Substring(netBiosUpn.IndexOf(samAccountNamePreamble) + samAccountNamePreamble.Length);
                                                    var userNameWithDomainSuffix   = "";
                                                    var allSubstrings              = netBiosUpn.Split(',');
                                                    for (int subStringCounter = 0; subStringCounter < allSubstrings.Length; subStringCounter++)
                                                    {
                                                        var indexDc = allSubstrings[subStringCounter].IndexOf(dcPreamble);
                                                        if (indexDc >= 0)
                                                        {
                                                            userNameWithDomainSuffix += allSubstrings[subStringCounter].Substring(indexDc + dcPreamble.Length);
                                                            userNameWithDomainSuffix += ".";
                                                        }
                                                    }
                                                    userNameWithDomainSuffix = userNameWithDomainSuffix.Remove((userNameWithDomainSuffix.Length) - 1, 1);
                                                    returnResult.UserName = userName + "@" + userNameWithDomainSuffix;
                                                    Log.BrokerAgent.TraceInformation("LaunchManager.ProcessValidationResponse: netBiosUPN: {0}", returnResult.UserName);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        break;
                                    }
                                break;

                                // An Unlicensed reply passes straight through regardless of
                                // policy.
                                case ValidateResult.Unlicensed:
                                    returnResult.IsValidated = ValidateTicketExchangeResult.Unlicensed;
                                    break;

                                default:
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // A non-brokered exchange is allowed when there is no reply; with a reply
                        // it follows the reply's Allow or Deny. It always gets an empty domain,
                        // Desktop type and encryption level 1.
                        returnResult.IsValidated = reply != null ? reply.ValidateResult == ValidateResult.Allow ? ValidateTicketExchangeResult.Allow : ValidateTicketExchangeResult.Deny : ValidateTicketExchangeResult.Allow;

                        // Clear the domain name for leased connection;
                        returnResult.Domain = string.Empty;
                        returnResult.RequestType = AgentValidateRequestType.Desktop;
                        returnResult.MinEncryptionLevel = 1;
                    }
                }
            }
            else
            {
                // The trace reports the stack's own high-availability state, not
                // m_InHighAvailabilityMode.
                Log.BrokerAgent.TraceInformation("LaunchManager.ProcessValidationResponse: In High Availability mode: {0}",m_StackManager.InHighAvailabilityMode ? "ALLOW" : "DENY");
                // When unregistered, non-ICA connections are allowed, and ICA connections only
                // while the stack is in high-availability mode; all others keep Deny.
                if (m_SkylightMode || (connectionDetails.Protocol != AgentProtocol.ProtocolTypeIca) || (connectionDetails.Protocol == AgentProtocol.ProtocolTypeIca && m_StackManager.InHighAvailabilityMode)) 
                {
                    // OS logbon for non ica type connections is for now unmodified because there is no secondary ica stack active for vda listeners
                    // we will accept this connection and allow it as a ha connection - take our configured policy mode settings unmodified.
                    // Timeouts could be buggered if there is a status change - too bad - vda is in high availability mode 
                    // will get a lot better later. 
                    returnResult.IsValidated = ValidateTicketExchangeResult.Allow;
                    returnResult.Domain = string.Empty;
                    returnResult.RequestType = AgentValidateRequestType.Desktop;
                    returnResult.MinEncryptionLevel = 1;
                }
            }

            // Every outcome other than Allow, including Unlicensed, raises a warning event with
            // the domain and user known so far.
            if (returnResult.IsValidated != ValidateTicketExchangeResult.Allow)
            {
                m_InformationManager.EventLogManager.DetectedWarning("BrokeredSessionState", Obrotro.BrokerAgent.EventLog.EventIds.KeyAuthError, returnResult.Domain, returnResult.UserName, returnResult.IsValidated.ToString());
            }

            // The monitor records every validation made after Initialize, allowed or not.
            m_MonitorManager.AddValidateConnectionStateEntry(returnResult.SessionKey, returnResult.UserName, returnResult.Domain, returnResult.IsValidated, returnResult.IsReconnect);

            Log.BrokerAgent.TraceInformation("LaunchManager.ProcessValidationResponse: Exit, Domain: {0}, Client: {1}, IsReconnect: {2}, IsValidated: {3}",
                                             returnResult.Domain,
                                             returnResult.UserName,
                                             returnResult.IsReconnect,
                                             returnResult.IsValidated
                                             );

            return returnResult;
        }

        /// <summary>
        /// Applies broker policy: user evidence must be accepted by the MX policy manager, and the
        /// EncryptionLevel child, when present, sets the minimum encryption level. With no settings
        /// the level stays 1 and the result is true.
        /// </summary>
        private static bool ProcessReplySettings(XmlElement settings, AgentValidateResult validationResult, out int minEncryptionLevel)
        {
            minEncryptionLevel = 1;             // default level unless policy sets it
            // True unless the user evidence is rejected.
            bool returnValue = true;

            // Policy processing if it exists
            if (settings != null)
            {
                Log.BrokerAgent.TraceInformation("LaunchManager.ProcessReplySettings: Setting policy settings {0}", settings.InnerXml);
                // The navigator starts on the settings element.
                XPathNavigator  settingsNavigator = settings.CreateNavigator(); 

                // MX extensions for user propagation
                returnValue = m_MxPolicyManager.ProcessUserEvidenceValues(settingsNavigator, validationResult.SessionKey);

                // The MX call may leave the navigator on a child node; this moves it back up a
                // level before looking for EncryptionLevel.
                settingsNavigator.MoveToParent();

                // move to the encryption level
                if (returnValue && settingsNavigator.MoveToChild("EncryptionLevel", settingsNavigator.NamespaceURI))
                {
                    // get the nav validate result
                    switch (settingsNavigator.Value.ToUpperInvariant())
                    {
                        // Values are matched in upper case, so "rc556" gives 4; an unknown value
                        // or a missing element gives 1.
                        case "RC5LOGIN":
                            minEncryptionLevel = 2;
                            break;
                        case "RC540":
                            minEncryptionLevel = 3;
                            break;
                        case "RC556":
                            minEncryptionLevel = 4;
                            break;
                        case "RC5128":
                            minEncryptionLevel = 5;
                            break;
                        default:
                            minEncryptionLevel = 1;
                            break;
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Hands a reason and the registration id to the registration manager as an unsupervised
        /// re-registration; when there is no registration manager nothing happens.
        /// </summary>
        private static void ReRegisterWithAnyDdc(string reRegisterReason, int registrationId)
        {
            // Don't allow any actions on the launcher
            if(m_InformationManager.RegistrationManager != null)
            {
                // Unsupervised because we can't trust the DDC just handed us a bad launch
                m_InformationManager.RegistrationManager.ReRegisterWithAnyDdc(reRegisterReason, true /* unsupervised */, registrationId);
            }
        }

        /// <summary>
        /// Reads the cache under its lock; the lookup and expiry rules are in
        /// CachedAppInfoRetriever.
        /// </summary>
        private static CachedAppLaunchInfo GetCachedAppInfo(string browserName)
        {
            lock (m_AppLaunchInfoCacheLock)
            {
                return CachedAppInfoRetriever.GetCachedAppInfo(AppLaunchInfoCache, browserName);
            }
        }

        // Based on the sessionKey return connection mode
        private static AgentConnectionMode QuerySessionConnectionMode(Guid sessionKey)
        {
            // Before Initialize every session counts as unbrokered.
            var returnMode = m_LaunchManagerInitialized ? m_LaunchStore.QuerySessionConnectionMode(sessionKey) : AgentConnectionMode.Unbrokered;

            // The high-availability flag changes only unbrokered sessions, and it is read without
            // the lock.
            if (returnMode == AgentConnectionMode.Unbrokered)
            {
                if (m_InHighAvailabilityMode)
                {
                    returnMode = AgentConnectionMode.VdaHighAvailabilityMode;
                }
            }
            return returnMode;
        }

        // Based on the sessionKey return string legacy connection id
        public static string QueryLegacySessionId(Guid sessionKey)
        {
            // There is no initialization check, so Initialize must have run for the store to
            // exist.
            return m_LaunchStore.QueryLegacySessionId(sessionKey);
        }

        // test method for automated testing - 'mirror the LaunchStore audit'
        public static IDictionary<Guid, LaunchManagerAuditEntry> AuditOutstandingLaunchRequests()
        {
            // A dictionary copy of the store's entries keyed by session key; a repeated key keeps
            // the last entry written.
            var mirrorLaunchStore = new Dictionary<Guid, LaunchManagerAuditEntry>();

            foreach(var launch in m_LaunchStore.AuditLaunchStore())
            {
                // NotExchanged becomes Ready and every other store state becomes BrokerReserved.
                mirrorLaunchStore[launch.SessionKey] = new LaunchManagerAuditEntry
                {
                    LegacySessionId = launch.LegacySessionId,
                    PrepareProtocol = launch.PrepareProtocol,
                    State = launch.State == LaunchEntryState.NotExchanged ? AgentSessionEvent.Ready : AgentSessionEvent.BrokerReserved
                };
            }

            return mirrorLaunchStore;
        }

        /// <summary>
        /// Answers whether an app may launch: an empty name is denied; a cache hit is returned;
        /// otherwise the broker is asked (CBPv1 ValidateApp or later GetResourceDetails), the
        /// answer cached and re-read; skylight or stack high-availability mode allows a Desktop
        /// reply; anything else denies.
        /// </summary>
        public static AgentValidateAppReply ValidateApp(string browserName)
        {
            AgentValidateAppReply returnAppReply = null;
            bool         appInfoCached   = false;
            bool         appInfoUpdated  = false;

            Log.BrokerAgent.TraceEntry("LaunchManager.ValidateApp: Enter(BrowserName:'{0}')", AgentTraceSupportMethods.TraceBrowserName(browserName));
            try
            {
                // A null or empty name is denied before the cache is consulted.
                if (string.IsNullOrEmpty(browserName))
                {
                    returnAppReply = new AgentValidateAppReply { ValidateAppResult = ValidateApplicationResult.Deny };
                    return returnAppReply;
                }

                // A cached entry is returned as is, without contacting the broker.
                var cachedLaunchInfo = GetCachedAppInfo(browserName);
                if (cachedLaunchInfo != null)
                {
                    returnAppReply  = cachedLaunchInfo.ActualAppLaunchInfo;
                    appInfoCached   = true;
                }

                // Only a cache miss leads to the broker or fallback paths below.
                if (returnAppReply == null)
                {
                    returnAppReply = new AgentValidateAppReply { ValidateAppResult = ValidateApplicationResult.Deny };

                    // Get the brokers we could authenticate with
                    IList<ServiceReference> lclTicketServices;
                    CbpVersion    lclCbpVersion;
                    int           lclRegistrationId;

                    lock (m_LockInstance)
                    {
                        lclCbpVersion      = m_CbpVersion;
                        lclTicketServices  = m_TicketServices;
                        lclRegistrationId  = m_RegistrationId;
                    }

                    // Skylight mode never calls the broker, even when it has ticket services.
                    if (lclTicketServices != null && !m_SkylightMode)
                    {
                        // Validate the application with the broker
                        IAgentClientChannel clientChannel = null;

                        try
                        {
                            // The second argument here is true, unlike the validation calls
                            // elsewhere in this class.
                            ITicketing ticketingService = m_InformationManager.ControllerChannelFactory.CreateControllerChannel<ITicketing>(
                                lclTicketServices, true, m_InformationManager.SupportMultipleForestEnvironment, true);

                            clientChannel = InformationManager.g_ClientChannelFactory.CreateClientChannel(ref ticketingService);

                            if (ticketingService != null)
                            {
                                // CBPv1 brokers answer ValidateApp with launch info; later
                                // versions answer GetResourceDetails.
                                if (lclCbpVersion == CbpVersion.CBPv1)
                                {
                                    ValidateAppRequest request = new ValidateAppRequest {WorkerId = m_InformationManager.ServerConnectionWorkerId, BrowserName = browserName};
                                    ValidateAppReply reply = ticketingService.ValidateApp(request);

                                    // Only an Allow reply, matched ignoring case, that includes
                                    // launch info is cached as an Application; anything else stays
                                    // Deny.
                                    if (string.Compare(reply.ValidateAppResult, "Allow", StringComparison.OrdinalIgnoreCase) == 0 && reply.AppLaunchInfo != null)
                                    {
                                        // The reply is returned from the cache after the update,
                                        // so callers get the cached form.
                                        appInfoUpdated = UpdateAppLaunchAppInfoCache(new ResourceDetails { AppDetails = ConvertAppLaunchInfoToAppDetails(reply.AppLaunchInfo), BrowserName = browserName, ResourceType = CbpResourceType.Application.ToString() });
                                        if (appInfoUpdated)
                                        {
                                            cachedLaunchInfo = GetCachedAppInfo(browserName);
                                            if (cachedLaunchInfo != null)
                                            {
                                                returnAppReply = cachedLaunchInfo.ActualAppLaunchInfo;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Log.BrokerAgent.TraceError("LaunchManager.ValidateApp: ValidateApp ***FAIL*** for {0}, Reply: {1} AppInfo Present: {2}", browserName, reply.ValidateAppResult, reply.AppLaunchInfo != null);
                                    }
                                }
                                else
                                {
                                    // The broker returns the resource type and optional app
                                    // details for the browser name.
                                    GetResourceDetailsRequest request = new GetResourceDetailsRequest { WorkerId = m_InformationManager.ServerConnectionWorkerId, BrowserName = browserName };
                                    GetResourceDetailsReply reply = ticketingService.GetResourceDetails(request);

                                    CdeEvents.BrokerAgentEvents.BrokerAgentGetResourceDetails(request.BrowserName, !string.IsNullOrEmpty(reply.ResourceType));

                                    Log.BrokerAgent.TraceInformation("LaunchManager.ValidateApp: GetResourceDetails '{0}', ResourceType: {1}, AppDetails Present:{2}", AgentTraceSupportMethods.TraceBrowserName(browserName), reply.ResourceType, reply.AppDetails != null);

                                    // The broker's resource type decides caching; a type that
                                    // parses as neither Application, PreLaunch nor Desktop, or an
                                    // app without details, is not cached and the reply stays Deny.
                                    appInfoUpdated = UpdateAppLaunchAppInfoCache(new ResourceDetails { AppDetails = reply.AppDetails != null ? ConvertAppDetails(reply.AppDetails) : null, BrowserName = browserName, ResourceType = reply.ResourceType });

                                    // audit log the success
                                    AoTracing.AoTraceInfo("TICKETING Get Resource Details Success: Broker IP: {0}, App name: {1}", m_InformationManager != null ? m_InformationManager.RegisteredDdcIp : "NULL_INFORMATION_MANAGER", returnAppReply.AppLaunchInfo != null && returnAppReply.AppLaunchInfo.DisplayName != null ? returnAppReply.AppLaunchInfo.DisplayName : "NULL_DISPLAY_NAME");

                                    if (appInfoUpdated)
                                    {
                                        cachedLaunchInfo = GetCachedAppInfo(browserName);
                                        if (cachedLaunchInfo != null)
                                        {
                                            returnAppReply = cachedLaunchInfo.ActualAppLaunchInfo;
                                        }
                                    }
                                }
                            }

                            // Closed only on the normal path; the catch aborts instead.
                            if (clientChannel != null)
                            {
                                m_InformationManager.ControllerChannelFactory.CloseConnectionChannel(clientChannel);
                                clientChannel = null;
                            }
                        }
                        catch (Exception exception)
                        {
                            // A failure before the channel exists is only logged; once a channel
                            // exists it is aborted and re-registration requested.
                            Log.BrokerAgent.TraceError("LaunchManager.ValidateApp: An error has occurred while trying to get app launch info, EXCEPTION:{0}", exception);

                            if (clientChannel != null)
                            {
                                clientChannel.Abort();
                                ReRegisterWithAnyDdc(Strings.ValidateAppFailure, lclRegistrationId);
                            }
                        }
                    }
                    else if (m_SkylightMode || m_StackManager.InHighAvailabilityMode)
                    {
                        // No brokers, and we are in skylight mode, so accept with an empty payload
                        returnAppReply.ValidateAppResult = ValidateApplicationResult.Allow;
                        // With no broker reachable in these modes, any app name is allowed and
                        // treated as a Desktop resource.
                        returnAppReply.AppLaunchInfo = new AgentAppLaunchInfo { ResourceType = CbpResourceType.Desktop };
                    }
                    else
                    {
                        // Registered without ticket services and not in skylight or
                        // high-availability mode, the request is denied.
                        Log.BrokerAgent.TraceError("LaunchManager.ValidateApp: Validate failed for {0} as no valid ticketing interface was available", browserName);
                    }
                }
            }
            finally
            {
                // Runs even after an exception, so auditing and logging always record the final
                // result.
                Log.BrokerAgent.TraceExit("LaunchManager.ValidateApp: Exit(BrowserName:'{0}', Result:{1})", AgentTraceSupportMethods.TraceBrowserName(browserName), returnAppReply.ValidateAppResult);
                if (CbpLogging.IsEnabled)
                {
                    CbpLogging.LogCbpValidateApp(TracePrefix.AgentTracePrefix, m_CbpVersion.ToString(), m_SessionMode.ToString(), m_InformationManager.ComputerSID, browserName, appInfoCached, appInfoUpdated, returnAppReply != null ? returnAppReply.ValidateAppResult.ToString() : ValidateApplicationResult.Deny.ToString());
                }

                // Success and failure are both audited with the traced browser name.
                if (ValidateApplicationResult.Allow == returnAppReply.ValidateAppResult)
                {
                    // audit log the success
                    AoTracing.AoTraceInfo("TICKETING ValidateApp Success: Broker IP: {0}, App name: {1}",
                                        m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_REGISTEREDDDCIP",
                                        AgentTraceSupportMethods.TraceBrowserName(browserName));
                }
                else
                {
                    // audit log the failure
                    AoTracing.AoTraceFailure("TICKETING ValidateApp Fail: Broker IP: {0}, App name: {1}, Error: {2}",
                                             m_InformationManager.RegisteredDdcIp != null ? m_InformationManager.RegisteredDdcIp : "NULL_REGISTEREDDDCIP",
                                             AgentTraceSupportMethods.TraceBrowserName(browserName),
                                             returnAppReply != null ? returnAppReply.ValidateAppResult.ToString() : "NULL_VALIDATEAPPREPLY");
                }
            }
            // Fires only when the try block completed without an escaping exception.
            CdeEvents.BrokerAgentEvents.BrokerAgentValidateApp(browserName, returnAppReply.ValidateAppResult.ToString());

            return returnAppReply;
        }

        /// <summary>
        /// Returns a list of the session's reverse seamless apps, wrapped with a ticketing service,
        /// site id and icon limit; null when there are no ticket services, no service, no apps or
        /// an error.
        /// </summary>
        public static RsAppList QueryRsAppInformation(Guid sessionKey)
        {
            RsAppList returnList = null;

            Log.BrokerAgent.TraceEntry("LaunchManager.QueryRsAppInformation: (SessionKey:{0})", sessionKey);

            // Get the brokers we could authenticate with
            IList<ServiceReference> lclTicketServices;
            int lclRegistrationId;
            // The ticket services and id are copied so a concurrent registration change does not
            // alter this call.
            lock (m_LockInstance)
            {
                lclTicketServices = m_TicketServices;
                lclRegistrationId = m_RegistrationId;
            }

            try
            {
                ITicketing ticketingService = null;
                // Without ticket services no channel is opened and the result is null.
                if (lclTicketServices != null)
                {
                    ticketingService = m_InformationManager.ControllerChannelFactory.CreateControllerChannel<ITicketing>(lclTicketServices, true, m_InformationManager.SupportMultipleForestEnvironment, true);
                }

                if (ticketingService != null)
                {
                    IAgentClientChannel clientChannel = InformationManager.g_ClientChannelFactory.CreateClientChannel(ref ticketingService);

                    // get the reverse seamless apps to return
                    IList<ReverseSeamlessApp> revList = m_LaunchStore.QueryRsAppInformation(sessionKey);

                    // When the store has no app list for the session the result stays null.
                    if (revList != null)
                    {
                        // The list is given the open ticketing service and the site GUID and icon
                        // limit from the managers.
                        returnList = new RsAppList(revList, ticketingService, m_InformationManager.RegistrationManager.SiteGuid, m_InformationManager.MaxIconsToFetch);
                    }

                    if (clientChannel != null)
                    {
                        m_InformationManager.ControllerChannelFactory.CloseConnectionChannel(clientChannel);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure requests re-registration and returns null.
                Log.BrokerAgent.TraceError("LaunchManager:QueryRSAppInformation: Error while calling EnumerateRSApps: Exception: {0}", exception);
                ReRegisterWithAnyDdc(Strings.QueryRsAppFailure, lclRegistrationId);
            }
            finally
            {
                Log.BrokerAgent.TraceExit("LaunchManager.QueryRsAppInformation: (SessionKey:{0}, AppsFound:{1})", sessionKey, returnList != null ? returnList.Count : 0);
            }

            return returnList;
        }

        /// <summary>
        /// Returns the resource type for a browser name. CBPv1 ignores the name and derives it from
        /// the worker's DesktopKind; later versions read the cache and can fall back to
        /// ValidateApp. Errors and unknown names give UnInitialized.
        /// </summary>
        public static CbpResourceType GetResourceType(string browserName, bool queryIfNotFound)
        {
            CbpResourceType resourceType = CbpResourceType.UnInitialized;
            Log.BrokerAgent.TraceEntry("LaunchManager.GetResourceType: (BrowserName:'{0}', QueryIfNotFound:{1})", AgentTraceSupportMethods.TraceBrowserName(browserName), queryIfNotFound);
            try
            {
                // An empty name returns UnInitialized.
                if (!string.IsNullOrEmpty(browserName))
                {
                    CbpVersion v1Lock;
                    lock (m_LockInstance)
                    {
                        v1Lock = m_CbpVersion;
                    }

                    // The version is read under the lock before choosing the lookup.
                    if (v1Lock == CbpVersion.CBPv1)
                    {
                        // It's really unfortunate that a DDC version older Arthur chose to use String values for DesktopKind, but on node update this 
                        // string value will get a chance to transalate to an Enum. We are going to need a better way to do the CBPv1 vs. CBPv1.5 vs. CBPV2**

                        if(string.IsNullOrEmpty(m_InformationManager.BrokerWorkerSettings.DesktopKind))
                        {
                            resourceType = CbpResourceType.Desktop;
                        }
                        else
                        {

                            // PrivateApp or SharedApp, ignoring case, means Application; any other
                            // non-empty kind means Desktop.
                            if (string.Compare(m_InformationManager.BrokerWorkerSettings.DesktopKind, "PrivateApp", StringComparison.OrdinalIgnoreCase) == 0 ||
                                string.Compare(m_InformationManager.BrokerWorkerSettings.DesktopKind, "SharedApp", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                resourceType = CbpResourceType.Application;
                            }
                            else
                            {
                                resourceType = CbpResourceType.Desktop;
                            }
                        }
                    }
                    else
                    {
                        // A cached entry supplies its launch info's resource type.
                        var appResource = GetCachedAppInfo(browserName);
                        if (appResource != null)
                        {
                            resourceType = appResource.ActualAppLaunchInfo.AppLaunchInfo.ResourceType;
                        }

                        // With queryIfNotFound true, a cache miss can cause a broker call through
                        // ValidateApp, which also fills the cache.
                        if (queryIfNotFound && resourceType == CbpResourceType.UnInitialized)
                        {
                            AgentValidateAppReply reply = ValidateApp(browserName);
                            if (reply != null && reply.ValidateAppResult == ValidateApplicationResult.Allow)
                            {
                                return reply.AppLaunchInfo.ResourceType;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Exceptions are logged and the type found so far is returned.
                Log.BrokerAgent.TraceError("LaunchManager.GetResourceType: Error when querying resource type for: '{0}', Exception:{1}", AgentTraceSupportMethods.TraceBrowserName(browserName), exception);
            }
            finally
            {
                Log.BrokerAgent.TraceExit("LaunchManager.GetResourceType: (BrowserName:'{0}', ResourceType:{1})", AgentTraceSupportMethods.TraceBrowserName(browserName), resourceType);
            }

            return resourceType;
        }

        // Converts AppLaunchInfo fields to AppDetails
        private static AppDetails ConvertAppLaunchInfoToAppDetails(AppLaunchInfo appLaunchInfo)
        {
            // Copies the CBPv1 launch info into app details; AllowedUsers is left unset.
            var returnDetails = new AppDetails
            {
                AudioRequired = appLaunchInfo.AudioRequired,
                CommandLineArguments = appLaunchInfo.CommandLineArguments,
                CommandLineExecutable = appLaunchInfo.CommandLineExecutable,
                WorkingDirectory = appLaunchInfo.WorkingDirectory,
                DisplayName = appLaunchInfo.DisplayName,
                Encryption = appLaunchInfo.Encryption,
                WaitForPrinterCreation = appLaunchInfo.WaitForPrinterCreation,
                CpuPriorityLevel = appLaunchInfo.CpuPriorityLevel
            };

            // Each file-type association is copied into a new object, so the result does not share
            // associations with the source.
            var workingFta = new List<ConfiguredFta>();
            foreach (var fta in appLaunchInfo.ConfiguredFtaList)
            {
                workingFta.Add(new ConfiguredFta { Description = fta.Description, Extension = fta.Extension, Handler = fta.Handler, MimeType = fta.MimeType, OpenArguments = fta.OpenArguments });
            }

            returnDetails.ConfiguredFtaList = workingFta.ToArray();
            return returnDetails;
        }

        // Copies an AppDetails instance
        private static AppDetails ConvertAppDetails(AppDetails details)
        {
            // Copies every field, including AllowedUsers, and rebuilds the file-type associations
            // as new objects.
            var returnDetails = new AppDetails
            {
                AudioRequired = details.AudioRequired,
                CommandLineArguments = details.CommandLineArguments,
                CommandLineExecutable = details.CommandLineExecutable,
                WorkingDirectory = details.WorkingDirectory,
                DisplayName = details.DisplayName,
                Encryption = details.Encryption,
                WaitForPrinterCreation = details.WaitForPrinterCreation,
                CpuPriorityLevel = details.CpuPriorityLevel,
                AllowedUsers = details.AllowedUsers
            };

            var workingFta = new List<ConfiguredFta>();
            foreach (var fta in details.ConfiguredFtaList)
            {
                workingFta.Add(new ConfiguredFta { Description = fta.Description, Extension = fta.Extension, Handler = fta.Handler, MimeType = fta.MimeType, OpenArguments = fta.OpenArguments });
            }

            returnDetails.ConfiguredFtaList = workingFta.ToArray();
            return returnDetails;
        }

        /// <summary>
        /// Rewrites pre-launch details in place: audio, printer wait, priority and associations are
        /// reset, and the executable, working directory and arguments come from the located
        /// pre-launch binary. Details are not touched when AppDetails is null.
        /// </summary>
        private static void FixupResourceDetailsForPreLaunchApplication(ResourceDetails resourceDetails)
        {
            // Without app details nothing is overwritten, and the cache adds no entry for such a
            // pre-launch resource.
            if (resourceDetails.AppDetails != null)
            {
                // Zero these all, so that DDC can't fill in the fields
                resourceDetails.AppDetails.AudioRequired = false;
                resourceDetails.AppDetails.WaitForPrinterCreation = false;
                resourceDetails.AppDetails.CpuPriorityLevel = CpuPriorityLevel.Low.ToString();
                resourceDetails.AppDetails.ConfiguredFtaList = null;

                // Fill in some of the ones that won't cause us to break outright

                // This can throw if pre-launch is something we can't find, however, we don't
                // let the pre-application launch call get this far if this runs, so we know.
                var preLaunchLocation = CtxPreLaunch.Value.Location;
                // An empty location leaves the working directory as the broker sent it and uses
                // the bare file name.
                if (string.IsNullOrEmpty(preLaunchLocation))
                {
                    Log.BrokerAgent.TraceError("LaunchManager.FixupResourceDetailsForPreLaunchApplication: Location of the pre-launch executable cannot be determined");
                    // Only the file name is used here, so whatever the launch resolves it against
                    // decides which file runs.
                    resourceDetails.AppDetails.CommandLineExecutable = "CtxPreLaunch.exe";
                }
                else
                {
                    // The working directory is the folder of the located binary; a path ending in
                    // "\Tools\CtxPreLaunch.exe" gives the "\Tools" folder.
                    resourceDetails.AppDetails.WorkingDirectory = Path.GetDirectoryName(preLaunchLocation);
                    resourceDetails.AppDetails.CommandLineExecutable = preLaunchLocation;
                }
                resourceDetails.AppDetails.CommandLineArguments = string.Empty;

                Log.BrokerAgent.TraceInformation("LaunchManager.FixupResourceDetailsForPreLaunchApplication: Pre-Launch({0}) details filled in using binary located at: {1}", resourceDetails.BrowserName, preLaunchLocation);
            }
        }

        /// <summary>
        /// Adds or refreshes a cache entry for the browser name and returns true when it did.
        /// Existing entries are refreshed for any resource type; new entries are made only for apps
        /// and pre-launch resources with details, or for desktops.
        /// </summary>
        private static bool UpdateAppLaunchAppInfoCache(ResourceDetails resourceDetails)
        {
            var resourceType = CbpResourceType.UnInitialized;
            bool returnValue = false;

            // Null details or an empty browser name return false before any lock is taken.
            if (resourceDetails == null)
            {
                Log.BrokerAgent.TraceError("LaunchManager:UpdateAppLaunchAppInfoCache: Failing as No resource details were provided");
                return false;
            }

            // The browser name is the cache key, so it must not be empty.
            if (string.IsNullOrEmpty(resourceDetails.BrowserName))
            {
                Log.BrokerAgent.TraceError("LaunchManager:UpdateAppLaunchAppInfoCache: Failing as Empty or null browser name provided");
                return false;
            }

            // An unparseable or null type becomes UnInitialized, which cannot add a new entry but
            // can still update an existing one.
            if(!Enum.TryParse(resourceDetails.ResourceType, true, out resourceType))
            {
                resourceType = CbpResourceType.UnInitialized;
            }

            // Hack to support pre-launch, since its AppDetails are only in the uninitialized place
            if(resourceType == CbpResourceType.PreLaunch)
            {
                FixupResourceDetailsForPreLaunchApplication(resourceDetails);
            }
            
            Log.BrokerAgent.TraceEntry("LaunchManager.UpdateAppLaunchAppInfoCache: (BrowserName:{0}, ResourceType:{1}, DisplayName:{2})", resourceDetails.BrowserName, resourceType, resourceDetails.AppDetails != null ? resourceDetails.AppDetails.DisplayName : "Unspecified");
            lock (m_AppLaunchInfoCacheLock)
            {
                CachedAppLaunchInfo appLaunchInfo;
                // An existing entry is updated in place; its launch info fields are replaced only
                // when details are supplied.
                if (AppLaunchInfoCache.TryGetValue(resourceDetails.BrowserName, out appLaunchInfo))
                {
                    // This is an update operation to the cache
                    if (resourceDetails.AppDetails != null)
                    {
                        appLaunchInfo.ActualAppLaunchInfo.AppLaunchInfo.CommandLineArguments = resourceDetails.AppDetails.CommandLineArguments;
                        appLaunchInfo.ActualAppLaunchInfo.AppLaunchInfo.CommandLineExecutable = resourceDetails.AppDetails.CommandLineExecutable;
                        // An empty priority becomes Normal.
                        appLaunchInfo.ActualAppLaunchInfo.AppLaunchInfo.CpuPriorityLevel = String.IsNullOrEmpty(resourceDetails.AppDetails.CpuPriorityLevel) ? CpuPriorityLevel.Normal.ToString() : resourceDetails.AppDetails.CpuPriorityLevel;
                        appLaunchInfo.ActualAppLaunchInfo.AppLaunchInfo.Encryption = resourceDetails.AppDetails.Encryption;
                        appLaunchInfo.ActualAppLaunchInfo.AppLaunchInfo.AudioRequired = resourceDetails.AppDetails.AudioRequired;
                        appLaunchInfo.ActualAppLaunchInfo.AppLaunchInfo.WaitForPrinterCreation = resourceDetails.AppDetails.WaitForPrinterCreation;
                        appLaunchInfo.ActualAppLaunchInfo.AppLaunchInfo.WorkingDirectory = resourceDetails.AppDetails.WorkingDirectory;
                        appLaunchInfo.ActualAppLaunchInfo.AppLaunchInfo.AllowedUsers = resourceDetails.AppDetails.AllowedUsers;
                        appLaunchInfo.ActualAppLaunchInfo.AppLaunchInfo.ResourceType = resourceType;
                        appLaunchInfo.ActualAppLaunchInfo.AppLaunchInfo.SetFTAs(resourceDetails.AppDetails.ConfiguredFtaList);
                    }

                    // The expiry moves three minutes ahead even when no details were supplied; an
                    // entry refreshed at time T is removed by the first cleanup after T plus three
                    // minutes.
                    appLaunchInfo.AppLaunchInfoExpirationTime = DateTime.UtcNow.AddMinutes(3);
                    returnValue = true;
                    if (BrokerAgentLogging.IsEnabled)
                    {
                        BrokerAgentLogging.LogAppCacheUpdate(resourceDetails.BrowserName, resourceType.ToString());
                    }
                }
                else
                {
                    // Adding a new entry to cache
                    var appReply = new AgentValidateAppReply { ValidateAppResult = ValidateApplicationResult.Allow };
                    // New application and pre-launch entries need app details; without them no
                    // entry is made.
                    if ((resourceType == CbpResourceType.Application || resourceType == CbpResourceType.PreLaunch) && resourceDetails.AppDetails != null)
                    {
                        appReply.AppLaunchInfo = new AgentAppLaunchInfo
                        {
                            AudioRequired = resourceDetails.AppDetails.AudioRequired,
                            CommandLineArguments = resourceDetails.AppDetails.CommandLineArguments,
                            CommandLineExecutable = resourceDetails.AppDetails.CommandLineExecutable,
                            CpuPriorityLevel = resourceDetails.AppDetails.CpuPriorityLevel,
                            DisplayName = resourceDetails.AppDetails.DisplayName,
                            Encryption = resourceDetails.AppDetails.Encryption,
                            WaitForPrinterCreation = resourceDetails.AppDetails.WaitForPrinterCreation,
                            WorkingDirectory = resourceDetails.AppDetails.WorkingDirectory,
                            AllowedUsers = resourceDetails.AppDetails.AllowedUsers,
                            ResourceType = resourceType
                        };

                        appReply.AppLaunchInfo.SetFTAs(resourceDetails.AppDetails.ConfiguredFtaList);
                        // The indexer adds the entry, and would replace one of the same name had
                        // another thread added it, which the surrounding lock prevents.
                        AppLaunchInfoCache[resourceDetails.BrowserName] =
                            new CachedAppLaunchInfo(appReply, DateTime.UtcNow.AddMinutes(3));
                        returnValue = true;

                        if (BrokerAgentLogging.IsEnabled)
                        {
                            BrokerAgentLogging.LogAppCacheAddition(resourceDetails.BrowserName, resourceType.ToString());
                        }
                    }
                    else if (resourceType == CbpResourceType.Desktop)
                    {
                        // Desktop entries carry empty strings and nulls, with only the resource
                        // type set.
                        appReply.AppLaunchInfo = new AgentAppLaunchInfo
                        {
                            AudioRequired = null,
                            CommandLineArguments = string.Empty,
                            CommandLineExecutable = string.Empty,
                            CpuPriorityLevel = null,
                            DisplayName = string.Empty,
                            Encryption = null,
                            WaitForPrinterCreation = null,
                            WorkingDirectory = string.Empty,
                            AllowedUsers = null,
                            ResourceType = resourceType
                        };
                        AppLaunchInfoCache[resourceDetails.BrowserName] = new CachedAppLaunchInfo(appReply, DateTime.UtcNow.AddMinutes(3));
                        returnValue = true;
                        if (BrokerAgentLogging.IsEnabled)
                        {
                            BrokerAgentLogging.LogAppCacheAddition(resourceDetails.BrowserName, resourceType.ToString());
                        }
                    }
                    else
                    {
                        // Reached for UnInitialized or unknown types, and for apps or pre-launch
                        // resources without details.
                        Log.BrokerAgent.TraceError("LaunchManager.UpdateAppLaunchAppInfoCache: Failed to cache entry as the browser name '{0}' has {1} for its resource type, AppDetails provided:{1}", resourceDetails.BrowserName, resourceType, resourceDetails.AppDetails != null);
                    }
                }
            }

            Log.BrokerAgent.TraceExit("LaunchManager.UpdateAppLaunchAppInfoCache: (Cached:{0}, BrowserName:{1})", returnValue, resourceDetails.BrowserName);
            return returnValue;
        }

        /// <summary>
        /// Reaper callback that removes cache entries whose expiry is strictly earlier than the
        /// given time; an entry expiring exactly then stays until the next pass.
        /// </summary>
        private static void AppLaunchAppInfoCacheCleanup(DateTime currentUtcTime)
        {
            lock (m_AppLaunchInfoCacheLock)
            {
                // Keys are collected first because removing from a Dictionary while enumerating it
                // throws InvalidOperationException.
                List<string> appRemovals = new List<string>();
                // Expired keys are gathered under the same lock that guards updates.
                appRemovals.AddRange(from thisAppLaunchInfo in AppLaunchInfoCache where ((thisAppLaunchInfo.Value.AppLaunchInfoExpirationTime < currentUtcTime)) select thisAppLaunchInfo.Key);
                foreach (var thisRemoval in appRemovals)
                {
                    AppLaunchInfoCache.Remove(thisRemoval);
                    if (BrokerAgentLogging.IsEnabled)
                    {
                        BrokerAgentLogging.LogAppCacheRemoval(thisRemoval);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the broker to reverse-prepare a shared session for the given user and resource.
        /// Only when initialized, registered, with a desktop id and CBPv1_5; otherwise, or on any
        /// error, it returns null.
        /// </summary>
        public static ReversePrepareSessionReply ReversePrepareSession(string userId, Guid resourceKey, string cpfToken, string connectionLease)
        {
            ReversePrepareSessionRequest request = null;
            ReversePrepareSessionReply reply = null;
            CbpVersion lclCbpVersion;
            bool lclVdaRegistered;

            // Get the brokers we could authenticate with
            IList<ServiceReference> lclTicketServices;

            // Registration values are copied under the lock for the checks below.
            lock (m_LockInstance)
            {
                lclCbpVersion = m_CbpVersion;
                lclTicketServices = m_TicketServices;
                lclVdaRegistered = m_VdaRegistered;
            }

            // Before Initialize the method returns null.
            if (m_LaunchManagerInitialized)
            {
                string desktopId = m_InformationManager.DesktopId;

                // Any other version, or an unregistered VDA, returns null without a broker call.
                if (lclVdaRegistered && !string.IsNullOrEmpty(desktopId) && lclCbpVersion == CbpVersion.CBPv1_5)
                {
                    IAgentClientChannel clientChannel = null;

                    try
                    {
                        // Without ticket services the reply stays null.
                        if (lclTicketServices != null)
                        {
                            ITicketing ticketingService = m_InformationManager.ControllerChannelFactory.CreateControllerChannel<ITicketing>(
                                lclTicketServices, false, m_InformationManager.SupportMultipleForestEnvironment, true);
                            // A missing service is raised as an exception so the catch below
                            // handles it and returns null.
                            if (ticketingService == null)
                            {
                                Log.BrokerAgent.TraceInformation("LaunchManager.ReversePrepareSession: WCF Connection to Registered DDC failed.");
                                throw new InvalidOperationException("ticketingService");
                            }

                            clientChannel = InformationManager.g_ClientChannelFactory.CreateClientChannel(ref ticketingService);

                            // Use the de-serialized message from the ticketing listener
                            request = new ReversePrepareSessionRequest
                            {
                                WorkerId = m_InformationManager.ServerConnectionWorkerId,
                                UserId = userId, //Set the given UserName from which user want to reconnect for sharing session
                                ResourceKey = resourceKey, //Set the given Resource Guid through which user want to reconnect for sharing session 
                                CpfToken = cpfToken, // Set the CPF supplied from CDC 
                                ConnectionLease = connectionLease //Set ConnectionLease information which is given by AS
                                // As no session information is required, so nothing is set
                            };

                            // validate with this server
                            reply = ticketingService.ReversePrepareSession(request);

                            // Closed on success; the catch aborts. No re-registration is requested
                            // here.
                            m_InformationManager.ControllerChannelFactory.CloseConnectionChannel(clientChannel);
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.BrokerAgent.TraceError("LaunchManager.ReversePrepareSession: Exception: {0}", exception);

                        if (clientChannel != null)
                        {
                            clientChannel.Abort();
                        }

                        // Errors return null to the caller instead of throwing.
                        reply = null;
                    }
                }
            }

            return reply;
        }

        /// <summary>
        /// Builds a local allow reply without contacting the broker.
        /// </summary>
        public static ReversePrepareSessionReply CreateReversePrepareSessionAllowReply()
        {
            var reversePrepareSessionResult = new ReversePrepareResult() { Status = ReversePrepareStatus.Allow };
            // StringEnumConverter writes the Status value by name, so the JSON holds "Allow"
            // rather than the enum's number.
            string reversePrepareSessionMiniReplyJson = Newtonsoft.Json.JsonConvert.SerializeObject(reversePrepareSessionResult, new StringEnumConverter());
            Log.BrokerAgent.TraceInformation("LaunchManager.ReversePrepareSessionAllowReply - Allow Result");

            return new ReversePrepareSessionReply { MiniLease = reversePrepareSessionMiniReplyJson };
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// The finalizer does nothing further because Dispose(false) only acts when disposing.
        /// </summary>
        ~LaunchManager()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposes the shared launch store on the first call from any instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // prevent finalization as the object is already disposed by the caller
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The static flag makes disposal happen once per process; every later call returns at
        /// once.
        /// </summary>
        private static void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The flag is checked and set without a lock.
                if (m_Disposed)
                {
                    // already disposed
                    return;
                }
                m_Disposed = true;
                m_LaunchStore.Dispose();
            }
        }
        #endregion
    }
}
