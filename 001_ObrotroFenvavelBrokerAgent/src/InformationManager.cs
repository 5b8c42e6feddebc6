/*
 * Holds the agent's configuration and host identity for the rest of the agent. Platform
 * abstractions are installed once into process-wide static fields. Each instance then answers
 * settings by reading the policy registry key first, then the agent's own registry key, then a
 * built-in default. CheckForPolicyRegistryKey and CheckForRegistryKey lazily reopen those keys
 * before most reads, and ResetPolicyKey closes the policy key so the next read opens it again.
 * Some values are read fresh on every access; others are cached in fields after the first
 * successful read. Network address lists are gathered at construction and refreshed on demand
 * under one lock per list.
 */
using Obrotro.Fenvavel.BrokerAgent.Pal.WebsocketKey;
using Obrotro.Fenvavel.BrokerAgent.Pal.LocalMappedAccount;
using Obrotro.Fenvavel.BrokerAgent.Pal.DataProtection;
using Obrotro.Fenvavel.ADSupport;
using Obrotro.Fenvavel.BrokerAgent.Accessors;
using Obrotro.Fenvavel.BrokerAgent.EventLogManagement;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.Fenvavel.BrokerAgentUtilities;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.GroupPolicy.Accessors;
using static Obrotro.Fenvavel.BrokerAgent.PolicyUtilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Obrotro.Fenvavel.BrokerAgent.Pal.LdapSearch;
using Obrotro.Fenvavel.BrokerAgent.Pal.PolicyTrigger;
using Obrotro.Fenvavel.BrokerAgent.Pal.Plugin;
using Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter;
using Obrotro.Fenvavel.BrokerAgent.Pal.SessionIdKeyConversion;
using Obrotro.Fenvavel.LegacyCbp;
using Obrotro.Fenvavel.BrokerAgent.WMI;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Maintains a list of all services provided by this worker.
    /// </summary>
    public sealed class InformationManager : IInformationManager, IDisposable
    {
        /// <summary>
        /// Shared by every instance in the process. It selects the Linux or Windows path in the
        /// constructor, in UpdateAnycastIpAddressList and in ComputerSID. It stays Windows unless
        /// InitPalInstances is given another value.
        /// </summary>
        public static BrokerAgentOS g_BrokerAgentOS = BrokerAgentOS.Windows;
        /// <summary>
        /// Every direct LocalMachine access goes through this static: version reads in the
        /// constructor, lazy opening of both setting keys, the setters that write straight to the
        /// machine key, and the WebSocket reads. It must be non-null before any of those run.
        /// </summary>
        public static IRegistry g_Registry = null;
        public static IRegistryFactory g_RegistryFactory = null;
        public static ILdapSearch g_LdapSearch = null;
        public static IPolicyTrigger g_PolicyTrigger = null;
        public static IActivatePlugin g_ActivatePlugin = null;
        public static IMemoryUsage g_MemoryUsage = null;
        public static IPerformanceCounterFactory g_PerformanceCounterFactory = null;
        public static ISessionIdKeyConversion g_SessionIdKeyConversion = null;
        public static IIsacSettingsFactory g_IsacSettingsFactory = null;
        public static IObrotroWmiObjectFactory g_ObrotroWmiObjectFactory = null;
        public static IWmiHelper g_WmiHelper = null;
        public static IAgentClientChannelFactory g_ClientChannelFactory = null;
        // The host's SID factory (AgentService's ISecurityIdentifierFactory); GctUtils derives the
        // Linux data-protection entropy from it.
        public static ISecurityIdentifierFactory g_SidFactory = null;
        /// <summary>
        /// Like the SID factory above, these three are not set by InitPalInstances, so they stay
        /// null until some code assigns them directly.
        /// </summary>
        public static ILocalMappedAccount g_LocalMappedAccount = null;
        public static IWebsocketKey g_WebsocketKey = null;
        public static IProtector g_Protector = null;

        /// <summary>
        /// This must run before any InformationManager is constructed, because the constructor
        /// reads the registry through g_Registry. g_ClientChannelFactory, g_WmiHelper and
        /// g_ObrotroWmiObjectFactory are not assigned here.
        /// </summary>
        public static void InitPalInstances(BrokerAgentOS os, IRegistry registry, IRegistryFactory registryFactory, ILdapSearch ldapSearch, IIsacSettingsFactory isacSettingsFactory, IPolicyTrigger policyTrigger, IActivatePlugin activatePlugin, IMemoryUsage memoryUsage, IPerformanceCounterFactory performanceCounterFactory, ISessionIdKeyConversion sessionIdKeyConversion)
        {
            // Each argument overwrites its static field. A later call therefore changes the
            // behaviour of every existing instance as well, because the instances read these
            // statics on each access rather than copying them.
            g_BrokerAgentOS = os;
            g_Registry = registry;
            g_RegistryFactory = registryFactory;
            g_LdapSearch = ldapSearch;
            g_IsacSettingsFactory = isacSettingsFactory;
            g_PolicyTrigger = policyTrigger;
            g_ActivatePlugin = activatePlugin;
            g_MemoryUsage = memoryUsage;
            g_PerformanceCounterFactory = performanceCounterFactory;
            g_SessionIdKeyConversion = sessionIdKeyConversion;
        }
        
        /// <summary>
        /// Captured once at construction from AgentSupportMethods and never refreshed, so OsType
        /// and OsVersion report the values seen when the instance was built.
        /// </summary>
        private readonly string m_OSType;
        private readonly string m_OSVersion;
        /// <summary>
        /// On Linux this comes from the default value of the agent's version key and may stay null.
        /// On Windows it is the formatted version of the executing assembly.
        /// </summary>
        private readonly string m_BrokerAgentVersion;
        /// <summary>
        /// Set only from the Windows uninstall entry. When that is missing or empty, including on
        /// every Linux run, the constructor copies BrokerAgentVersion into it.
        /// </summary>
        private readonly string m_VdaVersion;
        /// <summary>
        /// The EventLogControl subkey under the agent key. Event-control lookups try it second,
        /// after the policy key's EventLogControl subkey. It stays null when the subkey cannot be
        /// opened.
        /// </summary>
        private readonly IRegistryKey m_EventLogRegistryKey;
        private readonly IRegistryKey m_PolicyEventLogRegistryKey;
        /// <summary>
        /// Guards Dispose(true) so that a second call does not dispose the registry keys again.
        /// </summary>
        private bool m_Disposed = false;
        /// <summary>
        /// Holds the literal "undefined" until the internal setter of VdaParentOUGuid replaces it.
        /// </summary>
        private string m_VdaOUGuid = "undefined";

        /// <summary>
        /// Each address list has its own lock object. The update methods replace and fill a list
        /// while holding its lock, and the readers take the same lock, so a reader never enumerates
        /// a list that is half built.
        /// </summary>
        private object m_AnycastIpAddressListLock = new object();
        private IList<IPAddressInformation> m_AnycastIpAddressList = new List<IPAddressInformation>();
        private object m_MulticastIpAddressListLock = new object();
        private IList<MulticastIPAddressInformation> m_MulticastIpAddressList = new List<MulticastIPAddressInformation>();
        private object m_UnicastIpAddressListLock = new object();
        private IList<UnicastIPAddressInformation> m_UnicastIpAddressList = new List<UnicastIPAddressInformation>();
        private object m_ComputerDnsIpAddressListLock = new object();
        private IList<IPAddress> m_ComputerDnsIpAddressList = new List<IPAddress>();
        /// <summary>
        /// Cached joined text for ComputerIPAddressList. It stays empty until a lookup yields a
        /// non-empty result, so empty results are retried on the next read.
        /// </summary>
        private string m_ComputerDnsIpAddressString = string.Empty;

        /// <summary>
        /// Set after the first failure to open the policy key, so that repeated failures in
        /// CheckForPolicyRegistryKey are logged only once per instance.
        /// </summary>
        private bool m_PolicyRegistryErrorLogged = false;

        /// <summary>
        /// Used by ResynchroniseTimeOnFailedRegister when neither key holds
        /// ResyncTimeOnFailedRegister.
        /// </summary>
        const bool DefaultResyncTimeOnFailedRegister = true;

        /// <summary>
        /// The INI file read by the two ProcessIniFile properties through GetPrivateProfileString.
        /// </summary>
        private const string PersonalityIniFileSpec = @"c:\personality.ini";
        private const string VdaDataSection = "VdaData";
        /// <summary>
        /// These two names serve both as INI member names under the VdaData section and as registry
        /// value names in HardCodedControllers and HardCodedSids.
        /// </summary>
        private const string ListOfDdcsMember = "ListOfDDCs";
        private const string ListOfSidsMember = "ListOfSIDs";

        // - constants used to define custom parameter defaults - //
        private const int DefaultControllerRegistrarPort = 80;
        /// <summary>
        /// Seconds. The default of 600 is ten minutes; StartupRetryDelayInSeconds returns it when
        /// the agent key lacks StartUpRetryDelaySec.
        /// </summary>
        private const int DefaultStartUpRetryDelaySeconds = 600;
        /// <summary>
        /// Seconds, so 240 is four minutes, returned by MaxStartupRetryDelayDeltaInSeconds when no
        /// value is configured.
        /// </summary>
        private const int DefaultMaxStartUpRetryDelayDeltaSeconds = 240;
        /// <summary>
        /// Seconds, so 120 is two minutes, returned by MaxRegistrationRetryPeriodInSeconds when no
        /// value is configured.
        /// </summary>
        private const int DefaultMaxRegistrationRetryPeriodSeconds = 120;
        /// <summary>
        /// Milliseconds: 30 × 60 × 1000 = 1,800,000, which is thirty minutes.
        /// </summary>
        private const int DefaultDesktopOUTimerIntervalMilliseconds = 30 * 60 * 1000;
        /// <summary>
        /// Seconds. HighAvailabilityRegistrationTimeout passes it to TimeSpan.FromSeconds, which
        /// gives 300 seconds.
        /// </summary>
        private const int DefaultHaRegistrationTimeout = 5 * 60; // 5 minutes
        /// <summary>
        /// Days. HaModeAvailableTime passes it as the days argument of the TimeSpan constructor.
        /// </summary>
        private const int DefaultHaAvailabilityPeriod = 30; // number of days
        /// <summary>
        /// Passed as the seconds argument of the TimeSpan constructor in
        /// HighAvailabilityListeningPeriod, so 86,400,000 seconds becomes 1000 days.
        /// </summary>
        private const int DefaultHaListeningPeriod = 86400000;
        /// <summary>
        /// Minutes. CommandQueueCleanupTimePeriod turns it into a TimeSpan of twenty minutes.
        /// </summary>
        private const int DefaultCmdqueueCleanupPeriod = 20;// in minutes
        /// <summary>
        /// MaxIconsToFetch uses this when the agent key is missing, and also when the key holds 0.
        /// </summary>
        private const int DefaultMaxIconsToFetch = 4;

        /// <summary>
        /// Defaults for each time-based suppression config: a threshold count of 3, a two-minute
        /// threshold window and a ten-minute quiet period. The registry stores the two durations in
        /// minutes too.
        /// </summary>
        private const int CDefaultSuppressThresholdCount = 3;
        private const int CDefaultThresholdWindowDurationInMinutes = 2;
        private const int CDefaultRemoveSuppressQuietDurationInMinutes = 10;

        // -  constants used for event log configuration
        private const int DefaultDisconnectExpirationTimeout = 120;
        /// <summary>
        /// Returned by RegistrationFailureFallbackCount when neither key holds a value.
        /// </summary>
        private const int DefaultRegistrationFailureFallbackCount = 7;

        /// <summary>
        /// Keeps the last result of EndpointPattern. When neither registry key is available, that
        /// getter returns the value from an earlier call rather than null.
        /// </summary>
        private string m_EndpointPattern = null;
        /// <summary>
        /// Last resolved port. If reading the registry throws, HardCodedControllerPort returns this
        /// earlier value, which is 0 before the first successful read.
        /// </summary>
        private int m_HardCodedControllerPort;
        /// <summary>
        /// DesktopOUTimerInterval sets this flag only after a read completes without an exception,
        /// so failed reads are retried on later calls.
        /// </summary>
        private bool m_DesktopOuTimerIntervalQueried = false;
        private int m_DesktopOuTimerInterval;
        /// <summary>
        /// Cached result of ResynchroniseTimeOnFailedRegister. The queried flag below records that
        /// it has been resolved, so the registry is read at most once per instance.
        /// </summary>
        private bool m_ResynchroniseTime;
        private bool m_ResynchroniseTimeQueried;
        /// <summary>
        /// Each nullable flag means "not read yet" while null. The matching property fills it once
        /// from the event-control registry and keeps it for the life of the instance.
        /// </summary>
        private bool? m_SuppressServiceStartupMessages;
        private bool? m_SuppressObtainedControllerListMessages;
        private bool? m_SuppressNotRegisteredWithAnyControllerMessages;
        private bool? m_SuppressPerControllerRegistrationMessages;
        private bool? m_SuppressPerControllerNameResolutionMessages;
        private bool? m_SuppressPerControllerUnauthorizedMessages;
        private bool? m_SuppressBrokeredSessionStatusMessages;
        private bool? m_SuppressStackConnectionStatusMessages;
        /// <summary>
        /// Null until first use. The property getters fill each config once with a fresh object
        /// through ReadTimeBasedEventControlConfig.
        /// </summary>
        private IAgentTimeBasedSuppressConfig m_UnauthorizedControllerTimeBasedConfig;
        private IAgentTimeBasedSuppressConfig m_PerControllerRegistrationTimeBasedConfig;
        /// <summary>
        /// Last parsed SID list. HardCodedSids returns it unchanged when parsing throws, and leaves
        /// it untouched when the configured list is empty.
        /// </summary>
        private ReadOnlyCollection<string> m_HardCodedSids = null;
        /// <summary>
        /// Backing store for ComputerSID. It is set by the simulated-mode constructor path, by the
        /// directory lookup, or from VirtualSid in non-domain-joined mode.
        /// </summary>
        private string m_WorkerSID;
        private string m_PersistentDataLocation;
        /// <summary>
        /// Services registered through AddService. There is no lock and no duplicate check;
        /// Services hands out this same list.
        /// </summary>
        private readonly IList<ServiceReference> m_WorkerServices;

        /// <summary>
        /// Parsed from the WebSocket key on first successful read, or set directly. VirtualSid is
        /// derived from it.
        /// </summary>
        private Guid? m_VdaInstanceId = null;
        private string m_VirtualSid;
        /// <summary>
        /// Zero means not yet determined. MaxIconsToFetch replaces 0 with a positive count and then
        /// caches it.
        /// </summary>
        private int m_MaxIconsToFetch;

        #region Constructor, etc.

        /// <summary>
        /// The two keys become VdaRegistryKey and PolicyRegistryReadKey and are disposed by
        /// Dispose, so the caller hands over ownership. portNumber and computerSid are applied only
        /// in simulated modes, and computerName only in SimulatedSecondary mode.
        /// </summary>
        public InformationManager(IRegistryKey registryKey, IRegistryKey policyRegistryKey, VdaExecutionMode vdaExecMode, int portNumber, string computerName, string computerSid)
        {
            VdaRegistryKey = registryKey;
            PolicyRegistryReadKey = policyRegistryKey;

            m_WorkerServices = new List<ServiceReference>();

            m_OSType = AgentSupportMethods.OSType;
            m_OSVersion = AgentSupportMethods.OSVersion;

            // On Linux the agent version comes from the default value of a versions key.
            // m_VdaVersion is not set on this path, so the fallback below makes both versions
            // equal.
            if (g_BrokerAgentOS == BrokerAgentOS.Linux)
            {
                using (var versionKey = g_Registry.LocalMachine.OpenSubkey(@"Software\Obrotro\Versions\Obrotro Virtual Desktop Agent"))
                {
                    if (versionKey != null)
                    {
                        // The explicit string cast requires the default value to be a string. If
                        // the key exists without it, the result is null and BrokerAgentVersion
                        // stays null.
                        m_BrokerAgentVersion = (string)versionKey.GetValue("(Default)");
                        Log.BrokerAgent.TraceInformation("BrokerAgentVerion: {0}", m_BrokerAgentVersion);
                    }
                }
            }
            else
            {
                // Best available versions, in case of failure (i.e. include agent build).
                Version brokerAgentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                // The assembly version is formatted as Major.Minor.Build.Revision with the
                // invariant culture. This value remains the agent version even when the uninstall
                // entry supplies a different VDA version.
                var formattedAgentVersion = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}.{1}.{2}.{3}",
                    brokerAgentVersion.Major,
                    brokerAgentVersion.Minor,
                    brokerAgentVersion.Build,
                    brokerAgentVersion.Revision);

                m_BrokerAgentVersion = formattedAgentVersion;

                // The DisplayVersion of the Windows uninstall entry is preferred for VdaVersion.
                // If the entry or value is absent, the fallback below uses the assembly version.
                using (var uninstallKey = g_Registry.LocalMachine.OpenSubkey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Obrotro Virtual Desktop Agent"))
                {
                    if (uninstallKey != null)
                    {
                        m_VdaVersion = (string)uninstallKey.GetValue("DisplayVersion");
                    }
                }
            }

            // Ensures VdaVersion is never left empty when BrokerAgentVersion is available, for
            // example on Linux or when the uninstall entry has no DisplayVersion.
            if (String.IsNullOrEmpty(m_VdaVersion))
            {
                m_VdaVersion = m_BrokerAgentVersion;
            }

            // A failure to open EventLogControl only leaves the field null. The event-control
            // readers then skip this root and use the policy root or the defaults.
            try
            {
                if (registryKey != null)
                {
                    m_EventLogRegistryKey = registryKey.OpenSubkey("EventLogControl");
                }
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("Cannot open or failed to find Event Log Control registry key. Error Details {0}", ex);
            }

            // The address lists are filled before any caller can read them. The anycast update
            // returns at once on Linux, so that list stays empty there.
            UpdateAnycastIpAddressList();
            UpdateMulticastIpAddressList();
            UpdateUnicastIpAddressList();
            UpdateComputerDnsIPAddressList();

            // The policy EventLogControl subkey is the first root consulted by
            // ReadBooleanEventControlConfig and ReadTimeBasedEventControlConfig.
            try
            {
                if (policyRegistryKey != null)
                {
                    m_PolicyEventLogRegistryKey = policyRegistryKey.OpenSubkey("EventLogControl");
                }
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("Cannot open or failed to find Policy Event Log Control registry key. Error Details: {0}", ex);
            }

            if (m_EventLogRegistryKey == null && m_PolicyEventLogRegistryKey == null)
            {
                Log.BrokerAgent.TraceInformation("Event log control registry key is not present, so defaults will be used");
            }
            
            // IcaNotifyOnly is a snapshot taken here. Later registry changes are not seen through
            // it; only the public setter changes it afterwards.
            IcaNotifyOnly = IcaNotifyOnlyInternal;
            // The private setter writes IdentityLocation into the State2 subkey of VdaRegistryKey.
            // Construction therefore needs a non-null registry key whose State2 subkey can be
            // opened for writing.
            PersistentDataLocation = AgentSupportMethods.PersistentDataLocation;

            // In simulated mode, we may need to create a simulated "SID" to uniquely identify 
            //   our simulated broker agent endpoint from other broker agent endpoints in the same process.
            if (vdaExecMode != VdaExecutionMode.Normal)
            {
                // In Normal mode PortNumber stays 0 and ComputerSID is resolved lazily from the
                // directory; simulated endpoints take both values from the arguments instead.
                PortNumber = portNumber;
                ComputerSID = computerSid;
                AoTracing.AoTraceInfo("Setting Simulated ComputerSID {0}", string.IsNullOrEmpty(computerSid) ? "<EMPTY>" : computerSid);
            }

            // Always do policy processing, one way or another
            if (vdaExecMode == VdaExecutionMode.SimulatedSecondary)
            {
                // Each secondary simulated endpoint gets its own subkey, for example Policy\HOST2
                // for computerName HOST2. CurrentSettingsVersion and RegisteredDdcFqdn then store
                // their values apart from the other endpoints.
                RegistryPolicyName = @"Policy\" + computerName;
            }
            else
            {
                RegistryPolicyName = @"Policy";
            }

            VdaExecutionModeValue = vdaExecMode;

        }

        #endregion

        public string OsType
        {
            get
            {
                return m_OSType;
            }
        }

        public string OsVersion
        {
            get
            {
                return m_OSVersion;
            }
        }

        public string BrokerAgentVersion
        {
            get
            {
                return m_BrokerAgentVersion;
            }
        }

        public string VdaVersion
        {
            get
            {
                return m_VdaVersion;
            }
        }

        /// <summary>
        /// The subkey name, relative to VdaRegistryKey, under which CurrentSettingsVersion and
        /// RegisteredDdcFqdn are read and written.
        /// </summary>
        public string RegistryPolicyName { get; private set; }
        public IRegistryKey RegistryReadKey
        {
            get { return VdaRegistryKey; }
        }

        /// <summary>
        /// Either the key passed to the constructor or one opened lazily by
        /// CheckForPolicyRegistryKey. ResetPolicyKey sets it back to null so the next read reopens
        /// it.
        /// </summary>
        public IRegistryKey PolicyRegistryReadKey { get; private set; }

        #region IInformationManager parameter get methods

        /// <summary>
        /// Get the Organizational Unit for the VDA sourced from the registry.
        /// </summary>
        public string OrganizationalUnitGuid
        {
            // A non-empty policy FarmGUID wins. An empty string, or a value that is not a string,
            // falls through to the agent key. The result is null when that key is unavailable.
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    string ou = PolicyRegistryReadKey.GetValue("FarmGUID") as string;
                    if (!String.IsNullOrEmpty(ou))
                    {
                        return ou;
                    }
                }

                if (VdaRegistryKey == null)
                {
                    return null;
                }
                
                return VdaRegistryKey.GetValue("FarmGUID") as string;
            }
        }

        public bool SupportMultipleForestEnvironment
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    // The `as int?` conversion turns a value of any other registry type into null,
                    // which counts as absent. A policy value of 0 still wins over the agent key
                    // and yields false.
                    int? smfEnv = PolicyRegistryReadKey.GetValue("SupportMultipleForest") as int?;
                    if (smfEnv.HasValue)
                    {
                        return smfEnv != 0;
                    }
                }

                if (VdaRegistryKey == null)
                {
                    return false;
                }
                
                // Without a usable policy value, only a non-zero integer in the agent key yields
                // true; missing or non-integer values give false.
                int? mfEnv = VdaRegistryKey.GetValue("SupportMultipleForest") as int?;
                return mfEnv != null && mfEnv != 0;
            }
        }

        public string HardCodedControllers
        {
            get
            {
                // Returns the raw controller string without splitting it. An empty policy value
                // falls back to the agent key, and any exception is logged and leaves whatever was
                // read before it.
                string controllerList = null;
                Log.BrokerAgent.TraceEntry("HardCodedControllers");
                try
                {
                    CheckForPolicyRegistryKey();
                    CheckForRegistryKey();
                    if(PolicyRegistryReadKey != null)
                    {
                        controllerList = PolicyRegistryReadKey.GetValue(ListOfDdcsMember) as string;
                    }

                    if (string.IsNullOrEmpty(controllerList) && VdaRegistryKey != null)
                    {
                        controllerList = VdaRegistryKey.GetValue(ListOfDdcsMember) as string;
                    }
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("HardCodedControllers - Exception {0}", ex);
                }

                Log.BrokerAgent.TraceExit("HardCodedControllers");
                return controllerList;
            }
        }

        /// <summary>
        /// The list is rebuilt from the registry on each access. The field only preserves the
        /// previous list for the case where rebuilding throws.
        /// </summary>
        public ReadOnlyCollection<string> HardCodedSids
        {
            get
            {
                try
                {
                    CheckForPolicyRegistryKey();
                    CheckForRegistryKey();
                    string sidList = null;
                    if (PolicyRegistryReadKey != null)
                    {
                        sidList = PolicyRegistryReadKey.GetValue(ListOfSidsMember) as string;
                    }

                    if (string.IsNullOrEmpty(sidList) && VdaRegistryKey != null)
                    {
                        sidList = VdaRegistryKey.GetValue(ListOfSidsMember) as string;
                    }

                    // An empty or absent list returns null without clearing m_HardCodedSids, so
                    // that field may still hold an older list.
                    if (String.IsNullOrEmpty(sidList))
                    {
                        return null;
                    }

                    // Only spaces separate entries here, unlike the INI readers, which also split
                    // on commas and semicolons. For example "A  B" gives [A, B]; "A,B" stays one
                    // entry.
                    var sidCollection = sidList
                        .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(sid => sid.Trim())
                        .ToList();

                    m_HardCodedSids = new ReadOnlyCollection<string>(sidCollection);
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("HardCodedControllers - Exception {0}", ex);
                }
                return m_HardCodedSids;
            }
        }

        public int HardCodedControllerPort
        {
            get
            {
                try
                {
                    CheckForPolicyRegistryKey();
                    CheckForRegistryKey();

                    int? port = null;

                    if (PolicyRegistryReadKey != null)
                    {
                        port = PolicyRegistryReadKey.GetValue("ControllerRegistrarPort") as int?;
                    }

                    if (port == null && VdaRegistryKey != null)
                    {
                        port = VdaRegistryKey.GetValue("ControllerRegistrarPort") as int?;
                    }
                    // A policy value wins, then the agent key, then 80. For example, with neither
                    // key holding ControllerRegistrarPort the result is 80; with the policy set to
                    // 8080 the result is 8080 regardless of the agent key.
                    m_HardCodedControllerPort = port != null ? port.Value : InformationManager.DefaultControllerRegistrarPort;
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("HardCodedControllers - Exception {0}", ex);
                }
                return m_HardCodedControllerPort;
            }
        }


        /// <summary>
        /// Unlike most flags, this one defaults to true: an absent agent key, or a missing or
        /// non-integer value, enables auto update. Only an explicit 0 disables it.
        /// </summary>
        public bool EnableAutoUpdateOfControllers
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    int? isEnableAutoUpdate = PolicyRegistryReadKey.GetValue("EnableAutoUpdateOfControllers") as int?;
                    if (isEnableAutoUpdate.HasValue)
                    {
                        return isEnableAutoUpdate != 0;
                    }
                }

                if (VdaRegistryKey == null)
                {
                    return true;
                }
                
                int? enableAutoUpdate = VdaRegistryKey.GetValue("EnableAutoUpdateOfControllers") as int?;
                return enableAutoUpdate == null || enableAutoUpdate != 0;
            }
        }

        /// <summary>
        /// Only the agent key is consulted; the policy key plays no part in this flag.
        /// </summary>
        public bool RegistryOverridesAutoUpdate 
        {
            get
            {
                CheckForRegistryKey();
                if (VdaRegistryKey != null)
                {
                    int? regOverrides = VdaRegistryKey.GetValue("RegistryOverridesAutoUpdate") as int?;
                    return regOverrides != null && regOverrides != 0;
                }
                return false;
            }
            set
            {
                // The setter writes through g_Registry to the machine key opened for writing, not
                // through VdaRegistryKey. It stores 1 or 0, which the getter's non-zero test reads
                // back.
                using (var subKey = g_Registry.LocalMachine.OpenSubkey(@"Software\Obrotro\VirtualDesktopAgent", true))
                {
                    subKey.SetValue("RegistryOverridesAutoUpdate", value ? 1 : 0);
                }
            }
        }

        public bool DisableIdleSessionReporting
        {
            get
            {
                // Follows the common order: an integer policy value wins even when it is 0, then
                // the agent key, and false when neither provides one.
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    int? isDisableIdleSessionReporting = PolicyRegistryReadKey.GetValue("DisableIdleSessionReporting") as int?;
                    if (isDisableIdleSessionReporting.HasValue)
                    {
                        return isDisableIdleSessionReporting != 0;
                    }
                }

                if (VdaRegistryKey == null)
                {
                    return false;
                }

                int? disableIdleSessionReporting = VdaRegistryKey.GetValue("DisableIdleSessionReporting") as int?;
                return disableIdleSessionReporting != null && disableIdleSessionReporting != 0;
            }
        }

        public int DesktopOUTimerInterval
        {
            get
            {
                if (!m_DesktopOuTimerIntervalQueried)
                {
                    try
                    {
                        // The default is assigned before anything that can throw, so a failed read
                        // still returns thirty minutes, and the unset query flag makes the next
                        // call try again.
                        m_DesktopOuTimerInterval = DefaultDesktopOUTimerIntervalMilliseconds;
                        CheckForPolicyRegistryKey();
                        CheckForRegistryKey();

                        int? desktopOuTimeInterval = null;
                        if (PolicyRegistryReadKey != null)
                        {
                            desktopOuTimeInterval = PolicyRegistryReadKey.GetValue("DesktopOuTimerInterval") as int?;
                        }

                        // The policy value wins; the agent key is read only when the policy has no
                        // integer value. For example, with only the agent key at 600000 the
                        // interval becomes 600000 ms, which is ten minutes.
                        if ((desktopOuTimeInterval == null) && (VdaRegistryKey != null))
                        {
                            desktopOuTimeInterval = VdaRegistryKey.GetValue("DesktopOuTimerInterval") as int?;
                        }

                        if (desktopOuTimeInterval != null)
                        {
                            m_DesktopOuTimerInterval = desktopOuTimeInterval.Value;
                        }

                        m_DesktopOuTimerIntervalQueried = true;
                    }
                    catch
                    {
                        Log.BrokerAgent.TraceInformation("InformationManager: Failed to read desktopOuTimerInterval, using default value.");
                    }
                }
                return m_DesktopOuTimerInterval;
            }
        }

        public string EndpointPattern
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();
                // The policy value is stored into the field first. An empty result then lets the
                // agent key's value replace it.
                if(PolicyRegistryReadKey != null)
                {
                    m_EndpointPattern = PolicyRegistryReadKey.GetValue("RegistrarEndpointPattern") as string;
                }

                if (String.IsNullOrEmpty(m_EndpointPattern) && VdaRegistryKey != null)
                {
                    m_EndpointPattern = VdaRegistryKey.GetValue("RegistrarEndpointPattern") as string;
                }
                return m_EndpointPattern;
            }
        }

        public ReadOnlyCollection<string> ProcessIniFileListOfDDCs
        {
            get
            {
                ReadOnlyCollection<string> controllers = null;
                Log.BrokerAgent.TraceEntry("ProcessIniFileListOfDDCs");
                try
                {
                    var returnValue = new StringBuilder(1024);
                    // GetPrivateProfileString copies at most 1024 characters into the buffer and
                    // returns the count copied. With the empty default, a missing file, section or
                    // member gives 0 and the property returns null.
                    if(WinApi32.GetPrivateProfileString(InformationManager.VdaDataSection, InformationManager.ListOfDdcsMember, "", returnValue, 1024, InformationManager.PersonalityIniFileSpec) > 0)
                    {
                        string controllerList = returnValue.ToString();
                        if (String.IsNullOrEmpty(controllerList))
                        {
                            return null;
                        }
                        // Commas, spaces and semicolons all separate entries, and empty pieces are
                        // dropped. For example "ddc1, ddc2;ddc3" yields [ddc1, ddc2, ddc3].
                        controllers = new ReadOnlyCollection<string>(controllerList.Split(new[] { ',', ' ', ';' },
                            StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim())
                            .ToList());
                    }
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("ProcessIniFileListOfDDCs - Exception {0}", ex);
                }
                Log.BrokerAgent.TraceExit("ProcessIniFileListOfDDCs");
                return controllers;
            }
        }
        public ReadOnlyCollection<string> ProcessIniFileListOfSids
        {
            get
            {
                ReadOnlyCollection<string> sids = null;
                Log.BrokerAgent.TraceEntry("ProcessIniFileListOfSids");
                try
                {
                    var returnValue = new StringBuilder(1024);
                    // Parses the SID member of the same INI section with the same separators and
                    // buffer limit as the controller list. Any failure is logged and gives null.
                    if (WinApi32.GetPrivateProfileString(InformationManager.VdaDataSection, InformationManager.ListOfSidsMember, "", returnValue, 1024, InformationManager.PersonalityIniFileSpec) > 0)
                    {
                        string sidList = returnValue.ToString();
                        if (String.IsNullOrEmpty(sidList))
                        {
                            return null;
                        }
                        sids = new ReadOnlyCollection<string>(sidList.Split(new[] { ',', ' ', ';' },
                            StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim())
                            .ToList());
                    }
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("ProcessIniFileListOfSids - Exception {0}", ex);
                }
                Log.BrokerAgent.TraceExit("ProcessIniFileListOfSids");
                return sids;
            }
        }

        public int StartupRetryDelayInSeconds
        {
            get
            {
                // Only the agent key is read; no policy value exists for this delay.
                CheckForRegistryKey();

                int delay = InformationManager.DefaultStartUpRetryDelaySeconds;

                if (VdaRegistryKey != null)
                {
                    // GetValue's default argument supplies 600 when the value is missing. A value
                    // that is not an integer becomes null through `as` and also leaves the
                    // 600-second default.
                    int? delayfromRegKey = VdaRegistryKey.GetValue("StartUpRetryDelaySec", InformationManager.DefaultStartUpRetryDelaySeconds) as int?;
                    if (delayfromRegKey != null)
                    {
                        delay = delayfromRegKey.Value;
                    }
                }

                return delay;
            }
        }

        public int MaxStartupRetryDelayDeltaInSeconds
        {
            get
            {
                CheckForRegistryKey();

                int delay = InformationManager.DefaultMaxStartUpRetryDelayDeltaSeconds;

                if (VdaRegistryKey != null)
                {
                    // Same lookup as StartupRetryDelayInSeconds: missing or non-integer values
                    // give the 240-second default.
                    int? delayfromRegKey = VdaRegistryKey.GetValue("MaxStartUpRetryDelayDeltaSec", InformationManager.DefaultMaxStartUpRetryDelayDeltaSeconds) as int?;
                    if (delayfromRegKey != null)
                    {
                        delay = delayfromRegKey.Value;
                    }
                }

                return delay;
            }
        }

        public int MaxRegistrationRetryPeriodInSeconds
        {
            get
            {
                CheckForRegistryKey();

                int delay = InformationManager.DefaultMaxRegistrationRetryPeriodSeconds;

                if (VdaRegistryKey != null)
                {
                    // Same lookup again, with a default of 120 seconds when the value is missing
                    // or not an integer.
                    int? delayfromRegKey = VdaRegistryKey.GetValue("MaxRegistrationRetryPeriodSec", InformationManager.DefaultMaxRegistrationRetryPeriodSeconds) as int?;
                    if (delayfromRegKey != null)
                    {
                        delay = delayfromRegKey.Value;
                    }
                }

                return delay;
            }
        }

        public int? CurrentSettingsVersion
        {
            get
            {
                CheckForRegistryKey();
                int? re = null;
                if (VdaRegistryKey != null)
                {
                    // The value lives in the RegistryPolicyName subkey, so each simulated
                    // secondary endpoint keeps its own settings version. A missing subkey gives
                    // null.
                    using (var subKey = VdaRegistryKey.OpenSubkey(RegistryPolicyName))
                    {
                        if (subKey != null)
                        {
                            re = subKey.GetValue("CurrentSettingsVersion") as int?;
                        }
                    }
                }
                return re;
            }
            set
            {
                CheckForRegistryKey();
                if (VdaRegistryKey != null)
                {
                    // The setter opens the same subkey for writing and expects it to exist,
                    // because the result of OpenSubkey is used without a null check.
                    using (var subKey = VdaRegistryKey.OpenSubkey(RegistryPolicyName, true))
                    {
                        subKey.SetValue("CurrentSettingsVersion", value);
                    }
                }
            }
        }

        public string RegisteredDdcFqdn
        {
            get
            {
                CheckForRegistryKey();
                string registeredDdcFqdn = null;
                if (VdaRegistryKey != null)
                {
                    // Persisted per endpoint under RegistryPolicyName, so the value survives
                    // restarts, unlike RegisteredDdcIp below.
                    using (var subKey = VdaRegistryKey.OpenSubkey(RegistryPolicyName))
                    {
                        if (subKey != null)
                        {
                            registeredDdcFqdn = subKey.GetValue("RegisteredDdcFqdn") as string;
                        }
                    }
                }
                return registeredDdcFqdn;
            }
            set
            {
                CheckForRegistryKey();
                if (VdaRegistryKey != null)
                {
                    using (var subKey = VdaRegistryKey.OpenSubkey(RegistryPolicyName, true))
                    {
                        subKey.SetValue("RegisteredDdcFqdn", value);
                    }
                }
            }
        }

        /// <summary>
        /// Held only in memory. Nothing in this class writes it to the registry.
        /// </summary>
        public string RegisteredDdcIp { get; set; }

        public bool ResynchroniseTimeOnFailedRegister
        {
            get
            {
                if (!m_ResynchroniseTimeQueried)
                {
                    CheckForPolicyRegistryKey();
                    CheckForRegistryKey();

                    int? resyncTime = null;
                    if (PolicyRegistryReadKey != null)
                    {
                        resyncTime = PolicyRegistryReadKey.GetValue("ResyncTimeOnFailedRegister") as int?;
                    }

                    if ((resyncTime == null) && (VdaRegistryKey != null))
                    {
                        resyncTime = VdaRegistryKey.GetValue("ResyncTimeOnFailedRegister") as int?;
                    }

                    // For example, a stored 0 gives false, any other integer gives true, and no
                    // integer in either key gives the default of true. The result is cached, so
                    // later registry edits are not seen.
                    if (resyncTime != null)
                    {
                        m_ResynchroniseTime = (resyncTime.Value != 0);
                    }
                    else
                    {
                        m_ResynchroniseTime = InformationManager.DefaultResyncTimeOnFailedRegister;
                    }
                    m_ResynchroniseTimeQueried = true;
                }

                return m_ResynchroniseTime;
            }
        }

        #endregion

        #region public properties

        public IRegistryKey VdaRegistryKey { get; private set; }

        /// <summary>
        /// Set from outside; this class only stores the reference.
        /// </summary>
        public IAgentEventLogManager EventLogManager { get; set; }

        /// <summary>
        /// Builds a new config object on each call, with a threshold of 3, a two-minute window and
        /// a ten-minute quiet period. The readers below mutate the object they receive, so the
        /// fresh object keeps them from affecting each other.
        /// </summary>
        private static IAgentTimeBasedSuppressConfig ConstructDefaultTimeBasedConfig()
        {
            return BrokerAgent.BrokerAgentTimeBasedSuppressConfig.CreateTimeBasedSuppressConfig(
                CDefaultSuppressThresholdCount,
                TimeSpan.FromMinutes(CDefaultThresholdWindowDurationInMinutes),
                TimeSpan.FromMinutes(CDefaultRemoveSuppressQuietDurationInMinutes));
        }

        /// <summary>
        /// Returns true once the group subkey under the given root has been opened and read,
        /// whether or not SuppressRepeatedMessage was present. result always starts as defaultValue
        /// and changes only when an integer value is found.
        /// </summary>
        private static bool TryReadBooleanFromEventRegistry(IRegistryKey eventLogControlRegistryKeyRoot, string eventGroupKeyName, bool defaultValue, out bool result)
        {
            bool everTriedToRead = false;
            result = defaultValue;
            try
            {
                if (eventLogControlRegistryKeyRoot != null)
                {
                    using (var eventKey = eventLogControlRegistryKeyRoot.OpenSubkey(eventGroupKeyName))
                    {
                        int? resultValue = eventKey.GetValue("SuppressRepeatedMessage") as int?;
                        if (resultValue != null)
                        {
                            result = resultValue.Value != 0;
                            Log.BrokerAgent.TraceInformation("Obtained value {0} for registry value {1}\\{2}", result, eventKey, "SuppressRepeatedMessage");
                        }
                        // This is set even when the value is absent. A group subkey present under
                        // the policy root therefore stops the fallback to the non-policy root and
                        // yields the default.
                        everTriedToRead = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while opening or reading is logged; the method then returns false
                // with result still holding the default, so the caller tries the next root.
                Log.BrokerAgent.TraceError("Cannot read registry key {0}\\{1}, Error details {2}", eventLogControlRegistryKeyRoot, eventGroupKeyName, ex);
            }
            return everTriedToRead;
        }
        
        private static bool TryReadTimeBasedSuppressConfigFromEventRegistry(
            IRegistryKey eventLogControlRegistryKeyRoot, 
            string eventGroupKeyName, 
            IAgentTimeBasedSuppressConfig defaultValue, 
            out IAgentTimeBasedSuppressConfig result)
        {
            bool everTriedToRead = false;
            // result refers to the same object as defaultValue, so the assignments below change
            // that object in place. Fields left unchanged keep the defaults it was built with.
            result = defaultValue;

            try
            {
                if (eventLogControlRegistryKeyRoot != null)
                {
                    using (var eventKey = eventLogControlRegistryKeyRoot.OpenSubkey(eventGroupKeyName))
                    {
                        // GetValue's default argument makes a missing value read as 3. Only a
                        // value of another type becomes null here and keeps the existing field.
                        int? resultValue = eventKey.GetValue("SuppressThresholdCount", CDefaultSuppressThresholdCount) as int?;
                        if (resultValue != null)
                        {
                            result.SuppressThresholdCount = resultValue.Value;
                        }

                        // This registry is using minutes, be careful
                        resultValue = eventKey.GetValue("ThresholdWindowDurationMinutes", CDefaultThresholdWindowDurationInMinutes) as int?;
                        if (resultValue != null)
                        {
                            // Example: ThresholdWindowDurationMinutes set to 5 gives a five-minute
                            // window. An absent value gives two minutes through the default
                            // argument.
                            result.ThresholdWindowDuration = TimeSpan.FromMinutes(resultValue.Value);
                        }

                        // This registry is using minutes, be careful
                        resultValue = eventKey.GetValue("UnsuppressQuietDurationMinutes", CDefaultRemoveSuppressQuietDurationInMinutes) as int?;
                        if (resultValue != null)
                        {
                            result.RemoveSuppressQuietDuration = TimeSpan.FromMinutes(resultValue.Value);
                        }
                        // As with the boolean reader, reaching this line blocks the fallback to
                        // the next root, even if every value came from the defaults.
                        everTriedToRead = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("Cannot read registry key {0}\\{1}, Error details {2}", eventLogControlRegistryKeyRoot, eventGroupKeyName, ex);
            }
            return everTriedToRead;
        }

        /// <summary>
        /// Lookup order: the policy EventLogControl root, then the agent's EventLogControl root,
        /// then defaultValue. The first root whose group subkey can be read decides the result,
        /// even when that subkey lacks the value.
        /// </summary>
        private bool ReadBooleanEventControlConfig(string registryKey, string settingsName, bool defaultValue)
        {
            Log.BrokerAgent.TraceInformation("{0} not yet determined; reading from registry", settingsName);

            bool ret;
            if (TryReadBooleanFromEventRegistry(m_PolicyEventLogRegistryKey, registryKey, defaultValue, out ret))
            {
                Log.BrokerAgent.TraceInformation("Setting {0} to {1} from policy based settings", settingsName, ret);
            }
            else if (TryReadBooleanFromEventRegistry(m_EventLogRegistryKey, registryKey, defaultValue, out ret))
            {
                Log.BrokerAgent.TraceInformation("Setting {0} to {1} from non-policy settings", settingsName, ret);
            }
            else
            {
                Log.BrokerAgent.TraceInformation("Setting {0} to default {1}", settingsName, ret);
            }

            return ret;
        }

        private IAgentTimeBasedSuppressConfig ReadTimeBasedEventControlConfig(string registryKey, string settingsName)
        {
            IAgentTimeBasedSuppressConfig ret;
            // Each attempt gets its own fresh default. A partly applied first attempt that then
            // fails cannot leak its values into the second attempt or the default branch.
            if (TryReadTimeBasedSuppressConfigFromEventRegistry(m_PolicyEventLogRegistryKey, registryKey, ConstructDefaultTimeBasedConfig(), out ret))
            {
                Log.BrokerAgent.TraceInformation("Setting {0} to {1} from policy based settings", settingsName, ret);
            }
            else if (TryReadTimeBasedSuppressConfigFromEventRegistry(m_EventLogRegistryKey, registryKey, ConstructDefaultTimeBasedConfig(), out ret))
            {
                Log.BrokerAgent.TraceInformation("Setting {0} to {1} from non-policy settings", settingsName, ret);
            }
            else
            {
                Log.BrokerAgent.TraceInformation("Setting {0} to default {1}", settingsName, ret);
            }

            return ret;
        }

        public bool SuppressServiceStartupMessages
        {
            get
            {
                if (!m_SuppressServiceStartupMessages.HasValue)
                {
                    // Cached after the first read. Like most suppression flags, it defaults to
                    // true, meaning repeated messages are suppressed when nothing is configured.
                    m_SuppressServiceStartupMessages = ReadBooleanEventControlConfig("ServiceStartUp", 
                        "Suppress Service Startup Messages Configuration",
                        true);
                }
                return m_SuppressServiceStartupMessages.Value;
            }
        }

        public bool SuppressObtainedControllerListMessages
        {
            get
            {
                if (!m_SuppressObtainedControllerListMessages.HasValue)
                {
                    m_SuppressObtainedControllerListMessages = ReadBooleanEventControlConfig("ObtainingControllerList",
                        "Suppress Obtained Controller List Messages Configuration",
                        true);
                }
                return m_SuppressObtainedControllerListMessages.Value;
            }
        }

        public bool SuppressFailedToRegisterWithAnyControllerMessages
        {
            get
            {
                if (!m_SuppressNotRegisteredWithAnyControllerMessages.HasValue)
                {
                    // This flag and SuppressPerControllerRegistrationMessages both read
                    // SuppressRepeatedMessage from the same Registration group, so one registry
                    // value controls both.
                    m_SuppressNotRegisteredWithAnyControllerMessages = ReadBooleanEventControlConfig("Registration",
                        "Suppress Failed to registry with any controller messages Configuration",
                        true);
                }
                return m_SuppressNotRegisteredWithAnyControllerMessages.Value;
            }
        }

        public bool SuppressPerControllerRegistrationMessages
        {
            get
            {
                if (!m_SuppressPerControllerRegistrationMessages.HasValue)
                {
                    m_SuppressPerControllerRegistrationMessages = ReadBooleanEventControlConfig("Registration",
                        "Suppress per controller registration messages Configuration",
                        true);
                }
                return m_SuppressPerControllerRegistrationMessages.Value;
            }
        }

        public IAgentTimeBasedSuppressConfig PerControllerRegistrationTimeBasedSuppressConfig
        {
            get
            {
                // The null-coalescing assignment reads the Registration group only on the first
                // access and returns the cached object afterwards.
                return m_PerControllerRegistrationTimeBasedConfig
                    ?? (m_PerControllerRegistrationTimeBasedConfig = ReadTimeBasedEventControlConfig("Registration", "Suppress per controller registration messages Configuration"));
            }
        }

        public bool SuppressPerControllerNameResolutionMessages
        {
            get
            {
                if (!m_SuppressPerControllerNameResolutionMessages.HasValue)
                {
                    m_SuppressPerControllerNameResolutionMessages = ReadBooleanEventControlConfig("ControllerDNSResolution",
                        "Suppress per controller name resolution messages Configuration",
                        true);
                }
                return m_SuppressPerControllerNameResolutionMessages.Value;
            }
        }

        public bool SuppressPerControllerAuthorizationMessages
        {
            get
            {
                if (!m_SuppressPerControllerUnauthorizedMessages.HasValue)
                {
                    m_SuppressPerControllerUnauthorizedMessages = ReadBooleanEventControlConfig("UnauthorizedController",
                        "Suppress per controller authorization messages Configuration",
                        true);
                }
                return m_SuppressPerControllerUnauthorizedMessages.Value;
            }
        }

        public IAgentTimeBasedSuppressConfig ControllerAuthorizationTimeBasedSuppressConfig
        {
            get
            {
                // Same caching as the registration config, but the values come from the
                // UnauthorizedController group.
                return m_UnauthorizedControllerTimeBasedConfig
                    ?? (m_UnauthorizedControllerTimeBasedConfig = ReadTimeBasedEventControlConfig("UnauthorizedController", "Time based per controller authorization messages suppression configuration"));
            }
        }

        public bool SuppressBrokeredSessionMessages
        {
            get
            {
                if (!m_SuppressBrokeredSessionStatusMessages.HasValue)
                {
                    // This is the one suppression flag whose default is false, so brokered session
                    // messages are not suppressed unless configured.
                    m_SuppressBrokeredSessionStatusMessages = ReadBooleanEventControlConfig("BrokeredSessionState",
                        "Suppress brokered session messages Configuration",
                        false);
                }
                return m_SuppressBrokeredSessionStatusMessages.Value;
            }
        }

        public bool SuppressStackConnectionStatusMessages
        {
            get
            {
                if (!m_SuppressStackConnectionStatusMessages.HasValue)
                {
                    m_SuppressStackConnectionStatusMessages = ReadBooleanEventControlConfig("PortIcaConnection",
                        "Suppress stack connection status messages Configuration",
                        true);
                }
                return m_SuppressStackConnectionStatusMessages.Value;
            }
        }

        #endregion

        #region Dispose

        ~InformationManager()
        {
            // The finalizer passes false, and Dispose(bool) does nothing on that path, so the
            // registry keys are released only by an explicit Dispose.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed after the keys have been disposed; the finalizer would do
            // nothing further anyway.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The flag makes repeated Dispose calls harmless. It is set before disposal, so a
                // throwing key Dispose is not retried.
                if(m_Disposed)
                {
                    return;
                }

                m_Disposed = true;
                // Both keys are disposed, including a policy key that CheckForPolicyRegistryKey
                // opened lazily, because the property holds whichever key is current.
                if(VdaRegistryKey != null)
                {
                    VdaRegistryKey.Dispose();
                }
                if (PolicyRegistryReadKey != null)
                {
                    PolicyRegistryReadKey.Dispose();
                }

            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Collaborators assigned by other parts of the agent after construction. This class only
        /// stores them and does not check them for null.
        /// </summary>
        public IControllerConnectionFactory ControllerChannelFactory { get; set; }

        public IMxPolicyManager MxPolicyManager { get; set; }

        public IStackManager StackManager { get; set; }

        public ReaperThread ReaperThreadForCleanup { get; set; }

        public IMonitorManager MonitorManager { get; set; }

        public IVdaMetadata VdaMetaData { get; set; }

        public INotificationManager NotificationManager { get; set; }

        public CommandQueue PluginCommandQueue { get; set; }

        public IPluginManager PluginManager { get; set; }

        public IQuerySessionParameters SessionParameterQuery { get; set; }

        public IRegistrationManager RegistrationManager { get; set; }

        /// <summary>
        /// Get the Organizational Unit for THIS Computer.
        /// </summary>
        public string VdaParentOUGuid
        {
            get
            {
                // Returns the placeholder "undefined" until the internal setter stores the
                // computer's OU GUID.
                return m_VdaOUGuid;
            }
            internal set { m_VdaOUGuid = value; }
        }

        public IAgentADSupportProvider AdProvider { get; set; }

        public string ComputerDnsName
        {
            get
            {
                string currentComputerDnsName = string.Empty;
                try
                {
                    // Resolves the local host through DNS on every call. A SocketException is
                    // logged and yields the empty string; exceptions of other types pass through
                    // to the caller.
                    currentComputerDnsName = Dns.GetHostEntry(string.Empty).HostName;
                }
                catch (SocketException se)
                {
                    Log.BrokerAgent.TraceError("Error occurred while getting the ip address of the local machine. Error : {0}", se.Message);
                }
                return currentComputerDnsName;
            }
        }

        public string AnycastIpAddressList
        {
            get
            {
                lock (m_AnycastIpAddressListLock)
                {
                    if (m_AnycastIpAddressList.Count > 0)
                    {
                        // Addresses are joined with ", ", so a list holding A and B gives "A, B".
                        // The count check avoids calling Aggregate on an empty sequence, which
                        // would throw.
                        return m_AnycastIpAddressList.Select(addr => addr.Address.ToString()).Aggregate((current, addr) => current + ", " + addr);
                    }

                    return string.Empty;
                }
            }
        }

        public string MulticastIpAddressList
        {
            get
            {
                lock (m_MulticastIpAddressListLock)
                {
                    if (m_MulticastIpAddressList.Count > 0)
                    {
                        return m_MulticastIpAddressList.Select(addr => addr.Address.ToString()).Aggregate((current, addr) => current + ", " + addr);
                    }

                    return string.Empty;
                }
            }
        }

        public string UnicastIpAddressList
        {
            get
            {
                lock (m_UnicastIpAddressListLock)
                {
                    if (m_UnicastIpAddressList.Count > 0)
                    {
                        return m_UnicastIpAddressList.Select(addr => addr.Address.ToString()).Aggregate((current, addr) => current + ", " + addr);
                    }

                    return string.Empty;
                }
            }
        }

        public void UpdateAnycastIpAddressList()
        {
            // On Linux the anycast list is never filled, so AnycastIpAddressList stays empty
            // there.
            if (g_BrokerAgentOS == BrokerAgentOS.Linux)
            {
                return;
            }

            lock (m_AnycastIpAddressListLock)
            {
                // The old list is replaced before the interfaces are enumerated. A failure midway
                // therefore leaves only the addresses gathered so far, not the previous list.
                m_AnycastIpAddressList = new List<IPAddressInformation>();
                try
                {
                    foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        var addrs = network.GetIPProperties().AnycastAddresses;
                        if (addrs != null)
                        {
                            foreach (var addr in addrs)
                            {
                                m_AnycastIpAddressList.Add(addr);
                            }
                        }
                     }
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("InformationManager.UpdateAnycastIpAddressList - Exception: {0}", ex);
                }
            }
        }

        public void UpdateMulticastIpAddressList()
        {
            lock (m_MulticastIpAddressListLock)
            {
                // Same replace-then-fill pattern as the anycast list, but it runs on every OS.
                m_MulticastIpAddressList = new List<MulticastIPAddressInformation>();
                try
                {
                    foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        var addrs = network.GetIPProperties().MulticastAddresses;
                        if (addrs != null)
                        {
                            foreach (var addr in addrs)
                            {
                                m_MulticastIpAddressList.Add(addr);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("InformationManager.UpdateMulticastIpAddressList - Exception: {0}", ex);
                }
            }
        }

        public void UpdateUnicastIpAddressList()
        {
            lock (m_UnicastIpAddressListLock)
            {
                // Same replace-then-fill pattern for unicast addresses; readers block on the same
                // lock while this runs.
                m_UnicastIpAddressList = new List<UnicastIPAddressInformation>();
                try
                {
                    foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        var addrs = network.GetIPProperties().UnicastAddresses;
                        if (addrs != null)
                        {
                            foreach (var addr in addrs)
                            {
                                m_UnicastIpAddressList.Add(addr);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("InformationManager.UpdateUnicastIpAddressList - Exception: {0}", ex);
                }
            }
        }

        public void UpdateComputerDnsIPAddressList()
        {
            lock (m_ComputerDnsIpAddressListLock)
            {
                try
                {
                    // The address array is used as an IList. Unlike the interface lists, a failing
                    // lookup here keeps the previous list because the assignment never happens.
                    m_ComputerDnsIpAddressList = (IList<IPAddress>)Dns.GetHostEntry(string.Empty).AddressList ??
                                                 new List<IPAddress>();
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("InformationManager.UpdateComputerDnsIPAddressList: Exception: {0}", ex);
                }
            }
        }

        public IList<IPAddress> ComputerDnsIpAddressList
        {
            get
            {
                lock (m_ComputerDnsIpAddressListLock)
                {
                    // Returns a copy taken under the lock, so callers can enumerate it while a
                    // later update replaces the stored list.
                    var result = new List<IPAddress>();
                    foreach (var addr in m_ComputerDnsIpAddressList)
                    {
                        result.Add(addr);
                    }
                    return result;
                }
            }
        }

        public string ComputerIPAddressList
        {
            get
            {
                // This cached string is filled once and then reused. While it is empty, each
                // access performs a new DNS lookup.
                if (String.IsNullOrEmpty(m_ComputerDnsIpAddressString))
                {
                    try
                    {
                        IList<IPAddress> list = Dns.GetHostEntry(string.Empty).AddressList;
                        if (list.Count > 0)
                        {
                            // Link-local and site-local IPv6 addresses are left out. If every
                            // address is filtered out, Aggregate throws on the empty sequence; the
                            // catch logs it and the cache stays empty, so the next read tries
                            // again.
                            m_ComputerDnsIpAddressString =
                                list
                                .Where(addr => !addr.IsIPv6LinkLocal && !addr.IsIPv6SiteLocal)
                                .Select(addr => addr.ToString())
                                .Aggregate((current, addr) => current + ", " + addr);
                        }                        
                    }
                    catch (Exception ex)
                    {
                        Log.BrokerAgent.TraceError("InformationManager::ComputerIPAddressList_get - Exception: {0}", ex);
                    }
                }
                return m_ComputerDnsIpAddressString;
            }
        }

        public string ComputerSID
        {
            get
            {
                // Non-domain-joined mode is checked through the registry on every access. When it
                // is on, the SID is replaced each time by VirtualSid, which can be null before an
                // instance id is known.
                if (NonDomainJoinedMode)
                {
                    m_WorkerSID = VirtualSid;
                }
                else if (String.IsNullOrEmpty(m_WorkerSID))
                {
                    try
                    {
                        // The directory lookup runs only while no SID is cached. On failure only
                        // the exception type is traced and the SID stays empty, so the next access
                        // tries again.
                        var provider = ADSupportUtilities.AgentADSupport.CreateProvider();
                        if (provider != null)
                        {
                            m_WorkerSID = provider.FindThisComputerSid().ToString();
                            AoTracing.AoTraceInfo("Get ComputerSID Successfully obtained Computer SID from AD: {0}",
                                m_WorkerSID);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.BrokerAgent.TraceInformation("CompterSid: Failed to obtain");
                        AoTracing.AoTraceError("Get ComputerSID Failed: {0}", ex.GetType());
                    }
                }

                // On Linux every access that has a SID writes it to ComputerSIDForPolicy in the
                // agent key, so policy evaluation can read it.
                if (BrokerAgentOS.Linux == g_BrokerAgentOS && !String.IsNullOrEmpty(m_WorkerSID))
                {
                    using (var writeKey = g_Registry.LocalMachine.OpenSubkey(@"Software\Obrotro\VirtualDesktopAgent", true))
                    {
                        if (writeKey != null)
                        {
                            Log.BrokerAgent.TraceInformation("Linux: Save Computer Sid for policy evaluation.");
                            writeKey.SetValue("ComputerSIDForPolicy", m_WorkerSID);
                        }
                    }
                }

                return m_WorkerSID;
            }

            // Used only by the constructor in simulated modes; in non-domain-joined mode the
            // getter overwrites it.
            private set
            {
                m_WorkerSID = value;
            }
        }

        public VdaExecutionMode VdaExecutionModeValue { get; private set; }

        public int PortNumber { get; private set; }

        public void AddService(Protocol.Cbp.ServiceReference service)
        {
            // Appends without a lock or duplicate check; adding the same reference twice lists it
            // twice.
            m_WorkerServices.Add(service);
        }

        public IEnumerable<ServiceReference> Services
        {
            get
            {
                // Hands out the live list, so later AddService calls are visible to anyone holding
                // this enumerable.
                return m_WorkerServices;
            }
        }

        public string ServerConnectionWorkerId { get; set; }

        public string FarmBaseOUGuid { get; set; }

        public string DesktopId { get; set; }

        public string ControllerData { get; set; }

        public string LastNotificationSent { get; set; }

        public bool MxPolicyFarm { get; set; }

        public IList<ServiceReference> NotificationManagerWcfServices { get; set; }

        public string PersistentDataLocation
        {
            get
            {
                return m_PersistentDataLocation;
            }

            private set
            {
                m_PersistentDataLocation = value;

                // Each assignment also records the location as a string value IdentityLocation
                // under State2. This requires VdaRegistryKey and a State2 subkey that can be
                // opened for writing.
                using (var regKey = VdaRegistryKey.OpenSubkey("State2", true))
                {
                    regKey.SetValue("IdentityLocation", value, RegistryValueKind.String);
                }
            }
        }

        public bool SuppressRegistration
        {
            get
            {
                // Unlike most getters, this one does not call CheckForRegistryKey first, so it
                // only sees a key that is already open. Only a non-zero integer SuppressReg counts
                // as suppressed.
                if (VdaRegistryKey != null)
                {
                    using (var subKey = VdaRegistryKey.OpenSubkey("State2"))
                    {
                        int? isSuppressed = subKey.GetValue("SuppressReg") as int?;
                        if (isSuppressed != null && isSuppressed != 0)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        public bool IsRebootRequired
        {
            get
            {
                // Only a string value equal to "yes", compared ignoring case, counts. A missing
                // value or one of another type gives false.
                return VdaRegistryKey != null && 
                    string.Compare(VdaRegistryKey.GetValue("RebootRequired") as string, "yes", StringComparison.OrdinalIgnoreCase) == 0;
            }
        }

        public bool QueryIpv6Settings(out string ipv6SubnetMask)
        {
            // The policy accessors are created uncached and unlocked on each call, so the current
            // setting is read each time. The netmask is reported only in IPv6-only mode; otherwise
            // it is empty.
            var vdaAccessors = PolicySettingsFactory.CreateVirtualDesktopAgentAccessors(LockSetting.No, CacheSetting.No);
            bool isIpv6Only = vdaAccessors.OnlyUseIPv6ControllerRegistration;

            ipv6SubnetMask = isIpv6Only ? vdaAccessors.ControllerRegistrationIPv6Netmask : String.Empty;

            return isIpv6Only;
        }
        #endregion

        private void CheckForPolicyRegistryKey()
        {
            // Opens the machine policy key only while none is held. If the key does not exist the
            // property stays null, and the open is retried before the next read.
            if (PolicyRegistryReadKey == null)
            {
                try
                {
                    PolicyRegistryReadKey = g_Registry.LocalMachine.OpenSubkey(@"Software\Policies\Obrotro\VirtualDesktopAgent");
                }
                catch (Exception ex)
                {
                    if (!m_PolicyRegistryErrorLogged)
                    {
                        Log.BrokerAgent.TraceError("An error occurred accessing the policy registry key\n{0}", ex);
                        m_PolicyRegistryErrorLogged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Closing and clearing the key makes the next getter call CheckForPolicyRegistryKey, which
        /// reopens it and picks up policy changes. If Close throws, the key stays set and later
        /// open errors are no longer logged.
        /// </summary>
        public void ResetPolicyKey()
        {
            if (PolicyRegistryReadKey != null)
            {
                try
                {
                    PolicyRegistryReadKey.Close();
                    PolicyRegistryReadKey = null;
                    Log.BrokerAgent.TraceInformation("Policy registry key closed successfully.");
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("An error occurred closing the policy registry key\n{0}", ex);
                    m_PolicyRegistryErrorLogged = true;
                }
            }
        }

        private void CheckForRegistryKey()
        {
            // Reopens the agent key only while none is held. Unlike the policy key, each failure
            // is logged, with no once-only flag.
            if (VdaRegistryKey == null)
            {
                try
                {
                    VdaRegistryKey = g_Registry.LocalMachine.OpenSubkey(@"Software\Obrotro\VirtualDesktopAgent");
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError("An error occurred accessing the default registry key\n{0}", ex);
                }
            }
        }

        public TimeSpan CommandQueueCleanupTimePeriod
        {
            get
            {
                // The value is in minutes: policy first, then the agent key, then 20. For example,
                // a policy value of 45 gives a 45-minute period.
                int cleanupPeriod = InformationManager.DefaultCmdqueueCleanupPeriod;
                bool IsPolicyKeyExits = false;
                object cmdqueueCleanupPeriod;

                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    cmdqueueCleanupPeriod = PolicyRegistryReadKey.GetValue("CommandQueueCleanupPeriod");
                    if (cmdqueueCleanupPeriod != null)
                    {
                        // The explicit cast requires the stored value to be an integer; a value of
                        // another type throws InvalidCastException out of the getter. The same
                        // applies to the other casts of this kind below.
                        cleanupPeriod = (int) cmdqueueCleanupPeriod;
                        IsPolicyKeyExits = true;
                    }
                }
                if ((VdaRegistryKey != null) && !IsPolicyKeyExits)
                {
                    cmdqueueCleanupPeriod = VdaRegistryKey.GetValue("CommandQueueCleanupPeriod");
                    if (cmdqueueCleanupPeriod != null)
                    {
                        cleanupPeriod = (int) cmdqueueCleanupPeriod;
                    }
                }
                return TimeSpan.FromMinutes(cleanupPeriod);
            }
        }

        public bool HighAvailabilityActive
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    // Follows the common flag order: an integer policy value wins, then the agent
                    // key, then false.
                    int? isHighAvailabilityActive = PolicyRegistryReadKey.GetValue("HighAvailability") as int?;
                    if (isHighAvailabilityActive != null)
                    {
                        return isHighAvailabilityActive != 0;
                    }
                }

                if (VdaRegistryKey == null)
                {
                    return false;
                }
                
                int? highAvailability = VdaRegistryKey.GetValue("HighAvailability") as int?;
                return highAvailability != null && highAvailability != 0;
            }
        }

        public TimeSpan HighAvailabilityRegistrationTimeout
        {
            get
            {
                // The value is in seconds and found the same way as the cleanup period. For
                // example, 120 gives two minutes, and no value gives 300 seconds.
                int timeout = InformationManager.DefaultHaRegistrationTimeout;
                bool IsPolicyKeyExists = false;
                object haRegistrarTimeout;

                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    haRegistrarTimeout = PolicyRegistryReadKey.GetValue("HaRegistrarTimeout");
                    if (haRegistrarTimeout != null)
                    {
                        timeout = (int) haRegistrarTimeout;
                        IsPolicyKeyExists = true;
                    }
                }

                if ((VdaRegistryKey != null) && !IsPolicyKeyExists)
                {
                    haRegistrarTimeout = VdaRegistryKey.GetValue("HaRegistrarTimeout");
                    if (haRegistrarTimeout != null)
                    {
                        timeout = (int) haRegistrarTimeout;
                    }
                }
                return TimeSpan.FromSeconds(timeout);
            }
        }

        public long? HaModeEndTime
        {
            get
            {
                CheckForRegistryKey();
                long? haModeEndTime = null;
                if (VdaRegistryKey != null)
                {
                    // The end time is stored as a numeric string. Convert.ToInt64 turns a missing
                    // (null) value into 0 rather than null, and a non-numeric string throws
                    // FormatException.
                    string value = VdaRegistryKey.GetValue("HaModeTimeEnd") as string;
                    haModeEndTime = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                }
                return haModeEndTime;
            }
            set
            {
                // Writes through g_Registry to the agent key opened for writing, not through
                // VdaRegistryKey.
                using (var subKey = g_Registry.LocalMachine.OpenSubkey(@"Software\Obrotro\VirtualDesktopAgent", true))
                {
                    subKey.SetValue("HaModeTimeEnd", value);
                }
            }
        }

        public TimeSpan HaModeAvailableTime
        {
            get
            {
                int haPeriod = InformationManager.DefaultHaAvailabilityPeriod;
                bool IsPolicyKeyExists = false;
                object haAvailabilityPeriod;

                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    haAvailabilityPeriod = PolicyRegistryReadKey.GetValue("HighAvailabilityPeriod");
                    if (haAvailabilityPeriod != null)
                    {
                        haPeriod = (int) haAvailabilityPeriod;
                        IsPolicyKeyExists = true;
                    }
                }

                if ((VdaRegistryKey != null) && !IsPolicyKeyExists)
                {
                    haAvailabilityPeriod = VdaRegistryKey.GetValue("HighAvailabilityPeriod");
                    if (haAvailabilityPeriod != null)
                    {
                        haPeriod = (int) haAvailabilityPeriod;
                    }
                }

                // The configured number is days; for example, 30 gives a span of 30 days.
                TimeSpan duration = new TimeSpan(haPeriod, 0, 0, 0);
                return duration;
            }
        }

        public string HaModeComputerName
        {
            get
            {
                CheckForRegistryKey();
                string haModeComputerName = String.Empty;
                if (VdaRegistryKey != null)
                {
                    // The empty string is returned only when the agent key is unavailable. A
                    // missing value gives null through the `as` conversion.
                    haModeComputerName = VdaRegistryKey.GetValue("HaModeComputerName") as string;
                }
                return haModeComputerName;
            }
            set
            {
                using (var subKey = g_Registry.LocalMachine.OpenSubkey(@"Software\Obrotro\VirtualDesktopAgent", true))
                {
                    subKey.SetValue("HaModeComputerName", value);
                }
            }
        }

        public TimeSpan HighAvailabilityListeningPeriod
        {
            get
            {
                int maxListeningTimePeriod = InformationManager.DefaultHaListeningPeriod;
                bool IsPolicyKeyExists = false;
                object haListeningTimePeriod;

                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    haListeningTimePeriod = PolicyRegistryReadKey.GetValue("HighAvailabilityListeningPeriod");
                    if (haListeningTimePeriod != null)
                    {
                        maxListeningTimePeriod = (int) haListeningTimePeriod;
                        IsPolicyKeyExists = true;
                    }
                }

                if ((VdaRegistryKey != null) && !IsPolicyKeyExists)
                {
                    haListeningTimePeriod = VdaRegistryKey.GetValue("HighAvailabilityListeningPeriod");
                    if (haListeningTimePeriod != null)
                    {
                        maxListeningTimePeriod = (int) haListeningTimePeriod;
                    }
                }
                // The configured number is treated as seconds; for example, 3600 gives one hour.
                return new TimeSpan(0, 0, 0, maxListeningTimePeriod);
            }
        }

        public bool ViaBoxMode
        {
            get
            {
                bool requiredViaBoxModeState = false;
                CheckForRegistryKey();
                // The mode is on only when the ViaBoxMode string equals this fixed GUID string,
                // ignoring case. Any other value, or none, leaves it off.
                if (VdaRegistryKey != null && 0 == string.Compare(VdaRegistryKey.GetValue("ViaBoxMode") as string,  "E0950AF2-0D29-4BF4-A480-229C35366A13", StringComparison.OrdinalIgnoreCase))
                {
                    requiredViaBoxModeState = true;
                }
                Log.BrokerAgent.TraceInformation("ViaBoxMode = {0}", requiredViaBoxModeState);
                return requiredViaBoxModeState;
            }
        }

        public bool NonDomainJoinedMode
        {
            get
            {
                bool nonDomainJoinedMode = false;
                // Read fresh on every access, with no caching. A value greater than 0 turns the
                // mode on; a missing key gives false.
                using (var websocketKey = g_Registry.LocalMachine.OpenSubkey(@"SYSTEM\CurrentControlSet\Services\ObrotroBrokerAgent\WebSocket"))
                {
                    if (websocketKey != null)
                    {
                        // The explicit cast requires an integer value. The default argument 0
                        // covers a missing value.
                        int value = (int)websocketKey.GetValue("NonDomainJoinedMode", 0);
                        nonDomainJoinedMode = (value > 0);
                    }
                }

                Log.BrokerAgent.TraceInformation("nonDomainJoinedMode = {0}", nonDomainJoinedMode);
                return nonDomainJoinedMode;
            }
        }

        public bool WebSocketEnabled
        {
            get
            {
                bool webSocketEnabled = false;
                // Reads the same WebSocket key as NonDomainJoinedMode, on every access; Enabled
                // greater than 0 turns WebSocket on.
                using (var websocketKey = g_Registry.LocalMachine.OpenSubkey(@"SYSTEM\CurrentControlSet\Services\ObrotroBrokerAgent\WebSocket"))
                {
                    if (websocketKey != null)
                    {
                        int value = (int) websocketKey.GetValue("Enabled", 0);
                        webSocketEnabled = (value > 0);
                    }
                }

                Log.BrokerAgent.TraceInformation("WebSocketEnabled = {0}", webSocketEnabled);
                return webSocketEnabled;
            }
        }

        public Guid? VdaInstanceId
        {
            get
            {
                // The registry is consulted only until a GUID has been parsed or set, so a
                // successfully parsed id is never read again.
                if (!m_VdaInstanceId.HasValue)
                {
                    using (var websocketKey = g_Registry.LocalMachine.OpenSubkey(@"SYSTEM\CurrentControlSet\Services\ObrotroBrokerAgent\WebSocket"))
                    {
                        string id = (string)websocketKey.GetValue("VdaHostId", string.Empty);
                        try
                        {
                            // A missing value reads as the empty string, which Guid.Parse rejects.
                            // The failure is logged and the id stays null, so the next access
                            // reads the registry again.
                            m_VdaInstanceId = Guid.Parse(id);
                        }
                        catch (Exception ex)
                        {
                            Log.BrokerAgent.TraceInformation("Unable to parse Vda instanceId {0}", ex);
                        }
                    }
                }

                Log.BrokerAgent.TraceInformation("VDAInstanceId = {0}", m_VdaInstanceId);
                return m_VdaInstanceId;
            }
            set
            {
                // Set by key registration once the controller accepted the instance id.
                m_VdaInstanceId = value;
            }
        }

        public string CustomerId
        {
            // Site information received from the controller takes precedence. Only an empty or
            // missing value there falls back to the WebSocket registry value, which is read on
            // each access. SiteAddress and VirtualSiteId follow the same rule.
            get { return !string.IsNullOrEmpty(BrokerSiteInformation?.CustomerId) ? BrokerSiteInformation.CustomerId : ReadWebSocketString(RegistryNames.CustomerId); }
        }

        public string SiteAddress
        {
            get { return !string.IsNullOrEmpty(BrokerSiteInformation?.SiteAddress) ? BrokerSiteInformation.SiteAddress : ReadWebSocketString(RegistryNames.SiteAddress); }
        }

        public string VirtualSiteId
        {
            get { return !string.IsNullOrEmpty(BrokerSiteInformation?.VirtualSiteId) ? BrokerSiteInformation.VirtualSiteId : ReadWebSocketString(RegistryNames.VirtualSiteId); }
        }

        /// <summary>
        /// A string value of the WebSocket key, read on every access; empty when the key or the
        /// value is missing.
        /// </summary>
        private static string ReadWebSocketString(string valueName)
        {
            using (var websocketKey = g_Registry.LocalMachine.OpenSubkey(RegistryNames.WebSocketKeyName))
            {
                // A value that is not a string is also treated as empty through the `as`
                // conversion.
                return websocketKey != null ? (websocketKey.GetValue(valueName, string.Empty) as string ?? string.Empty) : string.Empty;
            }
        }

        /// <summary>
        /// Key material and its timestamp are held in memory only; this class never persists them.
        /// </summary>
        public string PublicKey { get; set; }

        public string PrivateKey { get; set; }

        public DateTime PrivateKeyTimeStamp { get; set; }

        public bool IsKeyRegistrationEnabled { get; set; } = true;

        public bool IsGctRegistrationEnabled { get; set; }

        public IList<SignedJwkPublicKey> RoTPublicKeys { get; set; }

        public string VirtualSid
        {
            get
            {
                // Recomputed from the instance id on every access when one is known. Otherwise the
                // last computed value, or null, is returned.
                if (VdaInstanceId.HasValue)
                {
                    m_VirtualSid = ComputerAccountVirtualSid.ToSid(VdaInstanceId.Value);
                }

                Log.BrokerAgent.TraceInformation("VirtualSid = {0}", m_VirtualSid);
                return m_VirtualSid;
            }
        }

        public bool OverrideCbpCheck
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                // An integer policy value wins even when 0; otherwise only a non-zero agent value
                // enables the override, and false is the default.
                if (PolicyRegistryReadKey != null)
                {
                    int? isOverridden = PolicyRegistryReadKey.GetValue("OverrideCbpCheck") as int?;
                    if (isOverridden != null)
                    {
                        return isOverridden != 0;
                    }
                }

                if (VdaRegistryKey != null)
                {
                    int? overrideCbpCheck = VdaRegistryKey.GetValue("OverrideCbpCheck") as int?;
                    return overrideCbpCheck != null && overrideCbpCheck != 0;
                }
                return false;
            }
        }

        public bool ForceSingleSession
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                // Same precedence as the other flags: the policy integer first, then the agent
                // key, then false.
                if (PolicyRegistryReadKey != null)
                {
                    int? isSingleSessionForced = PolicyRegistryReadKey.GetValue("ForceSingleSession") as int?;
                    if (isSingleSessionForced != null)
                    {
                        return isSingleSessionForced != 0;
                    }
                }

                if (VdaRegistryKey != null)
                {
                    int? forceSingleSession = VdaRegistryKey.GetValue("ForceSingleSession") as int?;
                    return forceSingleSession != null && forceSingleSession != 0;
                }
                return false;
            }
        }

        private bool IcaNotifyOnlyInternal
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();
                // Read only once, by the constructor, to seed IcaNotifyOnly; its precedence
                // matches the other flags.
                if (PolicyRegistryReadKey != null)
                {
                    int? icaNotifyOnlyState = PolicyRegistryReadKey.GetValue("IcaNotifyOnly") as int?;
                    if (icaNotifyOnlyState != null)
                    {
                        return icaNotifyOnlyState != 0;
                    }
                }

                if (VdaRegistryKey != null)
                {
                    int? icaNotifyOnlyState = VdaRegistryKey.GetValue("IcaNotifyOnly") as int?;
                    return icaNotifyOnlyState != null && icaNotifyOnlyState != 0;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Holds the value taken at construction or set later. Assignments are not written to the
        /// registry.
        /// </summary>
        public bool IcaNotifyOnly { get; set; }


        public bool ForceIpv6Registration
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                // Same policy-then-agent lookup, defaulting to false.
                if (PolicyRegistryReadKey != null)
                {
                    int? isIpv6RegistrationForced = PolicyRegistryReadKey.GetValue("ForceIpv6Registration") as int?;
                    if (isIpv6RegistrationForced != null)
                    {
                        return isIpv6RegistrationForced != 0;
                    }
                }

                if (VdaRegistryKey != null)
                {
                    int? isIpv6RegistrationForced = VdaRegistryKey.GetValue("ForceIpv6Registration") as int?;
                    return isIpv6RegistrationForced != null && isIpv6RegistrationForced != 0;
                }
                return false;
            }
        }

        public bool RemoteFxEnabled
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    // The registry value name is RemoteFxEnable, without a trailing d; missing
                    // values give false.
                    int? isRemoteFxEnabled = PolicyRegistryReadKey.GetValue("RemoteFxEnable") as int?;
                    if (isRemoteFxEnabled != null)
                    {
                        return isRemoteFxEnabled != 0;
                    }
                }

                if (VdaRegistryKey == null)
                {
                    return false;
                }

                int? remoteFxEnabled = VdaRegistryKey.GetValue("RemoteFxEnable") as int?;
                return remoteFxEnabled != null && remoteFxEnabled != 0;
            }
        }

        public bool BrokeredRdpEnabled
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    // Reads BrokeredRdpEnable with the usual policy-then-agent precedence and a
                    // false default.
                    int? isEnabled = PolicyRegistryReadKey.GetValue("BrokeredRdpEnable") as int?;
                    if (isEnabled != null)
                    {
                        return isEnabled != 0;
                    }
                }

                if (VdaRegistryKey == null)
                {
                    return false;
                }

                int? isBrokeredRdpEnabled = VdaRegistryKey.GetValue("BrokeredRdpEnable") as int?;
                return isBrokeredRdpEnabled != null && isBrokeredRdpEnabled != 0;
            }
        }

        public bool UseCnameLookup
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    // Same precedence for UseCnameLookup; a policy value of 0 disables it even if
                    // the agent key enables it.
                    int? isEnabled = PolicyRegistryReadKey.GetValue("UseCnameLookup") as int?;
                    if (isEnabled != null)
                    {
                        return isEnabled != 0;
                    }
                }

                if (VdaRegistryKey == null)
                {
                    return false;
                }

                int? isCnameLookupEnabled = VdaRegistryKey.GetValue("UseCnameLookup") as int?;
                return isCnameLookupEnabled != null && isCnameLookupEnabled != 0;
            }
        }

        public bool CNameSuppressOrgFqdnLookup
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    // Same precedence for CNameSuppressOrgFqdnLookup, defaulting to false.
                    int? isCNameSuppressedOrgFqdnLookup = PolicyRegistryReadKey.GetValue("CNameSuppressOrgFqdnLookup") as int?;
                    if (isCNameSuppressedOrgFqdnLookup != null)
                    {
                        return isCNameSuppressedOrgFqdnLookup != 0;
                    }
                }

                if (VdaRegistryKey == null)
                {
                    return false;
                }

                int? isOrgFqdnSuppressed = VdaRegistryKey.GetValue("CNameSuppressOrgFqdnLookup") as int?;
                return isOrgFqdnSuppressed != null && isOrgFqdnSuppressed != 0;
            }
        }

        public bool SkylightMode
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    // Same precedence for SkylightMode, defaulting to false.
                    int? isSkylightMode = PolicyRegistryReadKey.GetValue("SkylightMode") as int?;
                    if (isSkylightMode != null)
                    {
                        return isSkylightMode != 0;
                    }
                }

                if (VdaRegistryKey == null)
                {
                    return false;
                }

                int? skylightMode = VdaRegistryKey.GetValue("SkylightMode") as int?;
                return skylightMode != null && skylightMode != 0;
            }
        }

        public bool LicenseConcentratorMode
        {
            get
            {
                // True only when SkylightMode is on and a non-empty controller list is configured
                // through HardCodedControllers.
                return SkylightMode && !String.IsNullOrEmpty(HardCodedControllers);
            }
        }

        /// <summary>
        /// Settings received from the controller. LogonType and the site-related properties read
        /// from it when it is set.
        /// </summary>
        public Obrotro.Fenvavel.Protocol.Cbp.WorkerSettings BrokerWorkerSettings { get; set; }

        public Obrotro.Fenvavel.Protocol.Cbp.SiteInformation BrokerSiteInformation { get; set; }

        public int MaxIconsToFetch
        {
            get
            {
                // A cached count above 0 is reused. Like IsRebootRequired, this getter does not
                // call CheckForRegistryKey.
                if (m_MaxIconsToFetch == 0)
                {
                    if (VdaRegistryKey != null)
                    {
                        // The default argument covers a missing value, and the explicit cast
                        // requires an integer. A stored 0 is replaced by 4 below, so the cached
                        // count is never 0 once set.
                        m_MaxIconsToFetch =
                            (int)
                                VdaRegistryKey.GetValue("MaxIconsToFetch", InformationManager.DefaultMaxIconsToFetch, RegistryValueOptions.None);
                    }
                    if (m_MaxIconsToFetch == 0)
                    {
                        m_MaxIconsToFetch = InformationManager.DefaultMaxIconsToFetch;
                    }
                }
                return m_MaxIconsToFetch;
            }
        }

        public bool AcceptLeasedConnectionsOnlyIfUnRegistered
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    // Same policy-then-agent precedence, with a default of false.
                    int? isEnabled = PolicyRegistryReadKey.GetValue("AcceptLeasedConnectionsOnlyIfUnRegistered") as int?;
                    if (isEnabled != null)
                    {
                        return isEnabled != 0;
                    }
                }

                if (VdaRegistryKey == null)
                {
                    return false;
                }

                int? acceptLeasedConnections = VdaRegistryKey.GetValue("AcceptLeasedConnectionsOnlyIfUnRegistered") as int?;
                return acceptLeasedConnections != null && acceptLeasedConnections != 0;
            }
        }

        public int LastNegotiatedCredentialSecurityAlgorithm
        {
            get
            {
                CheckForRegistryKey();
                if (VdaRegistryKey != null)
                {
                    // State2 is opened for writing even by the getter. A missing value reads as 0
                    // through the default argument, and Convert.ToInt32 also accepts a numeric
                    // string.
                    using (var state2Key = VdaRegistryKey.OpenSubkey("State2", true))
                    {
                        object algRegValue = state2Key.GetValue("LastNegotiatedCredentialSecurityAlgorithm", 0, RegistryValueOptions.None);
                        if (algRegValue != null)
                        {
                            return Convert.ToInt32(algRegValue, CultureInfo.InvariantCulture);
                        }
                    }
                }
                return 0;
            }

            set
            {
                // Writes the algorithm as a DWORD. Unlike the getter, the setter does not call
                // CheckForRegistryKey and uses VdaRegistryKey as it stands.
                using (var state2Key = VdaRegistryKey.OpenSubkey("State2", true))
                {
                    state2Key.SetValue("LastNegotiatedCredentialSecurityAlgorithm", value, RegistryValueKind.DWord);
                }
            }
        }

        public SessionBrokeringMode LastNegotiatedSessionMode
        {
            get
            {
                CheckForRegistryKey();
                if (VdaRegistryKey != null)
                {
                    using (var state2Key = VdaRegistryKey.OpenSubkey("State2", true))
                    {
                        SessionBrokeringMode sessionBrokeringMode;
                        object algRegValue = state2Key.GetValue("LastNegotiatedSessionMode", null, RegistryValueOptions.None);
                        // The mode is stored as the enum name and parsed ignoring case. A missing
                        // or unparseable value gives UnInitialized; a non-string value would fail
                        // the explicit cast.
                        if (algRegValue != null && Enum.TryParse((string)algRegValue, true, out sessionBrokeringMode))
                        {
                            return sessionBrokeringMode;
                        }
                    }
                }

                return SessionBrokeringMode.UnInitialized;
            }

            set
            {
                using (var state2Key = VdaRegistryKey.OpenSubkey("State2", true))
                {
                    // Stores the enum's name with ToString, which is the form the getter parses
                    // back.
                    state2Key.SetValue("LastNegotiatedSessionMode", value.ToString(), RegistryValueKind.String);
                }
            }
        }

        public CbpVersion LastNegotiatedCbpVersion
        {
            get
            {
                CheckForRegistryKey();
                if (VdaRegistryKey != null)
                {
                    using (var state2Key = VdaRegistryKey.OpenSubkey("State2", true))
                    {
                        CbpVersion cbpVersion;
                        object algRegValue = state2Key.GetValue("LastNegotiatedCBPVersion", null, RegistryValueOptions.None);
                        // Stored and parsed by enum name the same way as the session mode; a
                        // missing or unparseable value falls to the default below.
                        if (algRegValue != null && Enum.TryParse((string)algRegValue, true, out cbpVersion))
                        {
                            return cbpVersion;
                        }
                    }
                }

                return CbpVersion.CBPv1_5; // default returned to enable communication with older Controllers
            }

            set
            {
                using (var state2Key = VdaRegistryKey.OpenSubkey("State2", true))
                {
                    state2Key.SetValue("LastNegotiatedCBPVersion", value.ToString(), RegistryValueKind.String);
                }
            }
        }

        public bool FastRegistration
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();
                if (PolicyRegistryReadKey != null)
                {
                    int? fastRegistrationState = PolicyRegistryReadKey.GetValue("FastRegistration") as int?;
                    if (fastRegistrationState != null)
                    {
                        return fastRegistrationState != 0;
                    }
                }

                if (VdaRegistryKey != null)
                {
                    int? fastRegistrationState = VdaRegistryKey.GetValue("FastRegistration") as int?;
                    // Unlike most flags, FastRegistration defaults to true when neither key holds
                    // an integer. Only an explicit 0 turns it off.
                    return fastRegistrationState != null ? fastRegistrationState != 0 : true;
                }
                return true;
            }
        }

        // # of seconds to keep a VdaSessionInfo in the disconnected list
        // before removing it if it hasn't become connected again
        public TimeSpan DisconnectExpirationTimeoutSeconds
        {
            get
            {
                // default nothing specified
                int timeoutSeconds = InformationManager.DefaultDisconnectExpirationTimeout;
                // The value is in seconds: policy first, then the agent key, then 120. For
                // example, 300 keeps a disconnected session for five minutes.
                bool IsPolicyKeyExists = false;
                object disconnectTimeout;

                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    disconnectTimeout = PolicyRegistryReadKey.GetValue("DisconnectExpirationTimeoutSeconds");
                    if (disconnectTimeout != null)
                    {
                        timeoutSeconds = (int) disconnectTimeout;
                        IsPolicyKeyExists = true;
                    }
                }

                if ((VdaRegistryKey != null) && !IsPolicyKeyExists)
                {
                    disconnectTimeout = VdaRegistryKey.GetValue("DisconnectExpirationTimeoutSeconds");
                    if (disconnectTimeout != null)
                    {
                        timeoutSeconds = (int) disconnectTimeout;
                    }
                }
                return TimeSpan.FromSeconds(timeoutSeconds);
            }
        }

        public int RegistrationFailureFallbackCount
        {
            get
            {
                // A plain count found in the usual order: policy, then the agent key, then 7.
                int failureCount = InformationManager.DefaultRegistrationFailureFallbackCount;
                bool IsPolicyKeyExists = false;
                object registrationFailure;

                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    registrationFailure = PolicyRegistryReadKey.GetValue("RegistrationFailureFallbackCount");
                    if (registrationFailure != null)
                    {
                        failureCount = (int) registrationFailure;
                        IsPolicyKeyExists = true;
                    }
                }

                if ((VdaRegistryKey != null) && !IsPolicyKeyExists)
                {
                    registrationFailure = VdaRegistryKey.GetValue("RegistrationFailureFallbackCount");
                    if (registrationFailure != null)
                    {
                        failureCount = (int) registrationFailure;
                    }
                }

                return failureCount;
            }
        }

        public LogonType LogonType
        {
            get
            {
                LogonType logonType;
                // The worker settings' LogonType string is parsed ignoring case. A missing
                // settings object, an empty string or an unrecognised name gives
                // LogonType.Default.
                if (BrokerWorkerSettings != null 
                    && !string.IsNullOrEmpty(BrokerWorkerSettings.LogonType) 
                    && Enum.TryParse(BrokerWorkerSettings.LogonType, true, out logonType))
                {
                    return logonType;
                }

                // Return the default, if there are no values present
                return Protocol.Constants.LogonType.Default;
            }
        }
    }
}
