/*
 * Runs the start, retry, suspend and shutdown cycle of the desktop agent service. The constructor
 * stores the injected platform services in static holders. ActualOnStart then builds an
 * InformationManager, attaches the subsystem managers to it and starts background threads. A
 * startup thread walks a BrokerAgentState machine through WCF service start, parent OU detection,
 * component start and the final started state, and it retries after a randomized delay whenever a
 * step throws. CleanUp disposes the managers in a required order, then signals the startup thread
 * through an AutoResetEvent and joins it. Finally it disposes the named-pipe servers and the OU
 * timer.
 */
using Obrotro.BrokerAgent.EventLog;
using Obrotro.Fenvavel.ADSupport;
using Obrotro.Fenvavel.BrokerAgent.Cde.Events;
using Obrotro.Fenvavel.BrokerAgent.EventLogManagement;
using Obrotro.Fenvavel.BrokerAgent.Pal.WebsocketKey;
using Obrotro.Fenvavel.BrokerAgent.Pal.LocalMappedAccount;
using Obrotro.Fenvavel.BrokerAgent.Pal.DataProtection;
using Obrotro.Fenvavel.BrokerAgent.CasEvents;
using Obrotro.Fenvavel.BrokerAgent.Pal.LdapSearch;
using Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter;
using Obrotro.Fenvavel.BrokerAgent.Pal.Plugin;
using Obrotro.Fenvavel.BrokerAgent.Pal.PolicyTrigger;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.Fenvavel.BrokerAgent.Pal.SessionIdKeyConversion;
using Obrotro.Fenvavel.BrokerAgent.WMI;
using Obrotro.Fenvavel.LegacyCbp;
using Obrotro.Fenvavel.Protocol;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.Fenvavel.ShortcutDiscovery;
using Obrotro.Diagnostics.Tracing;
using Obrotro.GroupPolicy.Accessors;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Diagnostics;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class BrokerAgent : IBrokerAgent
    {
        /// <summary>
        /// Legacy protocol handler, passed to the ControllerConnectionFactory that ActualOnStart
        /// creates.
        /// </summary>
        private readonly ILegacyCbp m_LegacyCbp;
        /// <summary>
        /// Kept so ActualOnStart can call InitializeStackControlCallback as its last startup step.
        /// </summary>
        private IIsacSettingsFactory m_IsacSettingsFactory;
        /// <summary>
        /// Starts the requested WCF services and returns the state reached, either
        /// SomeWcfServicesStarted or AllWcfServicesStarted, which the startup loop then acts on.
        /// </summary>
        public delegate BrokerAgentState StartWcfServices(IList<ServiceId> servicesToStart);

        /// <summary>
        /// Called on each startup pass while the state is NotStarted or SomeWcfServicesStarted,
        /// with every ServiceId value.
        /// </summary>
        private StartWcfServices m_StartWcfServices;
        /// <summary>
        /// Default passed to the registry read of WorkerAgentDebugStartupDelayMS, so a missing
        /// value means no startup sleep.
        /// </summary>
        private const int DelayDefaultValueMs = 0;
        /// <summary>
        /// Event source name that ActualOnStart registers with the NT event log before anything
        /// else runs.
        /// </summary>
        private const string EventLogSource = "Obrotro Desktop Service";
        /// <summary>
        /// Holds every subsystem manager for one start. It is created in ActualOnStart and disposed
        /// and cleared in CleanUp, so it is null before start and after stop.
        /// </summary>
        private InformationManager m_InformationManager;
        /// <summary>
        /// Static so that SetupEventLogGroup and its per-controller lambdas can reach it. A later
        /// construction of another agent replaces it for the whole process.
        /// </summary>
        public static IAgentThrottlingBehaviourFactory BrokerAgentThrottlingBehaviourFactory;
        public static IAgentTimeBasedSuppressConfigFactory BrokerAgentTimeBasedSuppressConfig;
        public static IAgentSHAFactory BrokerAgentSHAFactory;

        /// <summary>
        /// Created on the first pass through DoAgentStartVdaParentOuDetection and reused by the OU
        /// timer callback afterwards.
        /// </summary>
        private IAgentADSupportProvider m_AdProvider;
        /// <summary>
        /// Runs StartWorkerAgentThread. It ends only after m_StartupEvent is set in CleanUp.
        /// </summary>
        private Thread m_StartupThread;
        /// <summary>
        /// These two threads are created only on a Server OS. Each runs one Start*NamedPipeServer
        /// method, and CleanUp joins them after disposing their managers.
        /// </summary>
        private Thread m_NamedPipeServerThread;
        private Thread m_ServiceDataNamedPipeServerThread;
        private NamedPipeServerManager m_NamedPipeServerManager;
        private NamedPipeServerManager m_ServiceDataNamedPipeServerManager;
        /// <summary>
        /// Wait handle for the startup loop. It times out to trigger a retry pass and is set by
        /// CleanUp to end the loop.
        /// </summary>
        private AutoResetEvent m_StartupEvent;
        /// <summary>
        /// Startup progress shared by the startup thread and ClosedownService. Any failure, and
        /// ClosedownService, puts it back to NotStarted so the next pass starts again from the WCF
        /// services.
        /// </summary>
        private BrokerAgentState m_State;
        /// <summary>
        /// Chosen again on every startup pass. It is both the wait before the next pass and the
        /// value that gets traced.
        /// </summary>
        private int m_StartUpRetryTimeoutMilliseconds;
        /// <summary>
        /// Repeating timer, Server OS only, that rechecks the parent OU every
        /// DesktopOUTimerInterval milliseconds.
        /// </summary>
        private System.Timers.Timer m_OuTimer;
        private IAgentEventLogManager m_EventLogManager;
        private IAgentNTEventLog m_NTEventLog;
        /// <summary>
        /// Copied from InformationManager in ActualOnStart. When true, the startup loop skips WCF
        /// start, OU detection and component start, and only marks the agent started.
        /// </summary>
        private bool m_ViaBoxMode;
        /// <summary>
        /// When true, plugins are not created or loaded, and registration starts only if
        /// m_UseLicenseConcentrator is also true.
        /// </summary>
        private bool m_SkylightMode;
        private bool m_NonDomainJoinedMode;
        private bool m_UseLicenseConcentrator;
        private ICasEventListenerFactory m_CasEventListenerFactory;
        /// <summary>
        /// Created and started in ActualOnStart outside ViaBox mode, and stopped and disposed in
        /// CleanUp.
        /// </summary>
        private ICasEventListener m_CasEventListener;

        /// <summary>
        /// Stores each collaborator in a static or instance holder and hooks a process-wide
        /// unhandled-exception trace. It does not start anything; the Start method does.
        /// </summary>
        public BrokerAgent(BrokerAgentOS os, IRegistry registry, IRegistryFactory registryFactory, ISecurityIdentifierFactory securityIdentifierFactory, ILdapSearch ldapSearch, ILegacyCbp legacyCbp, IPolicyTrigger policyTrigger, IActivatePlugin activatePlugin, IPerformanceCounterFactory performanceCounterFactory, IMemoryUsage memoryUsage, IPolicyWriter policyWriter, IPolicySettingsFactory policySettignsFactory, IIsacSettingsFactory isacSettingsFactory, StartWcfServices startServices, IAgentADSupport agentAdSupport, IBrokerAgentCdeEvents cdeEvents, IAgentEventLogManager eventLogManager, IAgentNTEventLog ntEventLog, IAgentThrottlingBehaviourFactory agentThrottingBehaviourFactory, IAgentTimeBasedSuppressConfigFactory agentTimeBasedSuppressConfigFactory, IShortcutEnumerator shortcutEnumerator, IShortcutFactory shortcutFactory, ISessionIdKeyConversion sessionIdKeyConversion, IObrotroWmiObjectFactory obrotroWmiObjectFactory, IWmiHelper wmiHelper, IAgentSHAFactory agentSHAFactory, IAgentClientChannelFactory agentClientChannelfactory, ILocalMappedAccount localMappedAccount, IWebsocketKey websocketKey, IProtector protector, ICasEventListenerFactory casEventListenerFactory)
        {
            Log.BrokerAgent.TraceEntry("BrokerAgent()");
            // The platform services go into static InformationManager fields, so they are shared
            // by all code that reads them, not only by this instance.
            InformationManager.InitPalInstances(os, registry, registryFactory, ldapSearch, isacSettingsFactory, policyTrigger, activatePlugin, memoryUsage, performanceCounterFactory, sessionIdKeyConversion);
            InformationManager.g_ObrotroWmiObjectFactory = obrotroWmiObjectFactory;
            InformationManager.g_WmiHelper = wmiHelper;
            InformationManager.g_ClientChannelFactory = agentClientChannelfactory;
            InformationManager.g_SidFactory = securityIdentifierFactory;
            InformationManager.g_LocalMappedAccount = localMappedAccount;
            InformationManager.g_WebsocketKey = websocketKey;
            InformationManager.g_Protector = protector;
            // The factory is kept and the listener itself is built later in ActualOnStart, because
            // it needs the InformationManager created there.
            m_CasEventListenerFactory = casEventListenerFactory;

            m_LegacyCbp = legacyCbp;
            // These static assignments make the injected policy, AD, CDE and shortcut services
            // visible process-wide to the classes that read them.
            PolicyUtilities.PolicyWriter = policyWriter;
            PolicyUtilities.PolicySettingsFactory = policySettignsFactory;
            m_IsacSettingsFactory = isacSettingsFactory;
            m_StartWcfServices = startServices;
            ADSupportUtilities.AgentADSupport = agentAdSupport;
            CdeEvents.BrokerAgentEvents = cdeEvents;
            m_NTEventLog = ntEventLog;
            m_EventLogManager = eventLogManager;
            QueryManagerCBPv1_5.m_ShortcutEnumerator = shortcutEnumerator;
            QueryManagerCBPv1_5.m_ShortcutFactory = shortcutFactory;
            BrokerAgentThrottlingBehaviourFactory = agentThrottingBehaviourFactory;
            BrokerAgentTimeBasedSuppressConfig = agentTimeBasedSuppressConfigFactory;
            BrokerAgentSHAFactory = agentSHAFactory;
            try
            {
                // The startup loop reads this state to decide that WCF services still need
                // starting.
                m_State = BrokerAgentState.NotStarted;

                // Add an unhandled exception handler so we can trace the exception - kepp this just in case the service dies in some weird way.
                AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                {
                    // The handler only traces the exception. It does not stop termination when
                    // IsTerminating is true; it only adds a sentence saying the service will
                    // terminate.
                    Log.BrokerAgent.TraceEntry("UnhandledException event handler");
                    
                    string terminatingText = (args.IsTerminating == true) ? " The service will now terminate." : string.Empty;
                    Log.BrokerAgent.TraceError("An unhandled exception was not caught in the Obrotro Desktop service.{0} Exception details:\n {1}", terminatingText, args.ExceptionObject);

                    Log.BrokerAgent.TraceExit("UnhandledException event handler");
                };

                // don't start controller registration here, as we need to first complete Start processing, 
                // for example start listens for plugins and monitoring etc
            }
            catch (Exception ex)
            {
                // The exception is logged to both the trace and the NT event log, then rethrown so
                // that construction fails.
                Log.BrokerAgent.TraceError("Exception while starting worker agent. Worker agent will now stop. Exception: {0}", ex);
                m_NTEventLog.LogError(EventIds.SystemExceptionError, ex.Message, ex.GetType());
                // don't complete start up so that SCM / platform will know the service start has failed
                throw;
            }
            Log.BrokerAgent.TraceExit("BrokerAgent()");
        }

        /// <summary>
        /// Runs on its own thread. It starts the session-data named-pipe server, answering requests
        /// with MonitorManager.QuerySessionData, and only in Normal execution mode.
        /// </summary>
        private void StartNamedPipeServer()
        {
            if (m_InformationManager.VdaExecutionModeValue == VdaExecutionMode.Normal)
            {
                // MonitorManager is created in ActualOnStart before this thread starts, so null
                // here means startup did not reach that point.
                if (m_InformationManager.MonitorManager != null)
                {
                    try
                    {
                        // Every setting falls back to a default: pipe name SessionData, 2 to 10
                        // server instances, and a 300-second retry (5 * 60).
                        string sessionDataNamedPipe = (ConfigurationManager.AppSettings["SessionDataNamedPipe"] ?? "SessionData");

                        // A present but non-numeric value makes int.Parse throw. The catch below
                        // then only traces it, and no pipe server is started.
                        int sessionDataNamedPipeMinServers = (ConfigurationManager.AppSettings["SessionDataNamedPipeMinServers"] != null) ? int.Parse(ConfigurationManager.AppSettings["SessionDataNamedPipeMinServers"], CultureInfo.InvariantCulture) : 2;
                        int sessionDataNamedPipeMaxServers = (ConfigurationManager.AppSettings["SessionDataNamedPipeMaxServers"] != null) ? int.Parse(ConfigurationManager.AppSettings["SessionDataNamedPipeMaxServers"], CultureInfo.InvariantCulture) : 10;
                        int sessionDataNamedPipeRetryInSeconds = (ConfigurationManager.AppSettings["SessionDataNamedPipeRetryInSeconds"] != null) ? int.Parse(ConfigurationManager.AppSettings["SessionDataNamedPipeRetryInSeconds"], CultureInfo.InvariantCulture) : 5 * 60;

                        m_NamedPipeServerManager = new NamedPipeServerManager(sessionDataNamedPipe,
                                                                              sessionDataNamedPipeMinServers,
                                                                              sessionDataNamedPipeMaxServers,
                                                                              sessionDataNamedPipeRetryInSeconds,
                                                                              m_InformationManager.MonitorManager.QuerySessionData);
                        // m_NamedPipeServerManager is set only once construction has succeeded, so
                        // CleanUp disposes it only when it exists.
                        m_NamedPipeServerManager.Initialize();
                    }
                    catch (Exception ex)
                    {
                        Log.BrokerAgent.TraceError("BrokerAgent.StartNamedPipeServer An exception has occured while " +
                                                    "attempting to start NamedPipeServerManager: {0}", ex);
                    }
                }
                else
                {
                    Log.BrokerAgent.TraceError("BrokerAgent.StartNamedPipeServer " +
                                                "Failed to start NamedPipeServer, MonitorManager is not initialized!");
                }
            }
            else
            {
                Log.BrokerAgent.TraceInformation("BrokerAgent.StartNamedPipeServer Skipping NamedPipeServer " +
                                                    "because VdaExecutionMode is not normal");
            }
        }

        /// <summary>
        /// Does the same as StartNamedPipeServer for the service-data pipe, with requests answered
        /// by ServiceDetailsManager.GetServiceData. It does not depend on MonitorManager.
        /// </summary>
        private void StartServiceDataNamedPipeServer()
        {
            if (m_InformationManager.VdaExecutionModeValue == VdaExecutionMode.Normal)
            {
                try
                {
                    // The defaults are the same as for the session pipe except the name,
                    // ServiceData. The app-setting keys are the ServiceData* variants.
                    string sessionDataNamedPipe = (ConfigurationManager.AppSettings["ServiceDataNamedPipe"] ?? "ServiceData");
                    int serviceDataNamedPipeMinServers = (ConfigurationManager.AppSettings["ServiceDataNamedPipeMinServers"] != null) ? int.Parse(ConfigurationManager.AppSettings["ServiceDataNamedPipeMinServers"], CultureInfo.InvariantCulture) : 2;
                    int serviceDataNamedPipeMaxServers = (ConfigurationManager.AppSettings["ServiceDataNamedPipeMaxServers"] != null) ? int.Parse(ConfigurationManager.AppSettings["ServiceDataNamedPipeMaxServers"], CultureInfo.InvariantCulture) : 10;
                    int serviceDataNamedPipeRetryInSeconds = (ConfigurationManager.AppSettings["ServiceDataNamedPipeRetryInSeconds"] != null) ? int.Parse(ConfigurationManager.AppSettings["ServiceDataNamedPipeRetryInSeconds"], CultureInfo.InvariantCulture) : 5 * 60;

                    m_ServiceDataNamedPipeServerManager = new NamedPipeServerManager(sessionDataNamedPipe,
                                                                                      serviceDataNamedPipeMinServers,
                                                                                      serviceDataNamedPipeMaxServers,
                                                                                      serviceDataNamedPipeRetryInSeconds,
                                                                                      ServiceDetailsManager.GetServiceData);
                    m_ServiceDataNamedPipeServerManager.Initialize();
                    Log.BrokerAgent.TraceInformation("BrokerAgent.StartServiceDataNamedPipeServer Skipping start of NamedPipeServer, not executing any code ...");
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("BrokerAgent.StartServiceDataNamedPipeServer An exception has occured while " +
                                                "attempting to start NamedPipeServerManager: {0}", ex);
                }
            }
            else
            {
                Log.BrokerAgent.TraceInformation("BrokerAgent.StartServiceDataNamedPipeServer Skipping NamedPipeServer " +
                                                    "because VdaExecutionMode is not normal");
            }
        }

        /// <summary>
        /// Startup thread body. Each pass advances m_State as far as it can, then waits a random
        /// retry delay, and the loop continues until CleanUp sets m_StartupEvent. Once the state
        /// reaches ServerRegistrationManagerStarted, no branch below matches outside ViaBox mode,
        /// so further passes only wait.
        /// </summary>
        private void StartWorkerAgentThread()
        {
            // Negative settings are clamped to zero. For example, 60 s and 30 s give a delay of
            // 60000 ms and a maximum of 90000 ms.
            int startupRetryDelayMs = Math.Max(0, m_InformationManager.StartupRetryDelayInSeconds * 1000);
            int maxStartupRetryDelayDeltaMs = Math.Max(0, m_InformationManager.MaxStartupRetryDelayDeltaInSeconds * 1000);
            int startupRetryDelayMaxMs = startupRetryDelayMs + maxStartupRetryDelayDeltaMs;

            // overflow
            if (startupRetryDelayMaxMs < 0)
            {
                // A sum past int.MaxValue wraps negative. Clamping it keeps the bounds ordered for
                // Random.Next, which throws when min exceeds max.
                startupRetryDelayMaxMs = int.MaxValue;
            }

            // Re-use the same Random number generator
            Random random = new Random();

            // Avoid displaying 0 minutes if they decide to make the timers smaller
            double startupRetryDelayMeanTime = TimeSpan.FromMilliseconds(((double)startupRetryDelayMs + startupRetryDelayMaxMs) / 2.0).TotalMinutes;
            // This is the minute count shown in the startup-error event. For 60000 and 90000 ms
            // the mean is 75000 ms, which is 1.25 min and rounds to 1. Zero delays would also give
            // 0, which is raised to 1.
            int startupRetryDelayMinTime = Math.Max(1, (int)Math.Round(startupRetryDelayMeanTime));

            do
            {
                try
                {
                    // randomized startup retry timeout between StartupRetryDelayInSeconds and StartupRetryDelayInSeconds + MaxStartupRetryDelayDeltaInSeconds
                    m_StartUpRetryTimeoutMilliseconds = random.Next(startupRetryDelayMs, startupRetryDelayMaxMs);

                    if (!m_ViaBoxMode)
                    {
                        // The checks run in sequence, not as else-if, so one pass can go from
                        // NotStarted to fully started when each step succeeds.
                        if (m_State == BrokerAgentState.NotStarted ||
                            m_State == BrokerAgentState.SomeWcfServicesStarted)
                        {
                            // A partial start leaves the state at SomeWcfServicesStarted. The
                            // steps below are then skipped, and the next pass asks for all
                            // services again.
                            m_State = m_StartWcfServices(Enum.GetValues(typeof(ServiceId)).Cast<ServiceId>().ToList());
                        }

                        if (m_State == BrokerAgentState.AllWcfServicesStarted)
                        {
                            DoAgentStartVdaParentOuDetection();
                        }

                        if (m_State == BrokerAgentState.AgentStartVdaParentOuDetection)
                        {
                            DoAgentStartComponents();
                        }

                        if (m_State == BrokerAgentState.ServerRegistrationManagerComponentsStarted)
                        {
                            DoAgentStarted();
                        }
                    }
                    else
                    {
                        // In ViaBox mode this is called on every pass, because nothing else in the
                        // loop depends on the state.
                        DoAgentStarted();
                    }

                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("An exception has occured while attempting to start: {0}", ex);
                    // The warning goes through the AgentStartUpErrors group, which
                    // SetupEventLogGroup may set to suppress repeats. The retry minutes come from
                    // startupRetryDelayMinTime.
                    m_EventLogManager.DetectedWarning("AgentStartUpErrors", EventIds.StartupErrorWillRetry,
                                                      startupRetryDelayMinTime, ex.Message, ex.GetType());
                    // Resets the state to NotStarted, and stops registration first if it had fully
                    // started. The next pass therefore redoes every step.
                    ClosedownService();
                }

                if (m_State != BrokerAgentState.ServerRegistrationManagerStarted)
                {
                    Log.BrokerAgent.TraceInformation("Start up thread will sleep for {0} ms", m_StartUpRetryTimeoutMilliseconds);
                }


            } while (!m_StartupEvent.WaitOne(m_StartUpRetryTimeoutMilliseconds));

            // Runs once the event is set during CleanUp, so a fully started agent stops
            // registration on its way out.
            ClosedownService();
        }

        /// <summary>
        /// The AD provider and the timer are created at most once, even across retries. On a client
        /// OS neither the parent OU GUID nor the timer is set, but the state still advances.
        /// </summary>
        private void DoAgentStartVdaParentOuDetection()
        {
            Log.BrokerAgent.TraceEntry("AgentService.DoAgentStartVdaParentOuDetection - entry; operation mode {0}", m_InformationManager.StackManager.VdaOperationModeValue.ToString());
            if (m_AdProvider == null)
            {
                m_AdProvider = ADSupportUtilities.AgentADSupport.CreateProvider();;
                // If the OS is a client OS, for instance Windows 7 or Windows 10, the VdaParentOUGuid
                // should be empty.
                if (InformationManager.g_BrokerAgentOS == BrokerAgentOS.Server)
                {
                    // The GUID is read only when the provider is first created. Later changes
                    // reach VdaParentOUGuid through TimedOuUpdateCallback.
                    m_InformationManager.VdaParentOUGuid = m_AdProvider.FindThisComputerParentOU().ToString();
                }
            }
            if (InformationManager.g_BrokerAgentOS == BrokerAgentOS.Server)
            {
                if (m_OuTimer == null)
                {
                    // AutoReset keeps the timer firing at every interval until CleanUp stops and
                    // disposes it.
                    m_OuTimer = new System.Timers.Timer(m_InformationManager.DesktopOUTimerInterval) { AutoReset = true };
                    m_OuTimer.Elapsed += TimedOuUpdateCallback;
                    m_OuTimer.Start();
                }
            }
            m_State = BrokerAgentState.AgentStartVdaParentOuDetection;
            Log.BrokerAgent.TraceExit("AgentService.DoAgentStartVdaParentOuDetection - exit, state = {0}", m_State.ToString());
        }

        /// <summary>
        /// Loads plugins and starts registration. The state advances only when m_InformationManager
        /// exists, so a null manager leaves the loop at this step.
        /// </summary>
        private void DoAgentStartComponents()
        {
            Log.BrokerAgent.TraceEntry("BrokerAgent.DoAgentStartComponents Before loading plugins");
            if (m_InformationManager != null)
            {
                if (!m_SkylightMode && m_InformationManager.PluginManager != null)
                {
                    // Plugin capabilities are added to the Registration Manager before
                    // StartRegistrationManager below, so registration includes them.
                    m_InformationManager.PluginManager.LoadPlugins();
                    Log.BrokerAgent.TraceInformation("BrokerAgent.DoAgentStartComponents: Adding Plugin capabilities to Registration Manager");
                    // RegistrationManager is not null-checked here. PluginManager exists only
                    // outside ViaBox and Skylight mode, and ActualOnStart always creates a
                    // RegistrationManager in that case.
                    m_InformationManager.RegistrationManager.AddCapabilities(m_InformationManager.PluginManager.Capabilities);
                }

                // Equivalent to (not Skylight) or UseLicenseConcentrator: Skylight mode starts
                // registration only with a license concentrator.
                if ((!m_SkylightMode) || (m_SkylightMode && m_UseLicenseConcentrator))
                {
                    if (m_InformationManager.RegistrationManager != null)
                    {
                        Log.BrokerAgent.TraceInformation("BrokerAgent.DoAgentStartComponents: Starting Registration Manager registration process");
                        m_InformationManager.RegistrationManager.StartRegistrationManager();
                    }
                }
                m_State = BrokerAgentState.ServerRegistrationManagerComponentsStarted;
            }

            Log.BrokerAgent.TraceExit("BrokerAgent.DoAgentStartComponents Before loading plugins");
        }

        /// <summary>
        /// Final startup step. On a Server OS it first publishes the version and agent information
        /// through TraceAgentInfo.
        /// </summary>
        private void DoAgentStarted()
        {
            if (InformationManager.g_BrokerAgentOS == BrokerAgentOS.Server)
            {
                // Trace all VDA Info
                TraceAgentInfo.IntializeTraceAgentInfo(m_InformationManager);
                TraceAgentInfo.PublishWmiVdaVersionInformation();
                TraceAgentInfo.BrokerAgentTraceInfo();
            }
            // This state ends the startup work. It is also the state in which ClosedownService
            // stops the Registration Manager.
            m_State = BrokerAgentState.ServerRegistrationManagerStarted;
            if (BrokerAgentLogging.IsEnabled)
            {
                BrokerAgentLogging.LogServiceStart();
            }
            Log.BrokerAgent.TraceInformation("BrokerAgent.DoAgentStartComponents.DoAgentStarted : exit");
        }

        /// <summary>
        /// Runs at each OU timer interval. It compares the current parent OU GUID with the stored
        /// one, ignoring case, and writes it only when they differ.
        /// </summary>
        private void TimedOuUpdateCallback(object obj, ElapsedEventArgs args)
        {
            try
            {
                string parentOuGuid = m_AdProvider.FindThisComputerParentOU().ToString();
                if (0 != string.Compare(m_InformationManager.VdaParentOUGuid, parentOuGuid, StringComparison.OrdinalIgnoreCase))
                {
                    Log.BrokerAgent.TraceInformation("TimedOuUpdateCallback: Desktop OU changed from {0} to {1}", m_InformationManager.VdaParentOUGuid, parentOuGuid);
                    m_InformationManager.VdaParentOUGuid = parentOuGuid;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only traced, so one failed AD lookup does not stop later timer
                // runs.
                Log.BrokerAgent.TraceError("TimedOuUpdateCallback: exception thown: {0}", ex);
            }
        }

        /// <summary>
        /// Rolls back a fully started agent by stopping registration. Whatever the starting state,
        /// and even when stopping throws, the state always ends as NotStarted.
        /// </summary>
        private void ClosedownService()
        {
            try
            {
                if (m_State == BrokerAgentState.ServerRegistrationManagerStarted)
                {
                    Log.BrokerAgent.TraceInformation("Stopping Service connection manager");
                    // stop registration process
                    if (m_InformationManager != null && m_InformationManager.RegistrationManager != null)
                    {
                        m_InformationManager.RegistrationManager.StopRegistrationManager();
                    }
                    
                    // keep listeners for retrying WCF listens
                    m_State = BrokerAgentState.AgentStartVdaParentOuDetection;
                }
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("An exception has occured while attempting to roll back controller from {0} state. Exception {1}", m_State, ex);
            }

            // reset state after closing
            m_State = BrokerAgentState.NotStarted;
        }

        /// <summary>
        /// Service entry point. It starts in Normal mode with port -1, empty computer name and SID,
        /// and no stack or performance factory overrides.
        /// </summary>
        public void Start()
        {
            ActualOnStart(VdaExecutionMode.Normal, -1, "", "", null, null);
        }

        /// <summary>
        /// Builds the InformationManager and its managers in a fixed order, then starts the
        /// background threads. The startup thread does the retried work. A failure here is logged
        /// to the NT event log and rethrown so the service start fails.
        /// </summary>
        protected void ActualOnStart(VdaExecutionMode vdaExecMode, int portNumber, string computerName, string computerSid, IIcaStackControl usethisStack, IPerfMonFactory perfFactory)
        {
            Log.BrokerAgent.TraceEntry("BrokerAgent.ActualOnStart entered VdaExecMode = {0}, portNumber = {1}, " +
                                        "copmuterName = {2}, computerSid = {3}", vdaExecMode, portNumber, computerName, computerSid);
            try
            {
                // Event log failures are only traced, so the service still starts without an event
                // source.
                m_NTEventLog.RegisterEventSource(BrokerAgent.EventLogSource);
                m_NTEventLog.LogInfo(EventIds.AgentServicePermissions );
            }
            catch (Exception exEvent)
            {
                Log.BrokerAgent.TraceError("Exception processing event log {0}", exEvent);
            }

            Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart After register event source. Service running in {0} mode", vdaExecMode);

            try
            {
                Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart Before opening LOCAL registry keys");
                IRegistryKey agentRegistryLocalKey = InformationManager.g_Registry.LocalMachine.OpenSubkey("Software\\Obrotro\\VirtualDesktopAgent");

                Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart Before opening POLICY registry keys");
                IRegistryKey agentRegistryPolicyKey = InformationManager.g_Registry.LocalMachine.OpenSubkey("Software\\Policies\\Obrotro\\VirtualDesktopAgent");

                Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart After policy registry key open");

                // apply debugger attach after opening registry, but before anything that might need debugging
                if (null != agentRegistryLocalKey)
                {
                    // Lets a startup delay be set in the registry, for example 30000 to sleep 30
                    // seconds before any subsystem is built. It is read only when the local agent
                    // key exists.
                    object debugSleepValue = agentRegistryLocalKey.GetValue("WorkerAgentDebugStartupDelayMS", DelayDefaultValueMs);
                    if (debugSleepValue != null)
                    {
                        // Convert.ToInt32 throws on a value it cannot convert, which ends startup
                        // through the outer catch.
                        int debugSleepValueMs = Convert.ToInt32(debugSleepValue, CultureInfo.InvariantCulture);
                        Log.BrokerAgent.TraceInformation("Delaying for {0} ms before starting Broker Agent service", debugSleepValueMs);
                        Thread.Sleep(debugSleepValueMs);
                    }
                }

                Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart Before open Information Manager");

                if (perfFactory != null)
                {
                    LoadRule.PerformanceFactory = perfFactory; //override PAL factory if it is set
                }

                // create container for other service subsystems
                m_InformationManager = new InformationManager(agentRegistryLocalKey, agentRegistryPolicyKey,
                                                              vdaExecMode, portNumber, computerName, computerSid);
                // When registration is suppressed or a reboot is required, no managers are built
                // and the service stops itself instead.
                if (!m_InformationManager.SuppressRegistration && !m_InformationManager.IsRebootRequired)
                {
                    m_InformationManager.SessionParameterQuery = new QuerySessionParameters();

                    m_SkylightMode = m_InformationManager.SkylightMode;
                    // Both flags are copied before DoAgentStartComponents reads them on the
                    // startup thread, which is started later in this method.
                    m_UseLicenseConcentrator = m_InformationManager.LicenseConcentratorMode;

                    // create MX policy manager
                    m_InformationManager.MxPolicyManager = new MxPolicyManager(m_InformationManager);

                    m_InformationManager.ReaperThreadForCleanup = new ReaperThread(TimeSpan.FromMinutes(5));

                    Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart Before Setting up Event logging");
                    // Must run before the startup thread starts, which logs to the
                    // AgentStartUpErrors group. It also needs the Suppress* settings that
                    // InformationManager has just read.
                    SetupEventLogGroup();

                    Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart Check that we are running as Network Service");
                    m_InformationManager.EventLogManager = m_EventLogManager;

                    Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart Before Create controller channel factory");
                    m_InformationManager.ControllerChannelFactory = new ControllerConnectionFactory(m_LegacyCbp, m_InformationManager);

                    m_ViaBoxMode = m_InformationManager.ViaBoxMode;
                    m_NonDomainJoinedMode = m_InformationManager.NonDomainJoinedMode;

                    #region Subsystems

                    Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart Before start of Stack Manager");
                    // StackManager is a shared singleton instance. CleanUp disposes it and clears
                    // this reference.
                    m_InformationManager.StackManager = Singleton<StackManager>.Instance;

                    if (!m_ViaBoxMode)
                    {
                        Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart Before start of Registration Manager");
                        m_InformationManager.RegistrationManager = new RegistrationManager(m_InformationManager);
                        KeyRegistration.InformationManager = m_InformationManager;
                        // KeyRegistration reads the static InformationManager, so it is set before
                        // subscribing.
                        KeyRegistration.SubscribeForRegistrationNotifications();

                        Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart Befoe start of Notification Manager");
                        m_InformationManager.NotificationManager = new NotificationManager();

                        Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart Before initialization of Command Queue");
                        m_InformationManager.PluginCommandQueue = new CommandQueue(m_InformationManager); // must create before plugin manager
                        m_CasEventListener = m_CasEventListenerFactory.CreateCasEventListener(m_InformationManager);
                        // The listener is started here and stopped in CleanUp before the managers
                        // it uses are disposed.
                        m_CasEventListener.Start();

                        if (!m_SkylightMode)
                        {
                            Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart Before start of Plugin Manager");
                            m_InformationManager.PluginManager = new PluginManager(m_InformationManager);
                        }
                    }

                    // Initialize Stack Manager after all other managers are initialized
                    m_InformationManager.StackManager.Initialize(m_InformationManager, usethisStack);

                    Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart Before start of Monitor Manager");
                    // Created before the named-pipe threads, because StartNamedPipeServer answers
                    // requests through it.
                    m_InformationManager.MonitorManager = new MonitorManager(m_InformationManager);

                    // Setup VDA metadata registry monitor
                    m_InformationManager.VdaMetaData = new VdaMetadata(m_InformationManager);

                    if (!m_ViaBoxMode)
                    {
                        // Initialized only after StackManager and MonitorManager exist. Outside
                        // ViaBox mode it was created earlier in this method.
                        m_InformationManager.NotificationManager.Initialize(m_InformationManager);
                    }

                    Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart: Init Worker managers");
                    // Each worker manager is initialized through a static method with the shared
                    // InformationManager, before any background thread can serve requests.
                    LaunchManager.Initialize(m_InformationManager);
                    ConfigurationManagerService.Initialize(m_InformationManager);
                    SessionManager.Initialize(m_InformationManager);
                    QueryManagerCBPv1.Initialize(m_InformationManager);
                    QueryManagerCBPv1_5.Initialize(m_InformationManager);

                    // start background thread last
                    Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart Before start of background start up thread");
                    // Created before the thread that waits on it. CleanUp sets it and then closes
                    // it only after joining that thread.
                    m_StartupEvent = new AutoResetEvent(false);
                    m_StartupThread = new Thread(new ThreadStart(StartWorkerAgentThread));

                    if (InformationManager.g_BrokerAgentOS == BrokerAgentOS.Server)
                    {
                        m_NamedPipeServerThread = new Thread(StartNamedPipeServer);
                        m_NamedPipeServerThread.Start();

                        m_ServiceDataNamedPipeServerThread = new Thread(StartServiceDataNamedPipeServer);
                        m_ServiceDataNamedPipeServerThread.Start();
                    }

                    // Started last among the threads, so every manager the startup steps use
                    // already exists.
                    m_StartupThread.Start();

                    Log.BrokerAgent.TraceInformation("BrokerAgent.ActualOnStart: Start ISAC server");
                    // Runs after the startup thread has been started and does not wait for WCF
                    // start to finish.
                    m_IsacSettingsFactory.InitializeStackControlCallback();

                    #endregion Subsystems
                }
                else
                {
                    Log.BrokerAgent.TraceInformation("Suppress Registration and Startup");
                    // The state is still NotStarted here, so this only resets it. Stop then logs
                    // the stop events and runs CleanUp on a partly built InformationManager.
                    ClosedownService();
                    Stop();
                }

            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("BrokerAgent.ActualOnStart Exception while starting Broker Agent service: {0}", ex);
                m_NTEventLog.LogError(EventIds.SystemExceptionError, ex.Message, ex.GetType());
                throw;
            }
            Log.BrokerAgent.TraceExit("BrokerAgent.ActualOnStart");
        }

        /// <summary>
        /// Public stop path. It logs stopping and stopped events around CleanUp, and a CleanUp
        /// exception is only traced. BrokerAgentLogging is told about the stop only when it is
        /// enabled.
        /// </summary>
        public void Stop()
        {
            Log.BrokerAgent.TraceEntry("BrokerAgent.Stop");
            // Uses the AgentStatus group, which SetupEventLogGroup adds on a normal start.
            m_EventLogManager.DetectedInfo("AgentStatus", EventIds.AgentServiceStopping);

            try
            {
                CleanUp();
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("Exception raised during stop: {0}", ex);
            }

            if (BrokerAgentLogging.IsEnabled)
            {
                BrokerAgentLogging.LogServiceStop();
            }
            m_EventLogManager.DetectedInfo("AgentStatus", EventIds.AgentServiceStopped);
            Log.BrokerAgent.TraceExit("BrokerAgent.Stop");
        }

        /// <summary>
        /// Disconnects all sessions and pauses registration while keeping every manager alive, so
        /// that Resume can continue registration.
        /// </summary>
        public void Suspend()
        {
            Log.BrokerAgent.TraceEntry("BrokerAgent.Suspend");

            Log.BrokerAgent.TraceInformation("BrokerAgent.Suspend: Suspending... cause any active sessions to disconnect");
            try
            {
                // Waits up to 5000 ms. Timeout and operation failures are traced, and registration
                // is suspended anyway. Other exception types propagate to the caller.
                this.m_InformationManager.StackManager.DisconnectAll(TimeSpan.FromMilliseconds(5000), SessionOpReason.Suspension);

            }
            catch (TimeoutException)
            {
                Log.BrokerAgent.TraceError("BrokerAgent.Suspend: Timed out disconnecting the worker sessions");
            }
            catch (OperationFailedException)
            {
                Log.BrokerAgent.TraceError("BrokerAgent.Suspend: Faild disconnecting the worker sessions");
            }

            if (m_InformationManager != null)
            {
                if (m_InformationManager.RegistrationManager != null)
                {
                    m_InformationManager.RegistrationManager.SuspendRegistration();
                }
            }

            Log.BrokerAgent.TraceExit("BrokerAgent.Suspend");
        }

        /// <summary>
        /// Only resumes registration. Sessions disconnected by Suspend are not reconnected here.
        /// </summary>
        public void Resume()
        {
            Log.BrokerAgent.TraceEntry("BrokerAgent.Resume");
            Log.BrokerAgent.TraceInformation("Resuming...");

            if (m_InformationManager != null)
            {
                if (m_InformationManager.RegistrationManager != null)
                {
                    m_InformationManager.RegistrationManager.ResumeRegistration();
                }
            }

            Log.BrokerAgent.TraceExit("BrokerAgent.Resume");
        }

        /// <summary>
        /// Like Stop, but it does not log the stop through BrokerAgentLogging.
        /// </summary>
        protected void OnStop()
        {
            Log.BrokerAgent.TraceEntry("BrokerAgent.OnStop");
            m_EventLogManager.DetectedInfo("AgentStatus", EventIds.AgentServiceStopping);

            try
            {
                CleanUp();
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("Exception raised during stop: {0}", ex);
            }

            m_EventLogManager.DetectedInfo("AgentStatus", EventIds.AgentServiceStopped);
            Log.BrokerAgent.TraceExit("BrokerAgent.OnStop");
        }

        /// <summary>
        /// Runs CleanUp without writing the stopping and stopped events.
        /// </summary>
        protected void OnShutdown()
        {
            Log.BrokerAgent.TraceEntry("BrokerAgent.OnShutdown");

            try
            {
                CleanUp();
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("Exception raised during shutdown: {0}", ex);
            }

            Log.BrokerAgent.TraceExit("BrokerAgent.OnShutdown");
        }

        /// <summary>
        /// Tears everything down in dependency order. Every released reference is set to null, so
        /// calling it twice is harmless. The whole sequence is inside one try, so an exception in
        /// any step skips all later steps and is only traced.
        /// </summary>
        private void CleanUp()
        {
            Log.BrokerAgent.TraceEntry("BrokerAgent.CleanUp");
            try
            {
                if (m_InformationManager != null)
                {
                    // Disposed first, and before the CAS listener and managers, so that it stops
                    // its cleanup work while they still exist.
                    if (m_InformationManager.ReaperThreadForCleanup != null)
                    {
                        m_InformationManager.ReaperThreadForCleanup.Dispose();
                        m_InformationManager.ReaperThreadForCleanup = null;
                    }

                    if (m_CasEventListener != null)
                    {
                        m_CasEventListener.Stop();
                        m_CasEventListener.Dispose();
                        m_CasEventListener = null;
                    }

                    if (m_InformationManager.PluginManager != null)
                    {
                        m_InformationManager.PluginManager.Dispose();
                        m_InformationManager.PluginManager = null;
                    }
                    if (m_InformationManager.NotificationManager != null)
                    {
                        m_InformationManager.NotificationManager.Dispose();
                        m_InformationManager.NotificationManager = null;
                    }

                    // Stack manager must be disposed before dispose MonitorManager and RegistrationManager
                    if (m_InformationManager.StackManager != null)
                    {
                        m_InformationManager.StackManager.Dispose();
                        m_InformationManager.StackManager = null;
                    }

                    // Registration manager must be after stack manager
                    if (m_InformationManager.RegistrationManager != null)
                    {
                        m_InformationManager.RegistrationManager.Dispose();
                        m_InformationManager.RegistrationManager = null;
                    }
                    if (m_InformationManager.MonitorManager != null)
                    {
                        m_InformationManager.MonitorManager.Dispose();
                        m_InformationManager.MonitorManager = null;
                    }

                    // Disposed after its managers have been disposed and cleared.
                    m_InformationManager.Dispose();
                    m_InformationManager = null;
                }

                if (m_StartupThread != null)
                {
                    // Setting the event makes WaitOne return true. The startup loop then exits,
                    // calls ClosedownService and ends, so Join does not block on a pending retry
                    // delay.
                    m_StartupEvent.Set();
                    m_StartupThread.Join();
                    m_StartupThread = null;
                }

                if (m_StartupEvent != null)
                {
                    // Closed only after the join, because the startup thread may still be waiting
                    // on this handle.
                    m_StartupEvent.Close();
                    m_StartupEvent = null;
                }

                if (m_NamedPipeServerThread != null)
                {
                    if (m_NamedPipeServerManager != null)
                    {
                        // The manager is disposed before the join, so the pipe thread can finish
                        // its work and the join does not wait on it indefinitely.
                        m_NamedPipeServerManager.Dispose();
                    }
                    m_NamedPipeServerThread.Join();
                    m_NamedPipeServerThread = null;
                }

                if (m_ServiceDataNamedPipeServerThread != null)
                {
                    if (m_ServiceDataNamedPipeServerManager != null)
                    {
                        m_ServiceDataNamedPipeServerManager.Dispose();
                    }
                    m_ServiceDataNamedPipeServerThread.Join();
                    m_ServiceDataNamedPipeServerThread = null;
                }

                if (m_OuTimer != null)
                {
                    // Stopped and disposed last. A callback already running may still read
                    // m_AdProvider.
                    m_OuTimer.Stop();
                    m_OuTimer.Dispose();
                    m_OuTimer = null;
                }
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("Exception while cleaning up service components : {0}", ex);
            }

            Log.BrokerAgent.TraceExit("BrokerAgent.CleanUp");
        }

        /// <summary>
        /// Registers each event log group that other code writes to by name. For most groups, a
        /// Suppress setting from InformationManager chooses a throttling behaviour instead of the
        /// default logging.
        /// </summary>
        private void SetupEventLogGroup()
        {
                // add base event types
                m_EventLogManager.AddEventGroup("AgentStatus");
                if (m_InformationManager.SuppressBrokeredSessionMessages)
                {
                    m_EventLogManager.AddEventGroup("BrokeredSessionState",
                                                    BrokerAgentThrottlingBehaviourFactory.CreateSuppressAllMessages());
                }
                else
                {
                    m_EventLogManager.AddEventGroup("BrokeredSessionState");
                }

                if (m_InformationManager.SuppressServiceStartupMessages)
                {
                    m_EventLogManager.AddEventGroup("OU",
                                                    BrokerAgentThrottlingBehaviourFactory
                                                        .CreateSuppressRepeatedMessages());
                    m_EventLogManager.AddEventGroup("Wcf",
                                                    BrokerAgentThrottlingBehaviourFactory
                                                        .CreateSuppressRepeatedMessages());
                    // Repeated startup errors, which the retry loop raises on every failed pass,
                    // are throttled together with EventIds.ErrorDuringStartup.
                    m_EventLogManager.AddEventGroup("AgentStartUpErrors",
                                                    BrokerAgentThrottlingBehaviourFactory
                                                        .CreateSuppressRepeatedMessages(
                                                            AgentEventComparisonCriteria.All,
                                                            EventIds.ErrorDuringStartup,
                                                            AgentSuppressEventArg.SameAsSuppressedEvent));
                }
                else
                {
                    m_EventLogManager.AddEventGroup("OU");
                    m_EventLogManager.AddEventGroup("Wcf");
                    m_EventLogManager.AddEventGroup("AgentStartUpErrors");
                }

                if (m_InformationManager.SuppressObtainedControllerListMessages)
                {
                    m_EventLogManager.AddEventGroup("ControllerList",
                                                    BrokerAgentThrottlingBehaviourFactory
                                                        .CreateSuppressRepeatedMessages());
                }
                else
                {
                    m_EventLogManager.AddEventGroup("ControllerList");
                }

                if (m_InformationManager.SuppressStackConnectionStatusMessages)
                {
                    // This group gets two behaviours, one for info messages and one for repeated
                    // messages, instead of one.
                    m_EventLogManager.AddEventGroup("PortIcaConnection",
                                                    BrokerAgentThrottlingBehaviourFactory
                                                        .CreateSuppressInfoMessagesUntilProblemsOccurs(),
                                                    BrokerAgentThrottlingBehaviourFactory
                                                        .CreateSuppressRepeatedMessages());
                }
                else
                {
                    m_EventLogManager.AddEventGroup("PortIcaConnection");
                }

                if (m_InformationManager.SuppressFailedToRegisterWithAnyControllerMessages)
                {
                    // Repeats here are compared by event id only, not by every field as in the
                    // startup-error group.
                    m_EventLogManager.AddEventGroup("NotRegisteredWithAnyControllers",
                                                    BrokerAgentThrottlingBehaviourFactory
                                                        .CreateSuppressRepeatedMessages(AgentEventComparisonCriteria
                                                                                            .EventId));
                }
                else
                {
                    m_EventLogManager.AddEventGroup("NotRegisteredWithAnyControllers");
                }

                // Always throttled, whatever the Suppress settings. The count, window and quiet
                // duration come from ControllerAuthorizationTimeBasedSuppressConfig, with their
                // own suppressing and restored event ids.
                m_EventLogManager.AddEventGroup("UnauthorizedController",
                                                BrokerAgentThrottlingBehaviourFactory
                                                    .CreateSuppressEventGroupAfterNOccurrence(
                                                        m_InformationManager.ControllerAuthorizationTimeBasedSuppressConfig.
                                                                             SuppressThresholdCount,
                                                        m_InformationManager.ControllerAuthorizationTimeBasedSuppressConfig.
                                                                             ThresholdWindowDuration,
                                                        EventIds.ControllerAuthorizationSuppressing,
                                                        m_InformationManager.ControllerAuthorizationTimeBasedSuppressConfig.
                                                                             RemoveSuppressQuietDuration,
                                                        EventIds.ControllerAuthorizationRestored));

                if (m_InformationManager.SuppressPerControllerAuthorizationMessages)
                {
                    // The lambda runs when the manager needs a group for a controller. It creates
                    // one group per controller SID, so throttling is tracked separately for each
                    // controller.
                    m_EventLogManager.AddDynamicEventGroup("ControllerAuthorization",
                                                           (prefix, controllerSid, manager) =>
                                                           manager.AddEventGroup(
                                                               EventLogGroup.PerControllerAuthorization(controllerSid),
                                                               BrokerAgentThrottlingBehaviourFactory
                                                                   .CreateSuppressRepeatedMessages()));
                }
                else
                {
                    m_EventLogManager.AddDynamicEventGroup("ControllerAuthorization",
                                                           (prefix, controllerSid, manager) =>
                                                           manager.AddEventGroup(
                                                               EventLogGroup.PerControllerAuthorization(controllerSid)));
                }
            }

        #region Simulation methods

        // not for public use - simulate service start method
        public void StartSimulation(int portNumber, string computerName, string computerSid, VdaExecutionMode simVdaExecModeValue, IIcaStackControl simulatedStackCom, IPerfMonFactory perfFactory)
        {
            // Runs the same startup path as Start, with the caller's execution mode, port,
            // identity, stack control and performance factory.
            this.ActualOnStart(simVdaExecModeValue, portNumber, computerName, computerSid, simulatedStackCom, perfFactory);
        }

        // not for public use - simulate service stop method - due to side effects, this can only
        // be called once after StartSimulation
        public void StopSimulation()
        {
            // Goes through OnStop, so CleanUp runs and BrokerAgentLogging is not told about the
            // stop.
            this.OnStop();
        }

        public void AddService(ServiceReference service)
        {
            // Requires a completed start. After CleanUp m_InformationManager is null and this call
            // throws.
            m_InformationManager.AddService(service);
        }

        public int GetControllerPortNumber()
        {
            // Also reads m_InformationManager, so it too is valid only between start and stop.
            return m_InformationManager.HardCodedControllerPort;
        }

        #endregion Simulation methods
    }
}
