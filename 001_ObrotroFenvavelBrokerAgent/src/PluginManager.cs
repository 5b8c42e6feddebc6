using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.Fenvavel.CommandQueueInterface;
using Obrotro.Fenvavel.PluginLoader;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.VersionRepository;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// This class represents Broker Agent's implementation of \IPluginManager interface
    /// </summary>
    /// <remarks>
    /// This class is implementing the IPluginManager interface so its tuned to be used by information manager only.
    /// As part of the interface requirement this class implements the IDisposable interface
    /// </remarks>
    public class PluginManager : IPluginManager, IDisposable
    {
        #region RegistryKey Locations

        /// <summary>
        /// Location for the plugins registry keys on the broker
        /// </summary>
        private const string PluginsRegKeyLocation = @"Software\Obrotro\VirtualDesktopAgent\Plugins";

        #endregion RegistryKey Locations

        #region Private data structures

        /// <summary>
        /// Used by the plugin manager to enqueue messages to the plugins
        /// </summary>
        /// <remarks>
        /// The use of integers unrelated CBP session integers is intentional,
        /// This interface does not require knowledge of the CBP data structures
        /// </remarks>
        private class RegistrationEventEntry : INotificationEntry
        {
            /// <summary>
            /// Registration event type optained from
            /// Broker agent CBP interface add-on registration notification
            /// </summary>
            public readonly RegistrationEvent RegistrationEventType;

            /// <summary>
            /// Entry class constructor
            /// </summary>
            /// <param name="rEvent">Registration event</param>
            public RegistrationEventEntry(RegistrationEvent rEvent)
            {
                RegistrationEventType = rEvent;
            }

            /// <summary>
            /// This method implements the abstract SessionKey property from INotificationEntry
            /// This is a dummy implementation that needs to be present since all types of entries that
            /// is are queued are of the same type, even though this entry does not have a sessionKey
            /// </summary>
            public Guid SessionKey
            {
                // Registration events are not tied to a session. Guid.Empty only satisfies
                // INotificationEntry.
                get { return Guid.Empty; }
            }
        };

        /// <summary>
        /// Used by the plugin manager to enqueue messages to the plugins
        /// </summary>
        /// <remarks>
        /// The use of integers unrelated CBP session integers is intentional,
        /// This interface does not require knowledge of the CBP data structures
        /// </remarks>
        private class ConnectEventEntry : INotificationEntry
        {
            /// <summary>
            /// Connection protocol type e.g, ICA, Remote Desktop
            /// </summary>
            public readonly AgentProtocol Protocol;

            /// <summary>
            /// Entry class constructor
            /// </summary>
            /// <param name="agentProtocol">Agent (AgentIntegration) protocol</param>
            public ConnectEventEntry(AgentProtocol agentProtocol)
            {
                Protocol = agentProtocol;
            }

            /// <summary>
            /// This method implements the abstract SessionKey property from INotificationEntry
            /// This is a dummy implementation that needs to be present since all types of entries that
            /// is are queued are of the same type, even though this entry does not have a sessionKey
            /// </summary>
            public Guid SessionKey
            {
                // Connect events are broadcast without a session, so the key is always Guid.Empty.
                get { return Guid.Empty; }
            }
        };

        /// <summary>
        /// Used by the plugin manager to enqueue messages to the plugins
        /// </summary>
        /// <remarks>
        /// The use of integers unrelated CBP session integers is intentional,
        /// This interface does not require knowledge of the CBP data structures
        /// </remarks>
        private class SessionEventEntry : INotificationEntry
        {
            /// <summary>
            /// Broker agent (AgentIntegration.h) session key
            /// </summary>
            public Guid SessionKey { get; private set; }

            /// <summary>
            /// Broker agent session event e.g., logon, disconnect (AgentIntegration.h)
            /// </summary>
            public AgentSessionEvent SessionEvent { get; private set; }

            /// <summary>
            /// Broker agent session event reason e.g, connection failure, logon failure
            /// </summary>
            public TerminateReasonCode ReasonCode { get; private set; }

            /// <summary>
            /// Entry class constructor
            /// </summary>
            /// <param name="sKey">Agent session key</param>
            /// <param name="sEvent">Agent session event type</param>
            /// <param name="rCode">Logoff reason code</param>
            public SessionEventEntry(Guid sKey, AgentSessionEvent sEvent, TerminateReasonCode rCode)
            {
                SessionKey = sKey;
                SessionEvent = sEvent;
                ReasonCode = rCode;
            }
        }

        /// <summary>
        /// Used by the plugin manager to enqueue messages to the plugins
        /// </summary>
        /// <remarks>
        /// The use of integers unrelated CBP session integers is intentional,
        /// This interface does not require knowledge of the CBP data structures
        /// </remarks>
        private class AppEventEntry : INotificationEntry
        {
            /// <summary>
            /// Broker agent (AgentIntegration.h) session key
            /// </summary>
            public Guid SessionKey { get; private set; }

            /// <summary>
            /// Broker agent (AgentIntegration.h) application launch type
            /// </summary>
            public AgentAppEvent AppEvent { get; private set; }

            /// <summary>
            /// Browser name of the application
            /// </summary>
            public string BrowserName { get; private set; }

            /// <summary>
            /// Resource type of the application
            /// </summary>
            public CbpResourceType ApplicationType { get; private set; }

            /// <summary>
            /// Entry class constructor
            /// </summary>
            /// <param name="sKey">Agent session key</param>
            /// <param name="aEvent">Agent app event type</param>
            /// <param name="bName">Browser name of the application</param>
            /// <param name="appType">Resource type of the application</param>
            public AppEventEntry(Guid sKey, AgentAppEvent aEvent, string bName, CbpResourceType appType)
            {
                SessionKey = sKey;
                AppEvent = aEvent;
                BrowserName = bName;
                ApplicationType = appType;
            }
        }

        /// <summary>
        /// Used by the plugin manager to enqueue messages to the plugins
        /// </summary>
        /// <remarks>
        /// The use of integers unrelated CBP session integers is intentional,
        /// This interface does not require knowledge of the CBP data structures
        /// </remarks>
        private class PrepareSessionEventEntry : INotificationEntry
        {
            /// <summary>
            /// Broker agent (AgentIntegration.h) session key
            /// </summary>
            public Guid SessionKey { get; private set; }

            /// <summary>
            /// Flag that indicates whether the prepare call from CBP
            /// was for reconnection or a new session
            /// </summary>
            public bool IsReconnect { get; private set; }

            /// <summary>
            /// Domain of the launching user 
            /// </summary>
            public string Domain { get; private set; }

            /// <summary>
            /// User name of the toplevel user
            /// </summary>
            public string UserName { get; private set; }

            /// <summary>
            /// Launch token passed for the purpose of SSO in HDX
            /// </summary>
            public string LaunchToken { get; private set; }

            /// <summary>
            /// Flag that indicates whether all hook calls back into the plugins succeeded
            /// </summary>
            public bool Success { get;  private set; }

            /// <summary>
            /// Entry class constructor
            /// </summary>
            /// <param name="sKey">Agent session key</param>
            /// <param name="isR">Flag for reconnect or new connection</param>
            /// <param name="dMain">Domain of the toplevel user for the session</param>
            /// <param name="uName">User name of the toplevel user for the session</param>
            /// <param name="lToken">Launch ticket of the session</param>
            /// <param name="isS">Flag that indicates whether all hook calls back into the plugins succeeded</param>
            public PrepareSessionEventEntry(Guid sKey, bool isR, string dMain, string uName, string lToken, bool isS)
            {
                SessionKey = sKey;
                IsReconnect = isR;
                Domain = dMain;
                UserName = uName;
                LaunchToken = lToken;
                Success = isS;
            }
        }

        /// <summary>
        /// Used by the plugin manager to enqueue messages to the plugins
        /// </summary>
        /// <remarks>
        /// The use of integers unrelated CBP session integers is intentional,
        /// This interface does not require knowledge of the CBP data structures
        /// </remarks>
        private class ValidateSessionEventEntry : INotificationEntry
        {
            /// <summary>
            /// Broker agent (AgentIntegration.h) session key
            /// </summary>
            public Guid SessionKey { get; private set; }

            /// <summary>
            /// Result code for validate session operation
            /// </summary>
            public ValidateTicketExchangeResult IsValidated { get; private set; }

            /// <summary>
            /// Time stamp of the validation response
            /// Used by plugin to warn user about pending warning time
            /// </summary>
            public DateTime ValidationResponseTimeStamp { get; private set; }

            /// <summary>
            /// Flag that indicates whether the prepare call from CBP
            /// was for reconnection or a new session
            /// </summary>
            public bool IsReconnect { get; private set; }

            /// <summary>
            /// Entry class constructor
            /// </summary>
            /// <param name="sKey">Agent session key</param>
            /// <param name="isVal">Result code for validate session operation</param>
            /// <param name="valResTime">Time stamp of the validation response</param>
            /// <param name="isReconn">Flag that indicates whether the prepare call from CBP was for reconnection or a new session</param>
            public ValidateSessionEventEntry(Guid sKey, ValidateTicketExchangeResult isVal, DateTime valResTime, bool isReconn)
            {
                SessionKey = sKey;
                IsValidated = isVal;
                ValidationResponseTimeStamp = valResTime;
                IsReconnect = isReconn;
            }

        }

        /// <summary>
        /// Used by the plugin manager to enqueue notifications to the plugins
        /// </summary>
        /// <remarks>
        /// The use of integers unrelated CBP session integers is intentional,
        /// This interface does not require knowledge of the CBP data structures
        /// </remarks>
        private interface INotificationEntry
        {
            /// <summary>
            /// Broker agent session key
            /// </summary>
            Guid SessionKey { get; }
        };

        /// <summary>
        /// Plugin message entry
        /// </summary>
        private class PluginMessage
        {
            /// <summary>
            /// Target plugin assembly name for the message
            /// </summary>
            internal readonly string TargetPlugin;

            /// <summary>
            /// Command queue message
            /// </summary>
            internal readonly PluginCommandQueueMessage CommandQueueMessage;

            /// <summary>
            /// Entry class constructor
            /// </summary>
            /// <param name="targetPlugin">Target plugin assembly name</param>
            /// <param name="cmdQueueMsg">Command queue message</param>
            internal PluginMessage(string targetPlugin, PluginCommandQueueMessage cmdQueueMsg)
            {
                TargetPlugin = targetPlugin;
                CommandQueueMessage = cmdQueueMsg;
            }
        };

        #endregion Private data structures

        /// <summary>
        /// Dictionary for the plugins
        /// </summary>
        /// <remarks>
        /// Access to m_PluginsList by two different threads happens in the following order:
        /// 1. Load() loads all the plugins so publishes the table after the plugins are loaded
        /// 2. RegistrationManager is potentially the only thread that can access the table for plugin dispatch
        ///    and look up operations after the table has been published by PluginManager
        /// </remarks>
        private readonly ConcurrentDictionary<string, PluginProxy> m_PluginsList;

        /// <summary>
        /// Second index over the same proxies, keyed by the upper-cased assembly name without
        /// extension and compared OrdinalIgnoreCase. It routes messages coming from plugins.
        /// </summary>
        private readonly ConcurrentDictionary<string, PluginProxy> m_PluginAssemblyNameList;

        /// <summary>
        /// Queue for storing the messages to be delivered to the plugins
        /// </summary>
        private readonly Queue<PluginMessage> m_PluginMessagesQueue;

        /// <summary>
        /// Queue for storing the notifications to be delivered to the plugins
        /// </summary>
        private readonly Queue<INotificationEntry> m_PluginNotificationsQueue;

        /// <summary>
        /// List of the capabilities of the plugins currently loaded
        /// </summary>
        private readonly IList<string> m_PluginCapabilities;

        /// <summary>
        /// Outgoing command queue, messages for broker agent
        /// </summary>
        private readonly PluginToBrokerCommandQueue m_PluginToBrokerCommandQueue;

        /// <summary>
        /// Object used for controlling thread synchronization
        /// </summary>
        private readonly object m_Lock;

        /// <summary>
        /// Agent session events not listed here are not delivered to plugins at all.
        /// </summary>
        private readonly Dictionary<AgentSessionEvent, PluginSessionEvent> m_SessionEventTable = new Dictionary<AgentSessionEvent, PluginSessionEvent>
        {
            {AgentSessionEvent.Logon, PluginSessionEvent.Logon},
            {AgentSessionEvent.Disconnect, PluginSessionEvent.Disconnect},
            {AgentSessionEvent.PreLogoff, PluginSessionEvent.PreLogoff},
            {AgentSessionEvent.LogonComplete, PluginSessionEvent.LogonComplete},
            {AgentSessionEvent.Terminate, PluginSessionEvent.Terminate}
        };

        /// <summary>
        /// A terminate reason missing from this table is sent to plugins as NoValue.
        /// </summary>
        private readonly Dictionary<TerminateReasonCode, PluginTerminateReasonCode> m_TerminateReasonTable = new Dictionary<TerminateReasonCode, PluginTerminateReasonCode>
        {
            {TerminateReasonCode.ConnectionFailure, PluginTerminateReasonCode.ConnectionFailure},
            {TerminateReasonCode.ConnectionTimedOut, PluginTerminateReasonCode.ConnectionTimedOut},
            {TerminateReasonCode.Handshake, PluginTerminateReasonCode.Handshake},
            {TerminateReasonCode.Logoff, PluginTerminateReasonCode.Logoff},
            {TerminateReasonCode.Logon, PluginTerminateReasonCode.Logon},
            {TerminateReasonCode.MinEncryptionLevelNotMet, PluginTerminateReasonCode.MinEncryptionLevelNotMet},
            {TerminateReasonCode.NoValue, PluginTerminateReasonCode.NoValue},
            {TerminateReasonCode.Policy, PluginTerminateReasonCode.Policy},
            {TerminateReasonCode.Shell, PluginTerminateReasonCode.Shell},
            {TerminateReasonCode.SwitchingToRemoteDisplay, PluginTerminateReasonCode.SwitchingToRemoteDisplay},
            {TerminateReasonCode.Ticketing, PluginTerminateReasonCode.Ticketing}
                                                                           };

        /// <summary>
        /// A protocol missing from this table is sent to plugins as Undefined.
        /// </summary>
        private readonly Dictionary<AgentProtocol, PluginProtocol> m_ProtocolTable = new Dictionary<AgentProtocol, PluginProtocol>
        {
            {AgentProtocol.ProtocolTypeConsole, PluginProtocol.Console},
            {AgentProtocol.ProtocolTypeIca,  PluginProtocol.Ica},
            {AgentProtocol.ProtocolTypeRdp, PluginProtocol.Rdp},
            {AgentProtocol.ProtocolTypeUndefined, PluginProtocol.Undefined}
                                                                       };

        /// <summary>
        /// An app event missing from this table is sent to plugins as Undefined.
        /// </summary>
        private readonly Dictionary<AgentAppEvent, PluginAppEvent> m_AppLaunchTable = new Dictionary<AgentAppEvent, PluginAppEvent>
        {
            {AgentAppEvent.AppKilled, PluginAppEvent.AppKilled},
            {AgentAppEvent.AppLaunch, PluginAppEvent.AppLaunch},
            {AgentAppEvent.Undefined, PluginAppEvent.Undefined}
                                                                  };

        /// <summary>
        /// A validation result missing from this table is sent to plugins as ErrorUnsupported.
        /// </summary>
        private readonly Dictionary<ValidateTicketExchangeResult, PluginValidateTicketExchangeResult> m_ValidateTicketExchangeResultTable = new Dictionary
            <ValidateTicketExchangeResult, PluginValidateTicketExchangeResult>
        {
            {ValidateTicketExchangeResult.Allow, PluginValidateTicketExchangeResult.Allow},
            {ValidateTicketExchangeResult.Deny, PluginValidateTicketExchangeResult.Deny},
            {ValidateTicketExchangeResult.Unlicensed, PluginValidateTicketExchangeResult.Unlicensed}
                                                                                        };

        /// <summary>
        /// Manual-reset. QueueMessageToPlugin sets it, and only the delivery thread resets it after
        /// draining.
        /// </summary>
        private readonly ManualResetEvent m_NewMessageEvent;

        /// <summary>
        /// Manual-reset. The Notify methods set it, and only the notification thread resets it
        /// after draining.
        /// </summary>
        private readonly ManualResetEvent m_NewNotificationEvent;

        /// <summary>
        /// Waited on by all three worker threads. Set once in Dispose and never reset, so every
        /// waiter wakes.
        /// </summary>
        private readonly ManualResetEvent m_TerminateEvent;

        private readonly bool m_StopQueuingMessages;

        /// <summary>
        /// Thread for delivering messages to plugins
        /// </summary>
        private Thread m_DeliverMessagesToPluginsThread;

        /// <summary>
        /// Thread for delivering notifications to plugins
        /// </summary>
        private Thread m_DeliverNotificationsToPluginsThread;

        /// <summary>
        /// Thread for processing messages from the plugins
        /// </summary>
        private Thread m_ProcessMessagesFromPluginsThread;

        /// <summary>
        /// Flag that indicates whether plugins have been loaded or not
        /// </summary>
        private bool m_PluginsLoaded;

        /// <summary>
        /// Dispose() method invoked flag
        /// </summary>
        private bool m_Disposed;

        /// <summary>
        /// Set to true when the plugin manager is terminating
        /// </summary>
        private bool m_PluginManagerTerminating;

        /// <summary>
        /// Reference to the information manager's interface
        /// </summary>
        private readonly IInformationManager m_InformationManager;

        /// <summary>
        /// Subset of the CBP version supported by the broker agent
        /// </summary>
        private CbpVersion m_CbpVersion;

        /// <summary>
        /// Plugin notification event type dictionary
        /// </summary>
        private readonly Dictionary<Type, PluginEventTypes> m_PluginEventTypeDictionary = new Dictionary<Type, PluginEventTypes>
        {
            {typeof(RegistrationEventEntry), PluginEventTypes.RegistrationEvent},
            {typeof(ConnectEventEntry), PluginEventTypes.ConnectEvent},
            {typeof(SessionEventEntry), PluginEventTypes.SessionEvent},
            {typeof(AppEventEntry), PluginEventTypes.AppEvent},
            {typeof(PrepareSessionEventEntry), PluginEventTypes.PrepareSessionEvent},
            {typeof(ValidateSessionEventEntry), PluginEventTypes.ValidateSession}
        };

        /// <summary>
        /// Plugin message event type enumeration
        /// </summary>
        private enum PluginEventTypes
        {
            /// <summary>
            /// Registration message type
            /// </summary>
            RegistrationEvent = 0,

            /// <summary>
            /// Connection message type
            /// </summary>
            ConnectEvent = 1,

            /// <summary>
            /// Session message type
            /// </summary>
            SessionEvent = 2,

            /// <summary>
            /// App event
            /// </summary>
            AppEvent = 3,

            /// <summary>
            /// Prepare session event
            /// </summary>
            PrepareSessionEvent = 4,

            /// <summary>
            /// Validate session event
            /// </summary>
            ValidateSession = 5
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public PluginManager(IInformationManager informationManager)
        {
            Log.BrokerAgent.TraceEntry("PluginManager.Constructor");
            m_InformationManager = informationManager;
            m_CbpVersion = CbpVersion.UnInitialized;
            // Both maps compare OrdinalIgnoreCase, and keys are also upper-cased on insert and
            // lookup.
            m_PluginsList = new ConcurrentDictionary<string, PluginProxy>(StringComparer.OrdinalIgnoreCase);
            m_PluginAssemblyNameList = new ConcurrentDictionary<string, PluginProxy>(StringComparer.OrdinalIgnoreCase);
            m_PluginMessagesQueue = new Queue<PluginMessage>();
            m_PluginNotificationsQueue = new Queue<INotificationEntry>();
            m_PluginToBrokerCommandQueue = new PluginToBrokerCommandQueue();
            m_PluginCapabilities = new List<string>();
            m_PluginsLoaded = false;
            m_Lock = new object();
            m_DeliverMessagesToPluginsThread = null;
            m_DeliverNotificationsToPluginsThread = null;
            m_ProcessMessagesFromPluginsThread = null;
            m_TerminateEvent = new ManualResetEvent(false);
            m_NewMessageEvent = new ManualResetEvent(false);
            m_NewNotificationEvent = new ManualResetEvent(false);
            m_StopQueuingMessages = false;
            m_Disposed = false;
                        
            Log.BrokerAgent.TraceInformation("PluginManager.Constructor: Subscribing to RegistrationNotification");
            // Subscribed in the constructor, so the CBP version can be recorded before LoadPlugins
            // runs.
            m_InformationManager.RegistrationManager.SubscribeForRegistrationNotifications(RegistrationEventHandler);
            Log.BrokerAgent.TraceExit("PluginManager.Constructor");
        }

        /// <summary>
        /// Records the CBP version in use once the agent is registered, invoked by registration
        /// manager's delegate
        /// </summary>
        /// <param name="registrationEvent">Registration Event</param>
        /// <param name="sessionMode">Session brokering mode</param>
        /// <param name="cbpVersion">CBP version</param>
        /// <param name="brokerServices">Broker service list from registration as a CBP type</param>
        /// <param name="registrationId">Registration characteristic value identifying registration state changes</param>
        private void RegistrationEventHandler(RegistrationEvent registrationEvent, SessionBrokeringMode sessionMode, CbpVersion cbpVersion, IList<Obrotro.Fenvavel.Protocol.Cbp.ServiceReference> brokerServices, int registrationId)
        {
            Log.BrokerAgent.TraceEntry("PluginManager.RegistrationEventHandler: Enter, registrationEvent: {0}", registrationEvent);
            // Any other registration event keeps the last recorded version.
            if (registrationEvent == RegistrationEvent.RegisteredSoft || registrationEvent == RegistrationEvent.RegisteredHard)
            {
                m_CbpVersion = cbpVersion;
            }
            Log.BrokerAgent.TraceExit("PluginManager.RegistrationEventHandler");
        }

        /// <summary>
        /// Function to deliver messages to plugins.
        /// Messages in m_PluginMessagesQueue are deqeued and delivered to the appropriate plugins.
        /// The queue is then cleared.
        /// </summary>
        private void DeliverMessagesToPlugins()
        {
            Log.BrokerAgent.TraceEntry("PluginManager.DeliverMessagesToPlugins");
            if (m_PluginMessagesQueue == null || m_PluginsList == null)
            {
                Log.BrokerAgent.TraceError("PluginManager.DeliverMessagesToPlugins: Unable to proceed because plugin messages queue or plugins list not initialized");
                return;
            }

            var waitHandles = new WaitHandle[2];
            waitHandles[0] = m_NewMessageEvent;
            waitHandles[1] = m_TerminateEvent;

            while (true)
            {
                try
                {
                    // Start waiting for new events
                    var waitReturn = WaitHandle.WaitAny(waitHandles);

                    // WaitAny returns the lowest signalled index. While both events are set, the
                    // new-message branch wins, so messages queued before termination are delivered
                    // first. The terminate branch is taken only once this thread has reset the
                    // new-message event.
                    if (waitReturn == 0)
                    {
                        lock (m_PluginMessagesQueue)
                        {
                            if (m_PluginMessagesQueue.Count > 0)
                            {
                                // Iterate ideal plugin list and send notifications accordingly
                                foreach (var message in m_PluginMessagesQueue)
                                {
                                    PluginProxy plugin;
                                    // Keys are the upper-cased registry key names stored by
                                    // LoadPlugins, and the map compares OrdinalIgnoreCase, so the
                                    // target matches regardless of case. A plugin marked faulted
                                    // gets no further messages, and nothing in this class clears
                                    // the flag.
                                    if (m_PluginsList.TryGetValue(message.TargetPlugin.ToUpper(CultureInfo.InvariantCulture), out plugin) && !plugin.PlugInFaulted)
                                    {
                                        try
                                        {
                                            plugin.DeliverMessageToPlugin(message.CommandQueueMessage);
                                        }
                                        catch (Exception e)
                                        {
                                            Log.BrokerAgent.TraceError("PluginManager.DeliverMessagesToPlugins: {0}  ex: {1}", message.TargetPlugin, e);
                                            // One exception marks the plugin faulted. The rest of
                                            // the batch still goes to the other plugins, and every
                                            // later message for this plugin is dropped with an
                                            // error trace.
                                            plugin.PlugInFaulted = true;
                                        }
                                    }
                                    else
                                    {
                                        Log.BrokerAgent.TraceError("PluginManager.DeliverMessagesToPlugins: Target plugin: {0} for message not found or the plugin is faulted {1}", message.TargetPlugin, plugin != null && plugin.PlugInFaulted);
                                    }
                                }
                                // The batch is delivered in FIFO order before clearing.
                                // QueueMessageToPlugin callers block on the lock while plugins are
                                // being called, so a slow DeliverMessageToPlugin delays them.
                                m_PluginMessagesQueue.Clear();
                            }
                            if (!m_NewMessageEvent.SafeWaitHandle.IsClosed)
                            {
                                // The reset runs while the queue lock is held, and
                                // QueueMessageToPlugin enqueues and sets the event under the same
                                // lock. A message therefore cannot be enqueued between the drain
                                // above and this reset, so no wakeup is lost and the event stays
                                // set only while the queue has entries.
                                m_NewMessageEvent.Reset();
                            }
                            else
                            {
                                Log.BrokerAgent.TraceError("PluginManager.DeliverMessagesToPlugins: m_NewMessageEvent already closed, unable to set event");
                            }

                            continue;
                        }
                    }
                    Log.BrokerAgent.TraceInformation("PluginManager.DeliverMessagesToPlugins TERMINATING");

                    break;
                }
                catch (Exception e)
                {
                    Log.BrokerAgent.TraceError("PluginManager.DeliverMessagesToPlugins EXCEPTION: TERMINATING, {0}", e);
                    break;
                }
            }

        }

        /// <summary>
        /// Function to deliver notifications to plugins.
        /// Notifications in m_PluginNotificationsQueue are deqeued and delivered to the appropriate plugins.
        /// The queue is then cleared.
        /// </summary>
        private void DeliverNotificationsToPlugins()
        {
            Log.BrokerAgent.TraceEntry("PluginManager.DeliverNotificationsToPlugins");
            if (m_PluginNotificationsQueue == null || m_PluginsList == null)
            {
                Log.BrokerAgent.TraceError("PluginManager.DeliverNotificationsToPlugins: Unable to proceed because plugin messages queue or plugins list not initialized");
                return;
            }

            var waitHandles = new WaitHandle[2];
            waitHandles[0] = m_NewNotificationEvent;
            waitHandles[1] = m_TerminateEvent;

            while (true)
            {
                try
                {
                    // Start waiting for new events
                    var waitReturn = WaitHandle.WaitAny(waitHandles);

                    // As in the message thread, index 0 wins over termination, so pending
                    // notifications are delivered before the thread exits.
                    if (waitReturn == 0)
                    {
                        lock (m_PluginNotificationsQueue)
                        {
                            if (m_PluginNotificationsQueue.Count > 0)
                            {
                                // Iterate ideal plugin list and send notifications accordingly
                                try
                                {
                                    // NotifyPlugins broadcasts through SessionNotifications rather
                                    // than per plugin. If it throws, the rest of this batch is
                                    // skipped and still removed by the Clear below, so
                                    // notifications are never retried.
                                    foreach (INotificationEntry notification in m_PluginNotificationsQueue)
                                    {
                                        NotifyPlugins(notification);
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.BrokerAgent.TraceError("PluginManager.DeliverNotificationsToPlugins EXCEPTION in plugin: {0}", e);
                                }

                                m_PluginNotificationsQueue.Clear();
                            }
                            if (!m_NewNotificationEvent.SafeWaitHandle.IsClosed)
                            {
                                // Same rule as in the message thread. The Notify methods enqueue
                                // and set under the lock on m_PluginNotificationsQueue, and this
                                // thread drains and resets under that same lock. A notification
                                // added during delivery waits for the lock and raises the event
                                // again afterwards.
                                m_NewNotificationEvent.Reset();
                            }
                            else
                            {
                                Log.BrokerAgent.TraceError("PluginManager.DeliverNotificationsToPlugins: m_NewNotificationEvent already closed, unable to set event");
                            }

                            continue;
                        }
                    }
                    Log.BrokerAgent.TraceInformation("PluginManager.DeliverNotificationsToPlugins TERMINATING");
                    break;
                }
                catch (Exception e)
                {
                    Log.BrokerAgent.TraceError("PluginManager.DeliverNotificationsToPlugins EXCEPTION: TERMINATING, {0}", e);
                    break;
                }
            }

        }

        /// <summary>
        /// Function to notify plugins the given notification message entry.
        /// </summary>
        /// <param name="notificationEntry">Notification entry</param>
        private void NotifyPlugins(INotificationEntry notificationEntry)
        {
            Log.BrokerAgent.TraceEntry("PluginManager.NotifyPlugins");
            PluginEventTypes pluginEventType;

            // Dispatch uses the exact runtime type of the entry. A new INotificationEntry class
            // has to be added both to m_PluginEventTypeDictionary and to this switch. A type
            // missing from the dictionary is dropped without an error trace.
            if (m_PluginEventTypeDictionary.TryGetValue(notificationEntry.GetType(), out pluginEventType))
            {
                switch (pluginEventType)
                {
                    case PluginEventTypes.RegistrationEvent:
                    {
                        PluginRegistrationEvent pluginRegistrationEvent;
                        var regNotificationEntry = (RegistrationEventEntry) notificationEntry;
                        switch (regNotificationEntry.RegistrationEventType)
                        {
                            // For notification purpose, both of these cases should be treated the same
                            case RegistrationEvent.NotRegistered:
                            case RegistrationEvent.PreRegistered:
                            {
                                pluginRegistrationEvent = PluginRegistrationEvent.PreRegistered;

                                break;
                            }

                            // For notification purpose, both of these cases should be treated the same
                            case RegistrationEvent.RegisteredHard:
                            case RegistrationEvent.RegisteredSoft:
                            {
                                pluginRegistrationEvent = PluginRegistrationEvent.SuccessfulRegistration;

                                break;
                            }

                            case RegistrationEvent.FailedRegistration:
                            {
                                pluginRegistrationEvent = PluginRegistrationEvent.FailedRegistration;

                                break;
                            }
                            case RegistrationEvent.InHighAvailabilityMode:
                            {
                                pluginRegistrationEvent = PluginRegistrationEvent.InHighAvailabilityMode;
                                break;
                            }
                            default:
                            {
                                pluginRegistrationEvent = PluginRegistrationEvent.Undefined;

                                break;
                            }
                        }

                        Log.BrokerAgent.TraceInformation("PluginManager.NotifyPlugins: Registration Notification with event: {0}", pluginRegistrationEvent);
                        AoTracing.AoTraceInfo("BROKER AGENT TO PLUGIN Notify Registration Event: VDA IP: {0}, Registration Event type: {1}",
                                              m_InformationManager.ComputerIPAddressList ?? "NULL_COMPUTERIPADDRESSLIST",
                                              pluginRegistrationEvent);
                        SessionNotifications.NotifyRegistrationEvent(pluginRegistrationEvent);

                        break;
                    }

                    case PluginEventTypes.ConnectEvent:
                    {
                        var connEvent = (ConnectEventEntry) notificationEntry;
                        PluginProtocol appProtocol;
                        if (!m_ProtocolTable.TryGetValue(connEvent.Protocol, out appProtocol))
                        {
                            appProtocol = PluginProtocol.Undefined;
                        }

                        Log.BrokerAgent.TraceInformation("PluginManager.NotifyPlugins: Connect Notification with protocol {0}", appProtocol);
                        AoTracing.AoTraceInfo("BROKER AGENT TO PLUGIN Notify Connection Event: VDA IP: {0}, Protocol: {1}",
                                              m_InformationManager.ComputerIPAddressList ?? "NULL_COMPUTERIPADDRESSLIST",
                                              appProtocol);
                        SessionNotifications.NotifyConnectEvent(appProtocol);

                        break;
                    }

                    case PluginEventTypes.SessionEvent:
                    {
                        var sesEvent = (SessionEventEntry) notificationEntry;
                        // Only Terminate carries a reason. For every other event, NoValue is sent
                        // even if a reason code was passed.
                        var terminateReasonCode = PluginTerminateReasonCode.NoValue;
                        PluginSessionEvent pluginSessionEvent;
                        // Session events outside m_SessionEventTable are traced and not delivered.
                        // Unknown protocols and app events instead fall back to Undefined.
                        if (m_SessionEventTable.TryGetValue(sesEvent.SessionEvent, out pluginSessionEvent))
                        {

                            if (pluginSessionEvent == PluginSessionEvent.Terminate)
                            {
                                if (!m_TerminateReasonTable.TryGetValue(sesEvent.ReasonCode, out terminateReasonCode))
                                {
                                    terminateReasonCode = PluginTerminateReasonCode.NoValue;
                                }
                            }
                            Log.BrokerAgent.TraceInformation("PluginManager.NotifyPlugins: Session Notification Event {0}, SessionKey: {1}", pluginSessionEvent, sesEvent.SessionKey);
                            AoTracing.AoTraceInfo("BROKER AGENT TO PLUGIN Notify Session Event: VDA IP: {0}, Session Key: {1}, Session event type: {2}, Termination reason: {3}",
                                                  m_InformationManager.ComputerIPAddressList ?? "NULL_COMPUTERIPADDRESSLIST",
                                                  sesEvent.SessionKey.ToString(),
                                                  pluginSessionEvent,
                                                  terminateReasonCode);
                            SessionNotifications.NotifySessionEvent(sesEvent.SessionKey, pluginSessionEvent, terminateReasonCode);
                        }
                        else
                        {
                            Log.BrokerAgent.TraceInformation("PluginManager.NotifyPlugins: Ignoring notification of type {0}", sesEvent.SessionEvent);
                        }
                        break;
                    }

                    case PluginEventTypes.AppEvent:
                    {
                        var appLaunchEvent = (AppEventEntry) notificationEntry;
                        PluginAppEvent pLaunchEvent;
                        if (!m_AppLaunchTable.TryGetValue(appLaunchEvent.AppEvent, out pLaunchEvent))
                        {
                            pLaunchEvent = PluginAppEvent.Undefined;
                        }

                        // BCR events are still written to AoTracing below, but they are never
                        // delivered to plugins.
                        if (appLaunchEvent.ApplicationType == CbpResourceType.BrowserContentRedirection)
                        {
                            // BCR application type is not supported by plugin, don't notify it
                            Log.BrokerAgent.TraceInformation("PluginManager.NotifyPlugins: NOT notifying App Event {0} for BrowserName {1}, SessionKey: {2}", pLaunchEvent, appLaunchEvent.BrowserName, appLaunchEvent.SessionKey);
                        }
                        else
                        {
                            Log.BrokerAgent.TraceInformation("PluginManager.NotifyPlugins: App Event {0}, SessionKey: {1}", pLaunchEvent, appLaunchEvent.SessionKey);
                            SessionNotifications.NotifyAppEvent(appLaunchEvent.SessionKey, pLaunchEvent, appLaunchEvent.BrowserName);
                        }
                        AoTracing.AoTraceInfo("BROKER AGENT TO PLUGIN Notify Application Event: VDA IP: {0}, Session Key: {1}, Internal app ID: {2}, Application event type: {3}",
                                              m_InformationManager.ComputerIPAddressList ?? "NULL_COMPUTERIPADDRESSLIST",
                                              appLaunchEvent.SessionKey.ToString(),
                                              appLaunchEvent.BrowserName ?? "NULL_BROWSERNAME",
                                              pLaunchEvent);

                        break;
                    }

                    case PluginEventTypes.PrepareSessionEvent:
                    {
                        var prepSessionEvent = (PrepareSessionEventEntry) notificationEntry;
                        Log.BrokerAgent.TraceInformation("PluginManager.NotifyPlugins: Prepare Session Event, SessionKey: {0}", prepSessionEvent.SessionKey);
                        string TicketHash;
                        // The launch token is hashed with SHA-256 only for the trace, so the raw
                        // token does not appear in AoTracing. Plugins still receive the unhashed
                        // token below. BitConverter.ToString renders the 32-byte digest as 95
                        // characters: 64 uppercase hex digits in pairs joined by 31 dashes.
                        if (prepSessionEvent.LaunchToken != null)
                        {
                            using (SHA256 sha256 = BrokerAgent.BrokerAgentSHAFactory.CreateSHA256())
                            {

                                TicketHash = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(prepSessionEvent.LaunchToken)));
                            }
                        }
                        else
                        {
                            // A null token is traced as a fixed marker. An empty token still goes
                            // through the hash.
                            TicketHash = "NULL_LAUNCHTOKEN";
                        }

                        AoTracing.AoTraceInfo("BROKER AGENT TO PLUGIN Notify Prepare Session Event: VDA IP: {0}, Session Key: {1}, IsReconnect: {2}, Launch token: {3}, Success: {4}",
                                              m_InformationManager.ComputerIPAddressList ?? "NULL_COMPUTERIPADDRESSLIST",
                                              prepSessionEvent.SessionKey.ToString(),
                                              prepSessionEvent.IsReconnect,
                                              TicketHash,
                                              prepSessionEvent.Success);

                        SessionNotifications.NotifyPrepareSessionEvent(prepSessionEvent.SessionKey,
                                                                       prepSessionEvent.IsReconnect,
                                                                       prepSessionEvent.Domain,
                                                                       prepSessionEvent.UserName,
                                                                       prepSessionEvent.LaunchToken,
                                                                       prepSessionEvent.Success);
                        break;
                    }

                    case PluginEventTypes.ValidateSession:
                    {
                        var validateSessionEvent = (ValidateSessionEventEntry) notificationEntry;
                        PluginValidateTicketExchangeResult pluginValidateTicketExchangeResult;
                        // Unmapped results become ErrorUnsupported, whereas the other tables fall
                        // back to Undefined or NoValue.
                        if (!m_ValidateTicketExchangeResultTable.TryGetValue(validateSessionEvent.IsValidated, out pluginValidateTicketExchangeResult))
                        {
                            pluginValidateTicketExchangeResult = PluginValidateTicketExchangeResult.ErrorUnsupported;
                        }
                        Log.BrokerAgent.TraceInformation("PluginManager.NotifyPlugins: Validate Session Event, SessionKey: {0}", validateSessionEvent.SessionKey);
                        AoTracing.AoTraceInfo("BROKER AGENT TO PLUGIN Notify Validate Session Event: VDA IP: {0}, Session Key: {1}, IsReconnect: {2}, Validate Result: {3}",
                                              m_InformationManager.ComputerIPAddressList ?? "NULL_COMPUTERIPADDRESSLIST",
                                              validateSessionEvent.SessionKey.ToString(),
                                              validateSessionEvent.IsReconnect,
                                              pluginValidateTicketExchangeResult);

                        SessionNotifications.NotifyValidateSessionEvent(validateSessionEvent.SessionKey, pluginValidateTicketExchangeResult, validateSessionEvent.ValidationResponseTimeStamp, validateSessionEvent.IsReconnect);
                        break;
                    }

                    default:
                    {
                        Log.BrokerAgent.TraceError("PluginManager.NotifyPlugins: Unknown notification type: {0}, ignoring notification", notificationEntry.GetType());
                        break;
                    }
                }
            }
            Log.BrokerAgent.TraceExit("PluginManager.NotifyPlugins");
        }

        /// <summary>
        /// Function to process messages from plugins.
        /// </summary>
        private void ProcessMessagesFromPlugins()
        {
            Log.BrokerAgent.TraceEntry("PluginManager.ProcessMessagesFromPlugins");
            if (m_PluginToBrokerCommandQueue == null)
            {
                Log.BrokerAgent.TraceError("PluginManager.ProcessMessagesFromPlugins: Unable to proceed because broker messages queue not initialized");
                Log.BrokerAgent.TraceExit("PluginManager.ProcessMessagesFromPlugins");
                return;
            }

            var waitHandles = new WaitHandle[2];
            waitHandles[0] = m_PluginToBrokerCommandQueue.m_MessageQueuedEvent;
            waitHandles[1] = m_TerminateEvent;

            while (true)
            {
                try
                {
                    // Start waiting for new events
                    var waitReturn = WaitHandle.WaitAny(waitHandles);

                    // Index 0 is the outgoing queue's event and index 1 is termination. Pending
                    // plugin messages are forwarded before the terminate branch is taken.
                    if (waitReturn == 0)
                    {
                        // A Mutex belongs to the thread that acquired it, so the ReleaseMutex
                        // below has to stay on this thread and in this same pass of the loop. The
                        // mutex and the queue belong to m_PluginToBrokerCommandQueue, and plugins
                        // write to that queue through PluginOutgoingCommandQueue.
                        m_PluginToBrokerCommandQueue.m_Mutex.WaitOne();

                        //Handle all messages in the queue
                        if (m_PluginToBrokerCommandQueue.m_Queue.Any())
                        {
                            if (m_PluginAssemblyNameList != null)
                            {
                                foreach (var plugMsg in m_PluginToBrokerCommandQueue.m_Queue)
                                {
                                    PluginProxy pluginProxy;
                                    // Messages from plugins are routed by the sender's assembly
                                    // name, upper-cased as in LoadPlugins, and forwarded under
                                    // that plugin's service type name. A name that matches no
                                    // loaded assembly is logged and the message is dropped.
                                    if (m_PluginAssemblyNameList.TryGetValue(plugMsg.m_TargetPlugin.ToUpper(CultureInfo.InvariantCulture), out pluginProxy))
                                    {
                                        m_InformationManager.PluginCommandQueue.AddToCommandQueue(plugMsg.m_Urgent,
                                                                                                  pluginProxy.PluginServiceTypeName,
                                                                                                  plugMsg.m_CommandQueueMessage.CommandName,
                                                                                                  plugMsg.m_CommandQueueMessage.PayLoad);
                                    }
                                    else
                                    {
                                        Log.BrokerAgent.TraceError("PluginManager.ProcessMessagesFromPlugins: No plugin with assembly name {0} found, ignoring message from plugin", plugMsg.m_TargetPlugin);
                                    }
                                }

                                m_PluginToBrokerCommandQueue.m_Queue.Clear();
                            }
                            else
                            {
                                Log.BrokerAgent.TraceError("PluginManager.ProcessMessagesFromPlugins: m_PluginAssemblyNameList not initialized yet, cannot process message from plugin");
                            }
                        }

                        //Reset the message queue event to false since queue is now empty
                        m_PluginToBrokerCommandQueue.m_MessageQueuedEvent.Reset();

                        m_PluginToBrokerCommandQueue.m_Mutex.ReleaseMutex();
                    }
                    else
                    {
                        // Termination was signalled. The outgoing queue is told to stop accepting
                        // messages before this thread exits, because no other thread drains it.
                        m_PluginToBrokerCommandQueue.m_StopQueuingMessages = true;
                        break;
                    }
                }
                catch (Exception e)
                {
                    Log.BrokerAgent.TraceError("ProcessMessagesFromPlugins exiting, EXCEPTION: {0}", e);
                    break;
                }
            }
            Log.BrokerAgent.TraceExit("PluginManager.ProcessMessagesFromPlugins");
        }

        /// <summary>
        /// IPluginManager.LoadPlugins implementation. Load all the plugins that are available
        /// in the plugins registry
        /// </summary>
        public void LoadPlugins()
        {
            Log.BrokerAgent.TraceEntry("PluginManager.LoadPlugins");

            //Use the plugin dlls from the current top level directory
            string pluginAssembliesPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Log.BrokerAgent.TraceInformation("PluginManager.LoadPlugins: Plugin assemblies path = {0}", pluginAssembliesPath);

            // Read from HKLM. A missing key loads nothing and leaves m_PluginsLoaded false.
            IRegistryKey pluginsKey = InformationManager.g_Registry.LocalMachine.OpenSubkey(PluginsRegKeyLocation);
            if (pluginsKey == null)
            {
                Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Unable to open or can't find Plugins registry key {0}", ((@"HKLM\")+(PluginsRegKeyLocation)));
            }
            else
            {
                // Plugins registry key exists, get the names of the subkeys under the parent plugins key.
                string[] subkeyNames = pluginsKey.GetSubkeyNames();
                // An empty key list also leaves m_PluginsLoaded false and starts no worker thread.
                if (subkeyNames.Length == 0)
                {
                    Log.BrokerAgent.TraceInformation("PluginManager.LoadPlugins: No plugins available to load under reg key {0}", ((@"HKLM\")+(PluginsRegKeyLocation)));
                }
                else
                {
                    //Load assemblies from the plugin assemblies path to not depend on DLL search order
                    try
                    {
                        // The handler is attached only while plugins are loading and is removed in
                        // the finally below. Assemblies resolved later at run time do not go
                        // through AppDomain_AssemblyResolve.
                        AppDomain.CurrentDomain.AssemblyResolve += AppDomain_AssemblyResolve;

                        var numValidPlugins = 0;
                        foreach (var pKeyName in subkeyNames)
                        {
                            // Dispose sets this flag from another thread. It is checked only
                            // between registry keys, so a plugin already being loaded finishes
                            // loading.
                            if (m_PluginManagerTerminating)
                            {
                                // If the plugin manager is terminating, stop loading any more plugins.
                                break;
                            }

                            IRegistryKey pluginNameKey = pluginsKey.OpenSubkey(pKeyName);
                            string assemblyName;
                            string assemblyExtension;

                            // Each plugin key needs AssemblyName, ClassName, Active,
                            // NeedCommandQueues and ReceivesNotifications. A missing required
                            // value skips only this plugin. Capabilities and ServiceTypeName are
                            // optional.
                            var assemblyNameObj = pluginNameKey.GetValue("AssemblyName");
                            if (assemblyNameObj == null)
                            {
                                Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Plugin key {0} doesn't contain AssemblyName value, ignoring the plugin", pKeyName);
                                continue;
                            }
                            assemblyName = Convert.ToString(assemblyNameObj, CultureInfo.InvariantCulture);

                            //Assembly name CAN contain the extension of the assembly but we need the assembly name and extension separately,
                            //Ex: AssemblyName = MyPlugin.exe, need AssemblyName = MyPlugin, Extension = .exe
                            try
                            {
                                // For example, "MyPlugin.exe" gives extension ".exe" and name
                                // "MyPlugin". "MyPlugin" gives an empty extension and leaves the
                                // name unchanged.
                                assemblyExtension = Path.GetExtension(assemblyName);
                                Log.BrokerAgent.TraceInformation("PluginManager.LoadPlugins: Plugin extension = {0}", assemblyExtension);
                                assemblyName = Path.GetFileNameWithoutExtension(assemblyName);
                            }
                            catch (ArgumentException)
                            {
                                // Rejected path characters skip this plugin only; the loop
                                // continues with the next key.
                                Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Plugin assembly name {0} contains invalid character(s)", assemblyName);
                                continue;
                            }

                            var classNameObj = pluginNameKey.GetValue("ClassName");
                            if (classNameObj == null)
                            {
                                Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Plugin key {0} doesn't contain ClassName value, ignoring the plugin", pKeyName);
                                continue;
                            }
                            string className = Convert.ToString(classNameObj, CultureInfo.InvariantCulture);

                            var activeObj = pluginNameKey.GetValue("Active");
                            if (activeObj == null)
                            {
                                Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Plugin key {0} doesn't contain Active value, ignoring the plugin", pKeyName);
                                continue;
                            }
                            bool active;
                            try
                            {
                                // Convert.ToBoolean accepts "True" or "False" in any case for
                                // strings, and nonzero or zero for numbers. A DWORD 1 means true,
                                // while a string "1" throws FormatException and the plugin is
                                // skipped.
                                active = Convert.ToBoolean(activeObj, CultureInfo.InvariantCulture);
                            }
                            catch (FormatException)
                            {
                                Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Plugin key {0}'s Active value not in the correct format, ignoring the plugin",
                                               pKeyName);
                                continue;
                            }
                            catch (InvalidCastException)
                            {
                                Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Unable to cast the plugin key {0}'s Active value to boolean, ignoring the plugin",
                                               pKeyName);
                                continue;
                            }

                            // Active is checked before the remaining values, so an inactive plugin
                            // key needs nothing beyond AssemblyName, ClassName and Active.
                            if (!active)
                            {
                                Log.BrokerAgent.TraceInformation("PluginManager.LoadPlugins: Plugin {0} inactive, not loading it", pKeyName);
                                continue;
                            }

                            var needCmdQueuesObj = pluginNameKey.GetValue("NeedCommandQueues");
                            if (needCmdQueuesObj == null)
                            {
                                Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Plugin key {0} doesn't contain NeedCommandQueues value, ignoring the plugin", pKeyName);
                                continue;
                            }
                            bool needCommandQueues;
                            try
                            {
                                // Same conversion rules as Active.
                                needCommandQueues = Convert.ToBoolean(needCmdQueuesObj, CultureInfo.InvariantCulture);
                            }
                            catch (FormatException)
                            {
                                Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Plugin key {0}'s NeedCommandQueues value not in the correct format, ignoring the plugin",
                                               pKeyName);
                                continue;
                            }
                            catch (InvalidCastException)
                            {
                                Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Unable to cast the plugin key {0}'s NeedCommandQueues value to boolean, ignoring the plugin",
                                               pKeyName);
                                continue;
                            }

                            string pluginCapabilities = "";
                            var capabilitiesObj = pluginNameKey.GetValue("Capabilities");
                            if (capabilitiesObj == null)
                            {
                                Log.BrokerAgent.TraceInformation("PluginManager.LoadPlugins: Plugin key {0} doesn't contain Capabilities value, continuing", pKeyName);
                            }
                            else
                            {
                                // Kept as one string here. It is split into separate capabilities
                                // only after all plugins are loaded.
                                pluginCapabilities = Convert.ToString(capabilitiesObj, CultureInfo.InvariantCulture);
                                Log.BrokerAgent.TraceInformation("PluginManager.LoadPlugins: Plugin key {0}, Capabilities: {1}", pKeyName, pluginCapabilities);
                            }

                            var receivesNotificationsObj = pluginNameKey.GetValue("ReceivesNotifications");
                            if (receivesNotificationsObj == null)
                            {
                                Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Plugin key {0} doesn't contain ReceivesNotifications value, ignoring the plugin", pKeyName);
                                continue;
                            }
                            bool notifyPlugin;
                            try
                            {
                                // Same conversion rules as Active.
                                notifyPlugin = Convert.ToBoolean(receivesNotificationsObj, CultureInfo.InvariantCulture);
                            }
                            catch (FormatException)
                            {
                                Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Plugin key {0}'s ReceivesNotifications value not in the correct format, ignoring the plugin",
                                               pKeyName);
                                continue;
                            }
                            catch (InvalidCastException)
                            {
                                Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Unable to cast the plugin key {0}'s ReceivesNotifications value to boolean, ignoring the plugin",
                                               pKeyName);
                                continue;
                            }

                            // The as-cast turns a non-string value into null. A missing, empty or
                            // non-string ServiceTypeName therefore falls back to the assembly name
                            // without its extension.
                            var pluginServiceTypeName = pluginNameKey.GetValue("ServiceTypeName") as string;
                            if (string.IsNullOrEmpty(pluginServiceTypeName))
                            {
                                pluginServiceTypeName = assemblyName;
                            }

                            Log.BrokerAgent.TraceInformation("PluginManager.LoadPlugins: Before actual Plugin LOAD, pluginAssembliesPath = {0}", pluginAssembliesPath);

                            try
                            {
                                Log.BrokerAgent.TraceInformation("PluginManager.LoadPlugins: Point 1");
                                //Create a new plugin proxy object
                                PluginProxy cPlugin = new PluginProxy(m_InformationManager.VdaExecutionModeValue != 0)
                                {
                                    PluginAssemblyName = assemblyName,
                                    PluginAssemblyExtension = assemblyExtension,
                                    PluginClassName = className,
                                    PluginOutgoingCommandQueue = m_PluginToBrokerCommandQueue,
                                    PluginReceivesNotifications = notifyPlugin,
                                    PluginNeedsCommandQueues = needCommandQueues,
                                    //PluginServiceTypeName by default should be the assembly name
                                    PluginServiceTypeName = pluginServiceTypeName,
                                    PluginCapabilities = pluginCapabilities
                                };
                                Log.BrokerAgent.TraceInformation("PluginManager.LoadPlugins: Point 2");

                                // Verify the strong name signature of the plugin and load it.
                                string errorMessage = "";
                                // Only a plugin that loads and passes strong name verification is
                                // added to the maps and started.
                                if (cPlugin.LoadPluginAndVerifyStrongNameSignature(InformationManager.g_ActivatePlugin, pluginAssembliesPath, ref errorMessage))
                                {
                                    Log.BrokerAgent.TraceInformation("PluginManager.LoadPlugins: Plugin assembly loaded and strong name signature verified");
                                    //Add it to the list of plugins
                                    if (m_PluginsList.TryAdd(pKeyName.ToUpper(CultureInfo.InvariantCulture), cPlugin) && m_PluginAssemblyNameList.TryAdd(assemblyName.ToUpper(CultureInfo.InvariantCulture), cPlugin))
                                    {
                                        //Create a plugin thread for each plugin and startup that plugin
                                        Log.BrokerAgent.TraceInformation("PluginManager.LoadPlugins: Calling PluginProxy to start {0}'s thread", pKeyName);
                                        // Each plugin runs StartPlugin on its own thread, named
                                        // after the registry key. A Thread created this way is a
                                        // foreground thread.
                                        var cpluginThread = new Thread(cPlugin.StartPlugin) {Name = "Plugin: " + pKeyName};
                                        cpluginThread.Start();

                                        if (BrokerAgentLogging.IsEnabled)
                                        {
                                            BrokerAgentLogging.LogPluginLoaded(pKeyName, cPlugin.PluginAssemblyName);
                                        }
                                    }
                                    else
                                    {
                                        Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: A Plugin with the same name ({0}) or assembly name ({1}) already exists, can't load plugin", pKeyName, assemblyName);
                                    }

                                    // The count includes verified plugins that were rejected as
                                    // duplicates. The worker threads below therefore start
                                    // whenever at least one plugin passed verification.
                                    numValidPlugins++;
                                }
                                else
                                {
                                    Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Plugin {0} failed to load or doesn't have a valid strong name signature, errorMessage = {1}", pKeyName, errorMessage);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Creation of appdomain of plugin failed with an exception \"{0}\", stack trace = \"{1}\" ", ex.Message, ex.StackTrace);
                                Log.BrokerAgent.TraceError("PluginManager.LoadPlugins: Inner Exception: {0}", ex.InnerException);
                            }
                        }

                        // With no valid plugin, m_PluginsLoaded stays false and no worker thread
                        // starts. Every Notify and queue method then returns early, and Dispose
                        // skips the joins for the null threads.
                        if (numValidPlugins == 0)
                        {
                            Log.BrokerAgent.TraceInformation("PluginManager.LoadPlugins: No plugins loaded successfully");
                        }
                        else
                        {
                            // Set the m_PluginsLoaded to be true as plugins have loaded successfully
                            m_PluginsLoaded = true;
                            //Start a message thread for delivering messages to plugins
                            m_DeliverMessagesToPluginsThread = new Thread(DeliverMessagesToPlugins);
                            m_DeliverMessagesToPluginsThread.Start();
                            //Start a notification thread for delivering notifications to plugins
                            m_DeliverNotificationsToPluginsThread = new Thread(DeliverNotificationsToPlugins);
                            m_DeliverNotificationsToPluginsThread.Start();
                            //Start a outgoing command queue thread to receive message from plugins
                            m_ProcessMessagesFromPluginsThread = new Thread(ProcessMessagesFromPlugins);
                            m_ProcessMessagesFromPluginsThread.Start();
                        }
                    }
                    finally
                    {
                        // Removed even when loading throws, so the handler never stays attached
                        // beyond this method.
                        AppDomain.CurrentDomain.AssemblyResolve -= AppDomain_AssemblyResolve;
                    }
                }
            }

            //Retrieve the plugin capabilities across all plugins
            foreach (var p in m_PluginsList.Select(pair => pair.Value))
            {
                if (p.Initialized)
                {
                    foreach (var c in p.PluginCapabilities.Split(' '))
                    {
                        if (!String.IsNullOrEmpty(c))
                        {
                            m_PluginCapabilities.Add(c);
                            Log.BrokerAgent.TraceInformation("PluginManager.LoadPlugins: Plugin: {0}, Capability: {1}", p.PluginAssemblyName, c);
                        }
                    }
                }
            }
            Log.BrokerAgent.TraceExit("PluginManager.LoadPlugins");
        }

        /// <summary>
        /// ThreadStatic gives each thread its own guard. The nested Assembly.Load calls below can
        /// raise AssemblyResolve again on the same thread, and this flag ends that second round.
        /// </summary>
        [ThreadStatic]
        private static bool inAppDomainAssemblyResolve;

        private static Assembly AppDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Special case - allow Broker Server to pick the resource assemblies based on language settings.
            if (args.Name.Contains(".resources, "))
            {
                return null;
            }

            if (inAppDomainAssemblyResolve)
            {
                // Prevent infinite recursion
                return null;
            }

            var requestedAssembly = new AssemblyName(args.Name);

            // Prevent some infinite recursion here too...
            if (requestedAssembly.Version == null)
            {
                return null;
            }

            // Remember version number
            Version requestedVersion = requestedAssembly.Version;

            if (requestedVersion != null)
            {
                // With the version cleared, Assembly.Load binds to whatever version normal probing
                // finds instead of the exact one requested.
                requestedAssembly.Version = null;
            }

            Assembly assembly;

            // Prevent infinite recursion
            inAppDomainAssemblyResolve = true;
            try
            {
                // Try loading the highest version that exists
                assembly = Assembly.Load(requestedAssembly);
            }
            finally
            {
                inAppDomainAssemblyResolve = false;
            }

            // Get the version of the loaded assembly
            var loadedAssembly = new AssemblyName(assembly.FullName);

            // If the loaded version is older than the requested one, load the requested version explicitly
            if (loadedAssembly.Version < requestedVersion)
            {
                inAppDomainAssemblyResolve = true;
                try
                {
                    // Try loading the required version explicitly
                    assembly = Assembly.Load(args.Name);
                }
                catch (Exception ex)
                {
                    throw new FileLoadException(string.Format(CultureInfo.CurrentCulture, "Minimum version needed: {0}. Available version: {1}",
                                                                                requestedVersion, loadedAssembly.Version), ex);
                }
                finally
                {
                    inAppDomainAssemblyResolve = false;
                }
            }

            return assembly;
        }

        /// <summary>
        /// IPluginManager.Capabilities implementation
        /// </summary>
        public IList<string> Capabilities
        {
            // This is the live list filled by LoadPlugins, not a copy. It stays empty until
            // loading completes.
            get { return m_PluginCapabilities; }
        }

        /// <summary>
        /// IPluginManager.QueueMessageToPlugin implementation. This method de-serializes the byte payload
        /// into a string and queues a PluginCommandQueueMessage for a thread to pick up and deliver it
        /// to plugins asynchronously.
        /// </summary>
        /// <param name="plugin">Target plugin assembly name for the message.</param>
        /// <param name="commandName">Message name</param>
        /// <param name="payload">Serialized payload to be sent in the message.</param>
        /// <returns>Success or failure result code.</returns>
        /// <remarks>The payload byte array is a compressed, serialized JSON string which is unzipped to get
        /// the string back. The message is enqueued under a lock and the message delivery thread is signalled
        /// to deliver it to the intended plugin.</remarks>
        public bool QueueMessageToPlugin(string plugin, string commandName, byte[] payload)
        {
            Log.BrokerAgent.TraceEntry("PluginManager.QueueMessageToPlugin");
            var queued = false;
            // m_CbpVersion is recorded only by RegistrationEventHandler on a soft or hard
            // registration. Until then it holds UnInitialized, and the message is traced and
            // ignored.
            if (m_CbpVersion < CbpVersion.HcVersion)
            {
                Log.BrokerAgent.TraceError("PluginManager.QueueMessageToPlugin: Method invoked for CBP version {0}, message ignored", m_CbpVersion);
            }
            else
            {
                if (!m_PluginsLoaded)
                {
                    Log.BrokerAgent.TraceError("PluginManager.QueueMessageToPlugin: Plugins not loaded yet or no plugins available to load, cannot deliver message to plugin");
                    return false;
                }
                if (m_PluginMessagesQueue == null)
                {
                    Log.BrokerAgent.TraceError("PluginManager.QueueMessageToPlugin: Plugin messages queue not initialized yet");
                    return false;
                }
                // The payload is a compressed JSON string. A null or empty unzipped result queues
                // nothing.
                string jsonMessage = AgentSupportMethods.UnzipBytePayloadToString(payload);

                if (!String.IsNullOrEmpty(jsonMessage))
                {
                    // Shared with DeliverMessagesToPlugins, so enqueue and Set here cannot
                    // interleave with its drain and Reset.
                    lock (m_PluginMessagesQueue)
                    {
                        if (m_StopQueuingMessages)
                        {
                            Log.BrokerAgent.TraceError("PluginManager.QueueMessageToPlugin: PluginManager's message queue not active, cannot queue message");
                        }
                        else
                        {
                            try
                            {
                                // The target is stored as given. It is matched case-insensitively
                                // only when the delivery thread looks it up.
                                var cmdQueueMsg = new PluginCommandQueueMessage(commandName, jsonMessage);

                                var pluginMsg = new PluginMessage(plugin, cmdQueueMsg);

                                m_PluginMessagesQueue.Enqueue(pluginMsg);
                                queued = true;

                                //Signal new message input to the message delivery thread
                                if (!m_NewMessageEvent.SafeWaitHandle.IsClosed)
                                {
                                    m_NewMessageEvent.Set();
                                }
                                else
                                {
                                    Log.BrokerAgent.TraceError("PluginManager.QueueMessageToPlugin: m_NewMessageEvent already closed, unable to set event");
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.BrokerAgent.TraceError("PluginManager.NotifyRegistrationEvent exception: {0}", ex);
                            }
                        }
                    }
                }
            }
            Log.BrokerAgent.TraceExit("PluginManager.QueueMessageToPlugin");
            return queued;
        }

        /// <summary>
        /// IPluginManager.NotifyRegistrationEvent implementation. This method queues the notification
        /// and triggers an event for the plugin message delivery thread to pick and deliver to all plugins.
        /// </summary>
        /// <param name="regEvent">Registration event information obtained from registration notification</param>
        /// <param name="cbpVer">CBP version in use, passed via registration notification.</param>
        public void NotifyRegistrationEvent(RegistrationEvent regEvent, CbpVersion cbpVer)
        {
            // Registration events have no CBP version gate, unlike the other notifications. They
            // reach plugins even before a version is recorded, but they still require loaded
            // plugins.
            Log.BrokerAgent.TraceEntry("PluginManager.NotifyRegistrationEvent");
            if (!m_PluginsLoaded)
            {
                Log.BrokerAgent.TraceError("PluginManager.NotifyRegistrationEvent: Plugins not loaded yet or no plugins available to load, cannot deliver notification to plugin");
                return;
            }
            if (m_PluginNotificationsQueue == null)
            {
                Log.BrokerAgent.TraceError("PluginManager.NotifyRegistrationEvent: Plugin notifications queue not initialized yet");
                return;
            }

            // Enqueue and Set must stay inside this lock; DeliverNotificationsToPlugins relies on
            // it when it resets the event.
            lock (m_PluginNotificationsQueue)
            {
                try
                {
                    // Delivered to all plugins at once, with no per-plugin target.
                    var regNotify = new RegistrationEventEntry(regEvent);

                    m_PluginNotificationsQueue.Enqueue(regNotify);

                    //Signal new notification input to the notification delivery thread
                    if (!m_NewNotificationEvent.SafeWaitHandle.IsClosed)
                    {
                        m_NewNotificationEvent.Set();
                    }
                    else
                    {
                        Log.BrokerAgent.TraceError("PluginManager.NotifyRegistrationEvent: m_NewNotificationEvent already closed, unable to set event");
                    }
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("PluginManager.NotifyRegistrationEvent exception: {0}", ex);
                }
            }
            Log.BrokerAgent.TraceExit("PluginManager.NotifyRegistrationEvent");
        }

        /// <summary>
        /// IPluginManager.NotifyConnectEvent implementation. This method queues the notification
        /// and triggers an event for the plugin message delivery thread to pick and deliver to all plugins.
        /// </summary>
        /// <param name="agentProtocol"></param>
        public void NotifyConnectEvent(AgentProtocol agentProtocol)
        {
            Log.BrokerAgent.TraceEntry("PluginManager.NotifyConnectEvent");
            if (m_CbpVersion < CbpVersion.HcVersion)
            {
                Log.BrokerAgent.TraceInformation("PluginManager.NotifyConnectEvent: CBP version ({0}) not supported, ignoring notification", m_CbpVersion);
            }
            else
            {
                if (!m_PluginsLoaded)
                {
                    Log.BrokerAgent.TraceError("PluginManager.NotifyConnectEvent: Plugins not loaded yet or no plugins available to load, cannot deliver notification to plugin");
                    return;
                }
                if (m_PluginNotificationsQueue == null)
                {
                    Log.BrokerAgent.TraceError("PluginManager.NotifyConnectEvent: Plugin notifications queue not initialized yet");
                    return;
                }
                lock (m_PluginNotificationsQueue)
                {
                    try
                    {
                        var connNotify = new ConnectEventEntry(agentProtocol);

                        m_PluginNotificationsQueue.Enqueue(connNotify);

                        //Signal new notification input to the notification delivery thread
                        if (!m_NewNotificationEvent.SafeWaitHandle.IsClosed)
                        {
                            m_NewNotificationEvent.Set();
                        }
                        else
                        {
                            Log.BrokerAgent.TraceError("PluginManager.NotifyConnectEvent: m_NewNotificationEvent already closed, unable to set event");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.BrokerAgent.TraceError("PluginManager.NotifyConnectEvent exception: {0}",ex);
                    }
                }
            }
            Log.BrokerAgent.TraceEntry("PluginManager.NotifyConnectEvent");
        }

        /// <summary>
        /// IPluginManager.NotifySessionEvent implementation. This method queues the notification
        /// and triggers an event for the plugin message delivery thread to pick and deliver to all plugins.
        /// </summary>
        /// <param name="sessionKey">Session key for which the notification needs to be delivered</param>
        /// <param name="sessionEventType">Type of session event e.g., Logon, Disconnect, PreLogoff,
        ///  LogonComplete, Terminate</param>
        /// <param name="reasonCode"></param>
        public void NotifySessionEvent(Guid sessionKey, AgentSessionEvent sessionEventType, TerminateReasonCode reasonCode)
        {
            Log.BrokerAgent.TraceEntry("PluginManager.NotifySessionEvent({0})", sessionKey);
            if (m_CbpVersion < CbpVersion.HcVersion)
            {
                Log.BrokerAgent.TraceInformation("PluginManager.NotifySessionEvent({0}): CBP version ({1}) not supported, ignoring notification", sessionKey, m_CbpVersion);
            }
            else
            {
                if (!m_PluginsLoaded)
                {
                    Log.BrokerAgent.TraceError("PluginManager.NotifySessionEvent({0}): Plugins not loaded yet  or no plugins available to load, cannot deliver notification to plugin", sessionKey);
                    return;
                }
                if (m_PluginNotificationsQueue == null)
                {
                    Log.BrokerAgent.TraceError("PluginManager.NotifySessionEvent({0}): Plugin notifications queue not initialized yet", sessionKey);
                    return;
                }
                lock (m_PluginNotificationsQueue)
                {
                    try
                    {
                        var sesNotify = new SessionEventEntry(sessionKey, sessionEventType, reasonCode);

                        m_PluginNotificationsQueue.Enqueue(sesNotify);

                        //Signal new notification input to the notification delivery thread
                        if (!m_NewNotificationEvent.SafeWaitHandle.IsClosed)
                        {
                            m_NewNotificationEvent.Set();
                        }
                        else
                        {
                            Log.BrokerAgent.TraceError("PluginManager.NotifySessionEvent({0}): m_NewNotificationEvent already closed, unable to set event", sessionKey);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.BrokerAgent.TraceError("PluginManager.NotifySessionEvent({0}): Exception: {1}", sessionKey, ex);
                    }
                }
            }
            Log.BrokerAgent.TraceExit("PluginManager.NotifySessionEvent");
        }

        /// <summary>
        /// IPluginManager.NotifyAppEvent implemenation. This method queues the notification
        /// and triggers an event for the plugin notification delivery thread to pick and
        /// deliver to all plugins.
        /// </summary>
        /// <param name="sessionKey">Session key for which the notification needs to be delivered</param>
        /// <param name="appEventType">Broker agent integration app event type e.g., AppLaunch, AppKill</param>
        /// <param name="browserName">Browser name of the application</param>
        /// <param name="appType"></param>
        public void NotifyAppEvent(Guid sessionKey, AgentAppEvent appEventType, string browserName, CbpResourceType appType)
        {
            Log.BrokerAgent.TraceEntry("PluginManager.NotifyAppEvent({0})", sessionKey);
            if (m_CbpVersion < CbpVersion.HcVersion)
            {
                Log.BrokerAgent.TraceInformation("PluginManager.NotifyAppEvent({0}): CBP version ({1}) not supported, ignoring notification", sessionKey, m_CbpVersion);
            }
            else
            {
                if (!m_PluginsLoaded)
                {
                    Log.BrokerAgent.TraceError("PluginManager.NotifyAppEvent({0}): Plugins not loaded yet or no plugins available to load, cannot deliver notification to plugin", sessionKey);
                    return;
                }
                if (m_PluginNotificationsQueue == null)
                {
                    Log.BrokerAgent.TraceError("PluginManager.NotifyAppEvent({0}): Plugin notifications queue not initialized yet", sessionKey);
                    return;
                }
                lock (m_PluginNotificationsQueue)
                {
                    try
                    {
                        var appNotify = new AppEventEntry(sessionKey, appEventType, browserName, appType);

                        m_PluginNotificationsQueue.Enqueue(appNotify);

                        //Signal new notification input to the notification delivery thread
                        if (!m_NewNotificationEvent.SafeWaitHandle.IsClosed)
                        {
                            m_NewNotificationEvent.Set();
                        }
                        else
                        {
                            Log.BrokerAgent.TraceError("PluginManager.NotifyAppEvent({0}): m_NewNotificationEvent already closed, unable to set event", sessionKey);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.BrokerAgent.TraceError("PluginManager.NotifyAppEvent({0}): Exception: {1}", sessionKey, ex);
                    }
                }
            }
            Log.BrokerAgent.TraceExit("PluginManager.NotifyAppEvent");
        }

        /// <summary>
        /// IPluginManager.NotifyPrepareSessionEvent implementation. This method queues the notification
        /// and triggers an event for the plugin notification delivery thread to pick and deliver to
        /// all plugins.
        /// </summary>
        /// <param name="sessionKey">Session key for which prepare session event is to be notified to the plugin</param>
        /// <param name="isReconnect">Flag to indicate if prepare session was for re-connection</param>
        /// <param name="domain">Domain of the top level user for the agent session</param>
        /// <param name="username">User name of the top level user for the agent session</param>
        /// <param name="launchToken">Launch ticket for the agent session</param>
        /// <param name="success">Flag to indicate if all eligible plugins on the session returned success on hook function</param>
        public void NotifyPrepareSessionEvent(Guid sessionKey, bool isReconnect, string domain, string username, string launchToken, bool success)
        {
            Log.BrokerAgent.TraceEntry("PluginManager.NotifyPrepareSessionEvent({0})", sessionKey);
            if (m_CbpVersion < CbpVersion.HcVersion)
            {
                Log.BrokerAgent.TraceInformation("PluginManager.NotifyPrepareSessionEvent({0}): CBP version ({1}) not supported, ignoring notification", sessionKey, m_CbpVersion);
            }
            else
            {
                if (!m_PluginsLoaded)
                {
                    Log.BrokerAgent.TraceError("PluginManager.NotifyPrepareSessionEvent({0}): Plugins not loaded yet  or no plugins available to load, cannot deliver notification to plugin", sessionKey);
                    return;
                }
                if (m_PluginNotificationsQueue == null)
                {
                    Log.BrokerAgent.TraceError("PluginManager.NotifyPrepareSessionEvent({0}): Plugin notifications queue not initialized yet", sessionKey);
                    return;
                }
                lock (m_PluginNotificationsQueue)
                {
                    try
                    {
                        var prepSessionNotify = new PrepareSessionEventEntry(sessionKey, isReconnect, domain, username, launchToken, success);

                        m_PluginNotificationsQueue.Enqueue(prepSessionNotify);

                        //Signal new notification input to the notification delivery thread
                        if (!m_NewNotificationEvent.SafeWaitHandle.IsClosed)
                        {
                            m_NewNotificationEvent.Set();
                        }
                        else
                        {
                            Log.BrokerAgent.TraceError("PluginManager.NotifyPrepareSessionEvent({0}): m_NewNotificationEvent already closed, unable to set event", sessionKey);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.BrokerAgent.TraceError("PluginManager.NotifyPrepareSessionEvent({0}): Exception: {1}", sessionKey, ex);
                    }
                }
            }
            Log.BrokerAgent.TraceExit("PluginManager.NotifyPrepareSessionEvent");
        }

        /// <summary>
        /// IPluginManager.NotifyValidateSessionEvent implementation. This method queues the notification
        /// and triggers an event for the plugin notification delivery thread to pick and deliver to
        /// all plugins.
        /// </summary>
        /// <param name="sessionKey">Session key for which prepare session event is to be notified to the
        /// plugin</param>
        /// <param name="isValidated">Validate ticket exchange result code for validate session operation</param>
        /// <param name="validationResponseTimeStamp">Time stamp of the validation response</param>
        /// <param name="isReconnect">Flag that indicates whether the prepare call from CBP was for
        /// reconnection or a new session</param>
        public void NotifyValidateSessionEvent(Guid sessionKey, ValidateTicketExchangeResult isValidated, DateTime validationResponseTimeStamp, bool isReconnect)
        {
            Log.BrokerAgent.TraceEntry("PluginManager.NotifyValidateSessionEvent({0})", sessionKey);
            if (m_CbpVersion < CbpVersion.HcVersion)
            {
                Log.BrokerAgent.TraceInformation("PluginManager.NotifyValidateSessionEvent({0}): CBP version ({1}) not supported, ignoring notification", sessionKey, m_CbpVersion);
            }
            else
            {
                if (!m_PluginsLoaded)
                {
                    Log.BrokerAgent.TraceError("PluginManager.NotifyValidateSessionEvent({0}): Plugins not loaded yet  or no plugins available to load, cannot deliver notification to plugin", sessionKey);
                    return;
                }
                if (m_PluginNotificationsQueue == null)
                {
                    Log.BrokerAgent.TraceError("PluginManager.NotifyValidateSessionEvent({0}): Plugin notifications queue not initialized yet", sessionKey);
                    return;
                }
                lock (m_PluginNotificationsQueue)
                {
                    try
                    {
                        var valSessionNotify = new ValidateSessionEventEntry(sessionKey, isValidated, validationResponseTimeStamp, isReconnect);

                        m_PluginNotificationsQueue.Enqueue(valSessionNotify);

                        //Signal new notification input to the notification delivery thread
                        if (!m_NewNotificationEvent.SafeWaitHandle.IsClosed)
                        {
                            m_NewNotificationEvent.Set();
                        }
                        else
                        {
                            Log.BrokerAgent.TraceError("PluginManager.NotifyValidateSessionEvent({0}): m_NewNotificationEvent already closed, unable to set event", sessionKey);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.BrokerAgent.TraceError("PluginManager.NotifyValidateSessionEvent({0}): exception: {1}", sessionKey, ex);
                    }
                }
            }
            Log.BrokerAgent.TraceExit("PluginManager.NotifyValidateSessionEvent");
        }

        public SynchronousMessageResponseList CallPluginSynchronousMethod(string targetPlugin, SynchronousMessageList synchronousMessageList)
        {
            // Created first so every non-throwing path returns a list. Only null arguments throw.
            // Each other rejection returns a single CommunicationFailure entry.
            var messageResponseList = new SynchronousMessageResponseList {ResponseList = new List<SynchronousMessageResponse>()};

            Log.BrokerAgent.TraceEntry("PluginManager.CallPluginSynchronousMethod");
            if (targetPlugin == null)
            {
                Log.BrokerAgent.TraceError("PluginManager.CallPluginSynchronousMethod: targetPlugin argument null");
                throw new ArgumentNullException("targetPlugin");
            }

            if (synchronousMessageList == null)
            {
                Log.BrokerAgent.TraceError("PluginManager.CallPluginSynchronousMethod: messageList argument null");
                throw new ArgumentNullException("synchronousMessageList");
            }

            if (m_CbpVersion < CbpVersion.HcVersion)
            {
                Log.BrokerAgent.TraceError("PluginManager.CallPluginSynchronousMethod: Method invoked for CBP version {0}, message ignored", m_CbpVersion);
                messageResponseList.ResponseList.Add(new SynchronousMessageResponse
                {
                    Status = Obrotro.Fenvavel.Protocol.Cbp.SuccessStatus.CommunicationFailure,
                    ErrorMessage = "CBP version not v1.5"
                });
            }
            else
            {
                if (m_PluginsList == null)
                {
                    Log.BrokerAgent.TraceError("PluginManager.CallPluginSynchronousMethod: Plugins list not initialized yet");
                    messageResponseList.ResponseList.Add(new SynchronousMessageResponse
                    {
                        Status = Obrotro.Fenvavel.Protocol.Cbp.SuccessStatus.CommunicationFailure,
                        ErrorMessage = "Plugins list not initialized yet"
                    });
                }
                else
                {
                    if (!m_PluginsLoaded)
                    {
                        Log.BrokerAgent.TraceError("PluginManager.CallPluginSynchronousMethod: Plugins not loaded yet or no plugins available to load, cannot call synchronous method on plugin");
                        messageResponseList.ResponseList.Add(new SynchronousMessageResponse
                        {
                            Status = Obrotro.Fenvavel.Protocol.Cbp.SuccessStatus.CommunicationFailure,
                            ErrorMessage = "No plugins available or loaded yet"
                        });
                    }
                    else
                    {
                        var pluginSyncMessageList = new PluginSynchronousMessageList();
                        foreach (var syncMsg in synchronousMessageList.MessageList)
                        {
                            // Payloads are unzipped before the target lookup and outside the try
                            // below, so an unzip error reaches the caller as an exception.
                            var psMsg = new PluginSynchronousMessage(syncMsg.CommandName, AgentSupportMethods.UnzipBytePayloadFromByte(syncMsg.GZippedMessage));
                            pluginSyncMessageList.MessageList.Add(psMsg);
                        }
                        PluginProxy pluginProxy;
                        // Looked up by registry key name in m_PluginsList, as queued messages are,
                        // not by assembly name. PlugInFaulted is not consulted on this path.
                        if (m_PluginsList.TryGetValue(targetPlugin.ToUpper(CultureInfo.InvariantCulture), out pluginProxy))
                        {
                            try
                            {
                                // Runs on the caller's thread and bypasses the message queue and
                                // its delivery thread, so the caller waits for the plugin.
                                var pluginMsgResponses = pluginProxy.CallPluginSynchronousMethod(pluginSyncMessageList);
                                foreach (var psMsgRsp in pluginMsgResponses.ResponseList)
                                {
                                    var syncMsgRsp = new SynchronousMessageResponse();
                                    // Statuses map one to one, and any unknown status becomes
                                    // Failure.
                                    switch (psMsgRsp.Status)
                                    {
                                        case PluginSynchronousMessageSuccessStatus.Failure:
                                            syncMsgRsp.Status = Obrotro.Fenvavel.Protocol.Cbp.SuccessStatus.Fail;
                                            break;
                                        case PluginSynchronousMessageSuccessStatus.CommunicationFailure:
                                            syncMsgRsp.Status = Obrotro.Fenvavel.Protocol.Cbp.SuccessStatus.CommunicationFailure;
                                            break;
                                        case PluginSynchronousMessageSuccessStatus.Success:
                                            syncMsgRsp.Status = Obrotro.Fenvavel.Protocol.Cbp.SuccessStatus.Ok;
                                            break;
                                        default:
                                            syncMsgRsp.Status = Obrotro.Fenvavel.Protocol.Cbp.SuccessStatus.Fail;
                                            break;
                                    }
                                    syncMsgRsp.ErrorMessage = psMsgRsp.ErrorMessage;
                                    // Each response payload is compressed again before it goes
                                    // back to the broker.
                                    syncMsgRsp.GZippedMessage = AgentSupportMethods.ZipBytePayloadToByte(psMsgRsp.Message);
                                    messageResponseList.ResponseList.Add(syncMsgRsp);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.BrokerAgent.TraceError("PluginManager.CallPluginSynchronousMethod: Failed to call synchronous method on plugin {0}", e);
                                // Entries added before the exception stay in the list, followed by
                                // this one CommunicationFailure entry.
                                messageResponseList.ResponseList.Add(new SynchronousMessageResponse
                                {
                                    Status = Obrotro.Fenvavel.Protocol.Cbp.SuccessStatus.CommunicationFailure,
                                    ErrorMessage = "Synchronous call on plugin failed with exception: " + e.Message
                                });
                            }
                        }
                        else
                        {
                            Log.BrokerAgent.TraceError("PluginManager.CallPluginSynchronousMethod: Target Plugin {0} not found", targetPlugin);
                            messageResponseList.ResponseList.Add(new SynchronousMessageResponse
                            {
                                Status = Obrotro.Fenvavel.Protocol.Cbp.SuccessStatus.CommunicationFailure,
                                ErrorMessage = "Target Plugin " + targetPlugin + " not found"
                            });
                        }
                    }
                }
            }
            Log.BrokerAgent.TraceExit("PluginManager.CallPluginSynchronousMethod");
            return messageResponseList;
        }

        /// <summary>
        /// Tracing method to trace active loaded plugin information
        /// </summary>
        public void LogPlugins()
        {
            Log.BrokerAgent.TraceEntry("PluginManager.LogPlugins");
            if (m_CbpVersion < CbpVersion.HcVersion)
            {
                Log.BrokerAgent.TraceInformation("PluginManager.LogPlugins: CBP version ({0}) not supported, no plugins to log", m_CbpVersion);
            }
            else
            {
                // m_Lock is taken only here in this class.
                lock (m_Lock)
                {
                    Log.BrokerAgentDebug.TraceInformation("Tracing Plugin Manager");
                    Log.BrokerAgentDebug.TraceInformation("{0} plugins loaded", m_PluginsList.Count);
                    try
                    {
                        foreach (var pPair in m_PluginsList)
                        {
                            var pKeyName = pPair.Key;
                            PluginProxy plugin = pPair.Value;

                            Log.BrokerAgentDebug.TraceInformation("Plugin: {0}, assembly: {1}, class name: {2}",
                                                                  pKeyName, plugin.PluginAssemblyName, plugin.PluginClassName);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.BrokerAgent.TraceError("PluginManager.LogPlugins: Failed to log plugin details because attempt  to access the plugin proxy object {0}", e);
                    }
                }
            }
            Log.BrokerAgent.TraceExit("PluginManager.LogPlugins");
        }

        /// <summary>
        /// Destructor. For cleanup in cases where Dispose method is not explictly called to free up unmanaged resources.
        /// </summary>
        ~PluginManager()
        {
            // Passes false, so only the trace runs here. Events, threads and plugins are released
            // only through Dispose().
            Dispose(false);
        }

        /// <summary>
        /// Dispose the PluginManager. This will internally call to dispose all the loaded plugins too.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protected overloaded method for IDisposable pattern implementation. This function does the actual work of cleanup up
        /// all the objects used by the PluginManager object.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            Log.BrokerAgent.TraceEntry("PluginManager.Dispose");
            if (disposing)
            {
                // Repeat calls return early, so events are not closed twice.
                if (m_Disposed)
                {
                    return;
                }

                m_Disposed = true;

                // Set first, so a LoadPlugins still running on another thread stops at its next
                // registry key.
                m_PluginManagerTerminating = true;
                //Get rid of the outgoing command queue objects
                m_PluginToBrokerCommandQueue.Dispose();

                //Signal the worker threads to terminate
                m_TerminateEvent.Set();

                //Join the earlier threads
                if (m_ProcessMessagesFromPluginsThread != null)
                {
                    // Joined before m_TerminateEvent is closed, because these threads wait on it.
                    m_ProcessMessagesFromPluginsThread.Join();
                }
                if (m_DeliverMessagesToPluginsThread != null)
                {
                    m_DeliverMessagesToPluginsThread.Join();
                }
                if (m_DeliverNotificationsToPluginsThread != null)
                {
                    m_DeliverNotificationsToPluginsThread.Join();
                }

                //Close the terminate event now that the joined threads are gone
                m_TerminateEvent.Close();

                //Shutdown the notification thread
                m_NewNotificationEvent.Set();
                // Closed after Set. The Notify and queue methods check IsClosed before calling
                // Set, and the delivery threads check it before Reset.
                m_NewNotificationEvent.Close();

                //Shutdown the message thread
                m_NewMessageEvent.Set();
                m_NewMessageEvent.Close();

                // Ensure all the plugins are stopped and disposed gracefully
                foreach (var plugin in m_PluginsList.Select(pair => pair.Value))
                {
                    try
                    {
                        plugin.StopPlugin();
                        plugin.Dispose();
                    }
                    catch (Exception e)
                    {
                        Log.BrokerAgent.TraceError("PluginManager.Dispose: Failed to dispose plugin proxy object {0}", e);
                    }
                }
            }
            Log.BrokerAgent.TraceExit("PluginManager.Dispose");
        }
    }
}
