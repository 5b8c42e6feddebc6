/*
 * Builds the Linux broker agent by creating a Linux implementation of each platform dependency and
 * passing them all into one BrokerAgent, which this class then starts and stops. The constructor
 * also hands BrokerAgent a delegate to DoAgentStartWcfServices, so service startup calls back into
 * this class. That callback reads the controller port from the agent and registers one CBP service
 * reference per requested service through the agent's AddService. Start readies the performance
 * counters before starting the agent.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Obrotro.Fenvavel.ADSupport;
using Obrotro.Fenvavel.BrokerAgent.Cde.Events;
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.BrokerAgent.Pal.LdapSearch;
using Obrotro.Fenvavel.BrokerAgent.Pal.LocalMappedAccount;
using Obrotro.Fenvavel.BrokerAgent.Pal.Plugin;
using Obrotro.Fenvavel.BrokerAgent.Pal.PolicyTrigger;
using Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.Fenvavel.BrokerAgent.Pal.SessionIdKeyConversion;
using Obrotro.Fenvavel.BrokerAgent.Pal.WebsocketKey;
using Obrotro.Fenvavel.BrokerAgent.WMI;
using Obrotro.Fenvavel.BrokerAgent.EventLogManagement;
using Obrotro.Fenvavel.BrokerAgent.CasEvents;
using Obrotro.Fenvavel.Isac;
using Obrotro.Fenvavel.LegacyCbp;
using Obrotro.Fenvavel.ShortcutDiscovery;
using Obrotro.Fenvavel.Util;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.Xaxd.DistributedTracing;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.BrokerAgent.Pal.DataProtection;
using Obrotro.Fenvavel.CasEvents;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class AgentService
    {
        /// <summary>
        /// Set once by the constructor; the service-start callback reads this field, so it must not
        /// run until the constructor has assigned it.
        /// </summary>
        private IBrokerAgent m_BrokerAgent;

        public AgentService()
        {
            // initialize telemetry
            ObrotroActivityListener.EnableActivityPropagation( false );

            new Pal.Registry.Registry();

            // Create the registry
            IRegistry registry = new Pal.Registry.Registry();
            IRegistryFactory registryFactory = new Pal.Registry.RegistryFactory();

            ISecurityIdentifierFactory securityIdentifierFactory = new SecurityIdentifierFactory();

            IObrotroWmiObjectFactory obrotroWmiObjectFactory = new LinuxObrotroWmiObjectFactory();
            IWmiHelper wmiHelper = new LinuxWmiHelper();

            ILdapSearch ldapSearch = new LdapProxy();
            ILegacyCbp legacyCbp = new JavaProxy();
            IPolicyTrigger policyTrigger = new Pal.PolicyTrigger.PolicyTrigger();
            IActivatePlugin activatePlugin = new Pal.Plugin.ActivatePlugin();
            IPerformanceCounterFactory performanceCounterFactory = new PerformanceCounterFactory();
            IMemoryUsage memoryUsage = new MemoryUsage();

            IPolicyWriter policyWriter = new LinuxPolicyWriter();
            IPolicySettingsFactory policySettingsFactory = new LinuxPolicySettingsFactory();
            IIsacSettingsFactory isacSettingsFactory = new IsacSettingsFactory();
            IAgentADSupport agentADSupport = new LinuxAgentADSupport();
            IBrokerAgentCdeEvents brokerAgentCdeEvents = new LinuxBrokerAgentCdeEvents();

            IAgentEventLogManager eventLogFactory = new LinuxEventLogManager();
            IAgentNTEventLog agentNTEventLog = new LinuxNTEventLog();
            IAgentThrottlingBehaviourFactory throttlingBehaviourFactory = new LinuxThrottlingBehaviourFactory();
            IAgentTimeBasedSuppressConfigFactory timeBasedSuppressConfigFactory = new LinuxTimeBasedSuppressConfigFactory();

            // Create the shortcut enumerators/factories
            IShortcutEnumerator shortcutEnumerator = new LinuxShortcutEnumerator();
            IShortcutFactory shortcutFactory = new LinuxShortcutFactory();

            ISessionIdKeyConversion sessionIdKeyConversion = new SessionIdKeyConversion();

            // Create the SHA factory
            IAgentSHAFactory shaFactory = new LinuxAgentSHAFactory();
            // The delegate is bound to this instance, so BrokerAgent decides when
            // DoAgentStartWcfServices runs and which service ids it receives.
            BrokerAgent.StartWcfServices agentStartWcfServices = new BrokerAgent.StartWcfServices(DoAgentStartWcfServices);

            ILocalMappedAccount localMappedAccount = new LocalMappedAccount();

            IAgentClientChannelFactory clientChannelFactory = new LinuxClientChannelFactory();
            IWebsocketKey websocketKey = new WebsocketKey(); 
            IProtector protector = new DataProtector();

            //[LINUX_FEATURE_SET]
            ICasEventListenerFactory casEventListenerFactory = new CasEventListenerFactory();

            // Create the broker agent
            m_BrokerAgent = new BrokerAgent(
                BrokerAgentOS.Linux,
                registry,
                registryFactory,
                securityIdentifierFactory,
                ldapSearch,
                legacyCbp,
                policyTrigger,
                activatePlugin,
                performanceCounterFactory,
                memoryUsage,
                policyWriter,
                policySettingsFactory,
                isacSettingsFactory,
                agentStartWcfServices,
                agentADSupport,
                brokerAgentCdeEvents,
                eventLogFactory,
                agentNTEventLog,
                throttlingBehaviourFactory,
                timeBasedSuppressConfigFactory,
                shortcutEnumerator,
                shortcutFactory,
                sessionIdKeyConversion,
                obrotroWmiObjectFactory,
                wmiHelper,
                shaFactory,
                clientChannelFactory,
                localMappedAccount,
                websocketKey,
                protector,

                casEventListenerFactory     //[LINUX_FEATURE_SET]
                );
        }

        /// <summary>
        /// Counter setup comes first so the counter category is in place by the time
        /// m_BrokerAgent.Start runs.
        /// </summary>
        public void Start()
        {
            // Init the performance counters
            MonitorManager.InitPerformanceCounters(new CounterCreationDataFactory(),
                new CounterCreationDataCollectionFactory(),
                new PerformanceCounterFactory(),
                new PerformanceCounterCategoryFactory());
            // The category is added only when missing, so restarting the service does not try to
            // create it a second time.
            if (!PerformanceCounterCategory.GetInstance().Exists("ObrotroBrokerAgent"))
            {
                MonitorManager.AddPerformanceCounterCategories();
            }

            m_BrokerAgent.Start();
        }

        /// <summary>
        /// Shutdown is left entirely to the broker agent; nothing set up in Start is undone here.
        /// </summary>
        public void Stop()
        {
            m_BrokerAgent.Stop();
        }

        /// <summary>
        /// Starts the worker interface thread first, then builds one host address and registers
        /// each requested service against it in list order. An empty list registers nothing but
        /// still returns the started state.
        /// </summary>
        public BrokerAgentState DoAgentStartWcfServices(IList<ServiceId> servicesToStart)
        {
            Log.BrokerAgent.TraceInformation("DoAgentStartWcfServices: Setting up WCF services");
            Worker.StartWorkerInterfaceThread();

            // Joins the output of hostname -f with the agent's controller port, so host01 and port
            // 80 give host01:80; this string supplies the host and port part of every endpoint
            // address.
            string hostNameLowerCase = AgentUtils.ExecScript("/bin/hostname", "-f") + ":" + m_BrokerAgent.GetControllerPortNumber().ToString();
            // Ids are not deduplicated, so a repeated id sets its manager type again and calls
            // AddService again.
            foreach (ServiceId serviceId in servicesToStart)
            {
                InitAndStartWcfService(serviceId, hostNameLowerCase);
            }

            // Always reports that every service started; this method reports no failure.
            return BrokerAgentState.AllWcfServicesStarted;
        }

        // Common method to init and start a single service
        private void InitAndStartWcfService(ServiceId serviceId, string hostAddress)
        {
            Log.BrokerAgent.TraceInformation("Setting up ALL {0} WCF service", serviceId);
            // DynamicDataQuery sets its manager type but adds no endpoint, and unknown ids are
            // logged and skipped.
            switch (serviceId)
            {
                // Each case stores the implementing type in the matching proxy's static
                // ManagerType and then registers an endpoint named after the interface; these are
                // static assignments, so a later call for the same id overwrites the earlier one.
                case ServiceId.LaunchManager :
                    ProxyLaunch.ManagerType = typeof(LaunchManager);
                    AddServcie(hostAddress, "ILaunch");
                    break;
                case ServiceId.ConfigurationManager :
                    ProxyConfiguration.ManagerType = typeof(ConfigurationManagerService);
                    AddServcie(hostAddress, "IConfiguration");
                    break;
                case ServiceId.SessionManager :
                    ProxySessionManager.ManagerType = typeof(SessionManager);
                    AddServcie(hostAddress, "ISessionManager");
                    break;
                case ServiceId.QueryManager :
                    ProxyDynamicDataQuery.ManagerType = typeof(QueryManagerCBPv1);
                    break;
                case ServiceId.QueryAgentManager :
                    ProxyQueryAgent.ManagerType = typeof(QueryManagerCBPv1_5);
                    AddServcie(hostAddress, "IQueryAgent");
                    break;
                default :
                    Log.BrokerAgent.TraceError("Unknown ServiceId: {0}", serviceId);
                    break;
            }
        }

        /// <summary>
        /// Wraps a single endpoint in a new service reference and hands it to the agent. The
        /// interface name fills all three fields: it follows the fixed agent path in the address,
        /// sits between WsHttpBinding and EndpointLinux in the binding name, and is prefixed with
        /// the worker protocol namespace in the contract. For ILaunch the binding becomes
        /// WsHttpBindingILaunchEndpointLinux.
        /// </summary>
        private void AddServcie(string hostAddress, string interfaceName)
        {
            Protocol.Cbp.ServiceReference serviceRef = new Protocol.Cbp.ServiceReference();
            List<Protocol.Cbp.EndpointReference> lstEndpoint = new List<Protocol.Cbp.EndpointReference>();
            Protocol.Cbp.EndpointReference endpoint = new Protocol.Cbp.EndpointReference();
            // No port is added here because hostAddress already carries it.
            endpoint.Address = "http://" + hostAddress + "/Obrotro/VirtualDesktopAgent/" + interfaceName;
            endpoint.Binding = "WsHttpBinding" + interfaceName + "EndpointLinux";
            endpoint.Contract = "Obrotro.Fenvavel.Protocol.Worker." + interfaceName;
            lstEndpoint.Add(endpoint);
            serviceRef.Endpoints = lstEndpoint;
            m_BrokerAgent.AddService(serviceRef);
        }
    }
}
