/*
 * Collects registry key paths, value names and one registration-mode enum as compile-time
 * constants, so callers share names instead of repeating literals. Key paths come in two forms:
 * relative ones such as VdaRegistryRoot, which need the caller to supply a hive, and ones prefixed
 * with the hive name, which suit APIs that take a full key name. Several rooted paths are built by
 * joining a hive prefix onto a relative constant, and because constant strings are folded at
 * compile time, editing the relative one changes both. The remaining entries are bare value names;
 * where they live is decided by the code that uses them.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
	/// <summary>
	/// Contains HKLM registry names from GPO.xml file.
	/// These are used to create constants.
	/// </summary>
	public static class RegistryNames
	{
		/// <summary>
		/// Relative to a hive; the policy, load-management and PVD paths nearby sit under similar
		/// Software roots but are written out in full, not derived from this constant.
		/// </summary>
		public const string VdaRegistryRoot = @"Software\Obrotro\VirtualDesktopAgent";
		public const string VdaPolicyRegistryRoot = @"Software\Policies\Obrotro\VirtualDesktopAgent";
		public const string LoadManagementPolicyRegistryRoot = @"Software\Policies\Obrotro\LoadManagement";
		/// <summary>
		/// Windows uninstall key; DisplayVersion on the next line is the standard value name in
		/// such keys that holds the installed version string.
		/// </summary>
		public const string VdaVersionRegistryRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Obrotro Virtual Desktop Agent";
		public const string VdaVersionValue = "DisplayVersion";
		public const string VdaSessionDataStorageRoot = "SessionData";

		// Cross platform paths
		public const string LinuxVdaVesion = @"Software\Obrotro\Versions\Obrotro Virtual Desktop Agent";

		// Workstation Agent paths
		public const string CseLocation = @"HKEY_LOCAL_MACHINE\Software\Obrotro\GroupPolicy";
		/// <summary>
		/// Value name paired with CseLocation, which already carries the HKEY_LOCAL_MACHINE prefix.
		/// </summary>
		public const string CseLocationValueName = "CseClientDllName";
		public const string CredentialSelectorPluginsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Obrotro Virtual Desktop Agent\Authentication\HdxCredentialSelectorPlugins";
		public const string State = "State";
		public const string State2 = "State2";
		public const string EventLogControl = "EventLogControl";
		public const string ServiceStartup = "ServiceStartUp";
		public const string ObtainingControllerList = "ObtainingControllerList";
		public const string Registration = "Registration";
		/// <summary>
		/// Constant names and their stored text often differ, as here and in
		/// ControllerAuthorization, IcaConnection and RemoveSuppressQuietDurationMinutes, so search
		/// for the string itself when tracing where a value is written.
		/// </summary>
		public const string ControllerNameResolution = "ControllerDNSResolution";
		public const string ControllerAuthorization = "UnauthorizedController";
		public const string BrokeredSession = "BrokeredSessionState";
		public const string IcaConnection = "PortIcaConnection";
		public const string LoadRuleIndexes = "LoadRuleIndexes";
		public const string UseSuppliedLoadIndexValues = "UseValues";
		/// <summary>
		/// The Sec, MS and Minutes suffixes on these value names state the unit of the stored
		/// number.
		/// </summary>
		public const string StartupRetryDelaySec = "StartUpRetryDelaySec";
		public const string MaxStartupRetryDelayDeltaSec = "MaxStartUpRetryDelayDeltaSec";
		public const string MaxRegistrationRetryPeriodSec = "MaxRegistrationRetryPeriodSec";
		public const string FarmGuid = "FarmGUID";
		public const string WorkerAgentDebugStartupDelayMs = "WorkerAgentDebugStartupDelayMS";
		public const string ListOfControllers = "ListOfDDCs";
		public const string ListOfSids = "ListOfSIDs";
		public const string ControllerRegistrarPort = "ControllerRegistrarPort";
		public const string RegistrarEndpointPattern = "RegistrarEndpointPattern";
		public const string ResynchroniseTimeOnFailedRegister = "ResyncTimeOnFailedRegister";
		public const string SuppressRepeatedMessage = "SuppressRepeatedMessage";
		public const string SuppressThresholdCount = "SuppressThresholdCount";
		public const string ThresholdWindowDurationMinutes = "ThresholdWindowDurationMinutes";
		public const string RemoveSuppressQuietDurationMinutes = "UnsuppressQuietDurationMinutes";
		public const string SupportMultipleForestEnvironment = "SupportMultipleForest";

		/// <summary>
		/// Machine and PolicyMachineEvidence hold the same text, so changing one constant leaves
		/// the other as is, and a stored value cannot show which constant produced its name.
		/// </summary>
		public const string Machine = "Machine";
		public const string TruePolicy = "Policy";
		public const string CurrentSettingsVersion = "CurrentSettingsVersion";
		public const string RegisteredDdcFqdn = "RegisteredDdcFqdn";
		/// <summary>
		/// Also embedded in PerUserPolicyEvidenceRegistryKey; because const strings are joined at
		/// compile time, renaming this value moves that key too, and its trailing backslash lets a
		/// name be appended directly.
		/// </summary>
		public const string PolicyInputValues = "PolicyInputValues";
		public const string PolicyMachineEvidence = "Machine";
		/// <summary>
		/// Session here is the same text that starts PerUserPolicyEvidenceRegistryKey, but that key
		/// spells it literally rather than using this constant.
		/// </summary>
		public const string PolicySessionEvidence = "Session";
		public const string DesktopOU = "DesktopOU";
		public const string DesktopGroup = "DesktopGroup";
		public const string DesktopKind = "DesktopKind";
		public const string DesktopTags = "DesktopTags";
		public const string SessionContext = "SessionContext";

		/// <summary>
		/// Differs from DesktopOU only in case and suffix; Windows compares registry names
		/// case-insensitively, so case alone never separates two values.
		/// </summary>
		public const string DesktopOUTimerInterval = "DesktopOuTimerInterval";
		public const string AgFarm = "AGFarm";
		public const string AgTags = "AGTags";
		public const string AgInUse = "AGinUse";

		/// <summary>
		/// This portion of the registry contains policy evidence is replaced during policy
		/// refresh.  It is stored relative to the session key.
		/// </summary>
		public const string PerUserPolicyEvidenceRegistryKey = @"Session\" + RegistryNames.PolicyInputValues + @"\";
		public const string ComputerSIDForPolicy = "ComputerSIDForPolicy";

		/// <summary>
		/// Value name beneath VDA root HKLM which is set to 'true' when the agent is
		/// running in High Availability fallback mode
		/// </summary>
		public const string HighAvailability = "HighAvailability";
		/// <summary>
		/// Specified in seconds
		/// </summary>
		public const string HaRegistrarTimeout = "HaRegistrarTimeout";
		/// <summary>
		///  Used to indicate when to exit the stand alone mode (HA mode)
		/// </summary>
		public const string HaModeTimeEnd = "HaModeTimeEnd";
		public const string HaModeComputerName = "HaModeComputerName";
		public const string HighAvailabilityPeriod = "HighAvailabilityPeriod";
		public const string HighAvailabilityListeningPeriod = "HighAvailabilityListeningPeriod";

		public const string LastNegotiatedCredentialSecurityAlgorithm = "LastNegotiatedCredentialSecurityAlgorithm";
		public const string LastNegotiatedCbpVersion = "LastNegotiatedCBPVersion";
		public const string LastNegotiatedSessionMode = "LastNegotiatedSessionMode";
		public const string LastRegistrationEvent = "LastRegistrationEvent";
		public const string LastRegistrationEventTime = "LastRegistrationEventTime";
		public const string AcceptLeasedConnectionsOnlyIfUnRegistered = "AcceptLeasedConnectionsOnlyIfUnRegistered";
		public const string ViaBoxMode = "ViaBoxMode";
		public const string NonDomainJoinedMode = "NonDomainJoinedMode";
		public const string CommandQueueCleanupPeriod = "CommandQueueCleanupPeriod";
		public const string OverrideCbpCheck = "OverrideCbpCheck";
		public const string ForceSingleSession = "ForceSingleSession";
		public const string IcaNotifyOnly = "IcaNotifyOnly";
		public const string ForceIpv6Registration = "ForceIpv6Registration";
		// GpoConstants.h
		public const string RemoteFxRegistryKeyName = "RemoteFxEnable";
		public const string BrokeredRdpEnable = "BrokeredRdpEnable";
		public const string UseCnameLookup = "UseCnameLookup";
		public const string CNameSuppressOrgFqdnLookup = "CNameSuppressOrgFqdnLookup";

		/// <summary>
		/// The trailing note names a native settings constant; the stored value name is
		/// MaximumNumberOfSessions, not the constant's name.
		/// </summary>
		public const string MaxNumSessions = "MaximumNumberOfSessions";           // PROD_MAX_STACK_SETTINGS
		public const string ConcurrentLogonsTolerance = "ConcurrentLogonsTolerance";
		public const string CpuUsage = "CPUUsage";
		public const string CpuUsageExcludedProcessPriority = "CpuUsageExcludedProcessPriority";
		public const string DiskUsage = "DiskUsage";
		public const string MemoryUsage = "MemoryUsage";
		public const string BaseloadMemory = "MemoryUsageBaseLoad";

		// Terminal Server GPO keys
		public const string TerminalServicesKeyName = @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services";
		/// <summary>
		/// Built by prefixing the hive onto TerminalServicesKeyName, so the relative and rooted
		/// forms cannot drift apart; TerminalServerKeyNameWithRoot, WinLogonKeyNameWithRoot and
		/// WebSocketKeyNameWithRoot follow the same pattern.
		/// </summary>
		public const string TerminalServicesKeyNameWithRoot = @"HKEY_LOCAL_MACHINE\" + TerminalServicesKeyName;
		public const string TerminalServerKeyName = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
		public const string TerminalServerKeyNameWithRoot = @"HKEY_LOCAL_MACHINE\" + TerminalServerKeyName;

		/// <summary>
		/// Spells out the VDA root in full rather than building on VdaRegistryRoot, so editing that
		/// constant leaves this path, ReRegisterNow and PingNow unchanged.
		/// </summary>
		public const string PvdKeyName = @"Software\Obrotro\VirtualDesktopAgent\PvdStatus";
		public const string WinLogonKeyName = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
		public const string WinLogonKeyNameWithRoot = @"HKEY_LOCAL_MACHINE\" + WinLogonKeyName;

		/// <summary>
		/// Standard Windows Terminal Server value; a nonzero setting denies Remote Desktop
		/// connections.
		/// </summary>
		public const string RemoteDesktopDisabled = "fDenyTSConnections";
		public const string WinStationsDisabled = "WinStationsDisabled";
		public const string TsServerDrainMode = "TSServerDrainMode";
		public const string EnableAutoUpdateOfControllers = "EnableAutoUpdateOfControllers";

		public const string RegistryOverridesAutoUpdate = "RegistryOverridesAutoUpdate";
		public const string IdentityLocation = "IdentityLocation";
		public const string DisableIdleSessionReporting = "DisableIdleSessionReporting";
		public const string SuppressReg = "SuppressReg";
		public const string RebootRequired = "RebootRequired";
		public const string SkylightMode = "SkylightMode";
		public const string ReRegisterNow = @"Software\Obrotro\VirtualDesktopAgent\ReRegisterNow";
		public const string PingNow = @"Software\Obrotro\VirtualDesktopAgent\PingNow";

		public const string LegacySessionIds = "LegacySessionIds";
		public const string FastRegistration = "FastRegistration";
		public const string DisconnectExpirationTimeoutSeconds = "DisconnectExpirationTimeoutSeconds";
		public const string RegistrationFailureFallbackCount = "RegistrationFailureFallbackCount";

		// WebSocket VDA enbaled registry
		// GpoConstants.cs
		public const string WebSocketKeyName = @"SYSTEM\CurrentControlSet\Services\ObrotroBrokerAgent\WebSocket";
		public const string WebSocketKeyNameWithRoot = @"HKEY_LOCAL_MACHINE\" + WebSocketKeyName;
		/// <summary>
		/// A value name, like the others down to Connected; none carries a prefix of its own, so
		/// they only point at the WebSocket settings when read beneath WebSocketKeyName.
		/// </summary>
		public const string PrivateKey = "PrivateKey";
		public const string PrivateKeyTimeStamp = "PrivateKeyTimeStamp";
		public const string VdaHostId = "VdaHostId";
		public const string SiteAddress = "SiteAddress";
		public const string CustomerId = "CustomerId";
		/// <summary>
		/// Plain Enabled and Connected; the constant names carry the WebSocket context that the
		/// stored text lacks.
		/// </summary>
		public const string WebSocketEnabled = "Enabled";
		public const string WebSocketConnected = "Connected";

		// The virtual site UUID used by the WebSocket connection.
		public const string VirtualSiteId = "VirtualSiteId";
	}

	/// <summary>
	/// Numbered Soft 0, Hard 1, NotRegistered 2, unlike RegisteredValues where NotRegistered is 0,
	/// SoftRegistered 1 and HardRegistered 2; casting Hard (1) across gives SoftRegistered, so
	/// convert between the two by name.
	/// </summary>
	public enum RegisteredModeValue
	{
		/// <summary>
		/// First member, so a default RegisteredModeValue is Soft rather than NotRegistered.
		/// </summary>
		Soft,
		Hard,
		NotRegistered
	};
}
