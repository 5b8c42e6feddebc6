using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using Obrotro.Fenvavel.ADSupport;
using Obrotro.Fenvavel.BrokerAgent.EventLogManagement;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Shared configuration and service locator. It hands every manager its settings and its peer
    /// managers. Disposable, so the owner releases it when the agent stops.
    /// </summary>
    public interface IInformationManager : IDisposable
    {
        /// <summary>
        /// Name of the policy registry key.
        /// </summary>
        string RegistryPolicyName {
            get;
        }

        /// <summary>
        /// Registry key the settings are read from.
        /// </summary>
        IRegistryKey RegistryReadKey {
            get;
        }

        /// <summary>
        /// Registry key the policy values are read from.
        /// </summary>
        IRegistryKey PolicyRegistryReadKey {
            get;
        }         

        /// <summary>
        /// Guid of the organizational unit.
        /// </summary>
        string OrganizationalUnitGuid { get; }

        /// <summary>
        /// Startup retry delay in seconds.
        /// </summary>
        int StartupRetryDelayInSeconds { get; }
        /// <summary>
        /// Upper limit on the random extra added to the startup retry delay, in seconds.
        /// </summary>
        int MaxStartupRetryDelayDeltaInSeconds { get; }
        /// <summary>
        /// Longest registration retry period, in seconds.
        /// </summary>
        int MaxRegistrationRetryPeriodInSeconds { get; }
        /// <summary>
        /// The unit is not given.
        /// </summary>
        int DesktopOUTimerInterval { get; }

        /// <summary>
        /// Null when no version is set.
        /// </summary>
        int? CurrentSettingsVersion { get; set; }

        /// <summary>
        /// Set after registration, together with RegisteredDdcIp.
        /// </summary>
        string RegisteredDdcFqdn { get; set; }

        /// <summary>
        /// IP of the registered controller.
        /// </summary>
        string RegisteredDdcIp { get; set; }

        /// <summary>
        /// Policy manager.
        /// </summary>
        IMxPolicyManager MxPolicyManager { get; }

        /// <summary>
        /// Stack manager.
        /// </summary>
        IStackManager StackManager { get; }

        /// <summary>
        /// Thread used for cleanup.
        /// </summary>
        ReaperThread ReaperThreadForCleanup { get; }

        /// <summary>
        /// Monitor manager.
        /// </summary>
        IMonitorManager MonitorManager { get; }

        /// <summary>
        /// VDA metadata.
        /// </summary>
        IVdaMetadata VdaMetaData { get; }

        /// <summary>
        /// Factory for controller channels.
        /// </summary>
        IControllerConnectionFactory ControllerChannelFactory { get; }

        /// <summary>
        /// Notification manager.
        /// </summary>
        INotificationManager NotificationManager { get; }

        /// <summary>
        /// Has a setter, so it can be replaced after construction.
        /// </summary>
        CommandQueue PluginCommandQueue { get; set; }

        /// <summary>
        /// Has a setter, so it can be replaced after construction.
        /// </summary>
        IPluginManager PluginManager { get; set; }

        /// <summary>
        /// Queries for session parameters.
        /// </summary>
        IQuerySessionParameters SessionParameterQuery { get; }

        /// <summary>
        /// Registration manager.
        /// </summary>
        IRegistrationManager RegistrationManager { get; }

        /// <summary>
        /// Guid of the parent organizational unit.
        /// </summary>
        string VdaParentOUGuid { get; }

        /// <summary>
        /// Has a setter, so it can be replaced.
        /// </summary>
        IAgentADSupportProvider AdProvider { get; set; }

        /// <summary>
        /// Only a local DNS nameplate without the domain name (e.g. 'rdsh1')
        /// </summary>
        string ComputerDnsName {
            // Host name only, with no domain.
            get;
        }

        /// <summary>
        /// Refreshed by UpdateAnycastIpAddressList.
        /// </summary>
        string AnycastIpAddressList {
            get;
        }

        /// <summary>
        /// Refreshed by UpdateMulticastIpAddressList.
        /// </summary>
        string MulticastIpAddressList {
            get;
        }

        /// <summary>
        /// Refreshed by UpdateUnicastIpAddressList.
        /// </summary>
        string UnicastIpAddressList {
            get;
        }

        /// <summary>
        /// Call this method to update/refresh this information.
        /// </summary>
        void UpdateAnycastIpAddressList();

        /// <summary>
        /// Call this method to update/refresh this information.
        /// </summary>
        void UpdateMulticastIpAddressList();

        /// <summary>
        /// Call this method to update/refresh this information.
        /// </summary>
        void UpdateUnicastIpAddressList();

        /// <summary>
        /// Call this method to update/refresh this information.
        /// </summary>
        void UpdateComputerDnsIPAddressList();

        /// <summary>
        /// this is the list that is used for live calls to the DNS server
        /// </summary>
        IList<IPAddress> ComputerDnsIpAddressList
        {
            // Refreshed by UpdateComputerDnsIPAddressList.
            get;
        }

        /// <summary>
        /// This is the list that is sent to the controllers.
        /// </summary>
        string ComputerIPAddressList
        {
            // Sent as a string.
            get;
        }

        /// <summary>
        /// SID of the computer.
        /// </summary>
        string ComputerSID {
            get;
        }

        /// <summary>
        /// The local port number used for outbound socket connections.
        /// </summary>
        int PortNumber {
            // Local port number used for outbound socket connections.
            get;
        }

        /// <summary>
        /// Event log manager.
        /// </summary>
        IAgentEventLogManager EventLogManager {
            get;
        }

        /// <summary>
        /// Guid of the farm base organizational unit.
        /// </summary>
        string FarmBaseOUGuid { get; set; }

        /// <summary>
        /// Whether the time is resynchronised after a failed registration.
        /// </summary>
        bool ResynchroniseTimeOnFailedRegister { get; }

        /// <summary>
        /// Has a setter, so it can be replaced.
        /// </summary>
        bool RegistryOverridesAutoUpdate { get; set; }

        /// <summary>
        /// Whether the controller list updates itself.
        /// </summary>
        bool EnableAutoUpdateOfControllers { get; }

        /// <summary>
        /// Turns off idle session reporting.
        /// </summary>
        bool DisableIdleSessionReporting { get; }

        /// <summary>
        /// Desktop id.
        /// </summary>
        string DesktopId { get; set; }

        /// <summary>
        /// Controller data.
        /// </summary>
        string ControllerData { get; set; }

        /// <summary>
        /// Services the notifications are sent to.
        /// </summary>
        IList<ServiceReference> NotificationManagerWcfServices { get; set; }

        /// <summary>
        /// The last notification sent.
        /// </summary>
        string LastNotificationSent { get; set; }

        /// <summary>
        /// Whether high availability is active.
        /// </summary>
        bool HighAvailabilityActive { get; }

        /// <summary>
        /// Registration timeout in high availability mode.
        /// </summary>
        TimeSpan HighAvailabilityRegistrationTimeout { get; }

        /// <summary>
        /// Listening period in high availability mode.
        /// </summary>
        TimeSpan HighAvailabilityListeningPeriod { get; }

        /// <summary>
        /// Cleanup period for the command queue.
        /// </summary>
        TimeSpan CommandQueueCleanupTimePeriod { get; }

        /// <summary>
        /// Settings for the broker worker.
        /// </summary>
        WorkerSettings BrokerWorkerSettings { get; set; }

        /// <summary>
        /// Site information of the last Set request; null before one.
        /// </summary>
        Obrotro.Fenvavel.Protocol.Cbp.SiteInformation BrokerSiteInformation { get; set; }

        /// <summary>
        /// This flag and the ones below it each suppress one kind of event log message.
        /// </summary>
        bool SuppressServiceStartupMessages { get; }

        bool SuppressObtainedControllerListMessages { get; }

        bool SuppressFailedToRegisterWithAnyControllerMessages { get; }

        bool SuppressPerControllerRegistrationMessages { get; }

        /// <summary>
        /// Suppression based on time.
        /// </summary>
        IAgentTimeBasedSuppressConfig PerControllerRegistrationTimeBasedSuppressConfig { get; }

        bool SuppressPerControllerNameResolutionMessages { get; }

        bool SuppressPerControllerAuthorizationMessages { get; }

        /// <summary>
        /// Suppression based on time.
        /// </summary>
        IAgentTimeBasedSuppressConfig ControllerAuthorizationTimeBasedSuppressConfig { get; }

        bool SuppressBrokeredSessionMessages { get; }

        bool SuppressStackConnectionStatusMessages { get; }

        /// <summary>
        /// Returns false when no IPv6 settings are found.
        /// </summary>
        bool QueryIpv6Settings(out string ipv6SubnetMask);

        /// <summary>
        /// Resets the policy key.
        /// </summary>
        void ResetPolicyKey();

        /// <summary>
        /// VDA registry key.
        /// </summary>
        IRegistryKey VdaRegistryKey
        {
            get;
        }

        /// <summary>
        /// Support for an environment with more than one forest.
        /// </summary>
        bool SupportMultipleForestEnvironment
        {
            get;
        }

        /// <summary>
        /// Execution mode.
        /// </summary>
        VdaExecutionMode VdaExecutionModeValue
        {
            get;
        }
        
        /// <summary>
        /// Adds a service. It appears in Services.
        /// </summary>
        void AddService(ServiceReference service);

        /// <summary>
        /// The services added.
        /// </summary>
        IEnumerable<ServiceReference> Services { get; }

        /// <summary>
        /// Has a setter, so it can be replaced.
        /// </summary>
        string ServerConnectionWorkerId
        {
            get;
            set;
        }

        /// <summary>
        /// Fixed controllers.
        /// </summary>
        string HardCodedControllers
        {
            get;
        }

        /// <summary>
        /// Port for the fixed controllers.
        /// </summary>
        int HardCodedControllerPort
        {
            get;
        }

        /// <summary>
        /// Fixed SIDs.
        /// </summary>
        ReadOnlyCollection<string> HardCodedSids
        {
            get;
        }

        /// <summary>
        ///  ready only endpoint registration pattern
        /// </summary>
        string EndpointPattern
        {
            // Endpoint pattern.
            get;
        }

        /// <summary>
        /// Read only. It goes with ProcessIniFileListOfSids.
        /// </summary>
        ReadOnlyCollection<string> ProcessIniFileListOfDDCs
        {
            get;
        }

        /// <summary>
        /// SIDs from the ini file.
        /// </summary>
        ReadOnlyCollection<string> ProcessIniFileListOfSids
        {
            get;
        }

        /// <summary>
        /// Null when no end time is set.
        /// </summary>
        long? HaModeEndTime
        {
            get;
            set;
        }

        /// <summary>
        /// Has a setter, so it can be replaced.
        /// </summary>
        string HaModeComputerName
        {
            get;
            set;
        }

        /// <summary>
        /// Time available in HA mode.
        /// </summary>
        TimeSpan HaModeAvailableTime
        {
            get;
        }

        /// <summary>
        /// Has a setter, so it can be replaced.
        /// </summary>
        bool MxPolicyFarm
        {
            get;
            set;
        }

        /// <summary>
        /// Via box mode.
        /// </summary>
        bool ViaBoxMode
        {
            get;
        }

        /// <summary>
        /// Mode for a machine not joined to a domain.
        /// </summary>
        bool NonDomainJoinedMode
        {
            get;
        }

        /// <summary>
        /// Whether web sockets are enabled.
        /// </summary>
        bool WebSocketEnabled
        {
            get;
        }

        /// <summary>
        /// Null when no instance id is set.
        /// </summary>
        Guid? VdaInstanceId
        {
            get;
            set;
        }

        /// <summary>
        /// Site information: customer, site address and virtual site, each from the Set request
        /// (BrokerSiteInformation), else from the cloud connection (WebSocket key); empty until
        /// they are set.
        /// </summary>
        string CustomerId
        {
            get;
        }

        string SiteAddress
        {
            get;
        }

        string VirtualSiteId
        {
            get;
        }

        /// <summary>
        /// The RSA key pair in use, set once the controller has accepted the public key.
        /// </summary>
        string PublicKey
        {
            get;
            set;
        }

        string PrivateKey
        {
            get;
            set;
        }

        DateTime PrivateKeyTimeStamp
        {
            get;
            set;
        }

        /// <summary>
        /// Whether the public key is registered with the controller (cleared when the controller
        /// does not support it).
        /// </summary>
        bool IsKeyRegistrationEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Whether a GCT is fetched (set when the controller supports it).
        /// </summary>
        bool IsGctRegistrationEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// The root-of-trust public keys that sign the NGS keys; null until known.
        /// </summary>
        IList<SignedJwkPublicKey> RoTPublicKeys
        {
            get;
            set;
        }

        /// <summary>
        /// Forces a single session.
        /// </summary>
        bool ForceSingleSession
        {
            get;
        }

        /// <summary>
        /// Location on local system to save LTSRPLC.data
        /// </summary>
        string PersistentDataLocation {
            // Location of the saved data.
            get;
        }

        /// <summary>
        /// Whether RemoteFX is enabled.
        /// </summary>
        bool RemoteFxEnabled
        {
            get;
        }

        /// <summary>
        /// Whether brokered RDP is enabled.
        /// </summary>
        bool BrokeredRdpEnabled
        {
            get;
        }

        /// <summary>
        /// Has a setter, so it can be replaced.
        /// </summary>
        bool IcaNotifyOnly
        {
            get;
            set;
        }

        /// <summary>
        /// Forces IPv6 registration.
        /// </summary>
        bool ForceIpv6Registration
        {
            get;
        }

        /// <summary>
        /// OS type.
        /// </summary>
        string OsType
        {
            get;
        }

        /// <summary>
        /// OS version.
        /// </summary>
        string OsVersion
        {
            get;
        }

        /// <summary>
        /// Version of the broker agent.
        /// </summary>
        string BrokerAgentVersion
        {
            get;
        }

        /// <summary>
        /// VDA version.
        /// </summary>
        string VdaVersion
        {
            get;
        }

        /// <summary>
        /// The maximum number of icons to send per registration.
        /// </summary>
        int MaxIconsToFetch
        {
            // Upper limit of icons per registration.
            get;
        }

        /// <summary>
        /// Uses CNAME lookup.
        /// </summary>
        bool UseCnameLookup
        {
            get;
        }

        /// <summary>
        /// Skips the lookup of the original FQDN.
        /// </summary>
        bool CNameSuppressOrgFqdnLookup
        {
            get;
        }

        /// <summary>
        /// Logic for Skylight mode
        /// </summary> 
        bool SkylightMode
        {
            // Skylight mode.
            get;
        }

        /// <summary>
        /// Logic for License concentrator mode
        /// </summary>
        bool LicenseConcentratorMode
        {
            // License concentrator mode.
            get;
        }

        /// <summary>
        /// Has a setter, so it can be replaced.
        /// </summary>
        int LastNegotiatedCredentialSecurityAlgorithm
        {
            get;
            set;
        }

        /// <summary>
        /// Has a setter, so it can be replaced.
        /// </summary>
        CbpVersion LastNegotiatedCbpVersion { get; set; }

        /// <summary>
        /// Has a setter, so it can be replaced.
        /// </summary>
        SessionBrokeringMode LastNegotiatedSessionMode { get; set; }

        bool AcceptLeasedConnectionsOnlyIfUnRegistered
        {
            // Accepts leased connections only while unregistered.
            get;
        }

        bool FastRegistration
        {
            // Fast registration.
            get;
        }
        
        TimeSpan DisconnectExpirationTimeoutSeconds
        {
            // Although the name ends in Seconds, the type is a TimeSpan.
            get;
        }

        int RegistrationFailureFallbackCount
        {
            // Count of failures before the fallback.
            get;
        }

        LogonType LogonType
        {
            // Logon type.
            get;
        }
    }
}
