using System;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
	/// <summary>
	/// This structure defines the type of directions that a message can travel.
	/// This structure is used by the framework to identify "Unsolicited call
	/// backs" from the Agent to the calling controllers.  The MessageDirectionType
	/// descriptor can be used to indicate if the asynchronous call is a request
	/// message to the controller or to the request/response plugins.  Each of these
	/// may choose to ignore the notification depending on the configured settings.
	/// </summary>
	public enum MessageDirection
	{
		/// <summary>
		/// The unsolicited message is intended for the broker.
		/// </summary>
		MessageToBroker = 0,

		/// <summary>
		/// The unsolicited message is intended for the plugins.
		/// </summary>
		MessageToPlugins
	}

	/// <summary>
	/// TerminateReasonCode - reasons for a session to be terminated.
	/// </summary>
	public enum TerminateReasonCode
	{
		/// <summary>
		/// Zero is kept for "no reason given"; the real codes start at 1.
		/// </summary>
		NoValue = 0,

		// Session normal error codes
		Logoff = 1,
		/// <summary>
		/// Later members count up from Logoff = 1, so their numbers depend on order.
		/// </summary>
		ConnectionFailure,
		ConnectionTimedOut,
		MinEncryptionLevelNotMet,
		Handshake,
		Ticketing,
		Policy,
		SwitchingToRemoteDisplay,
		Logon,
		Shell,

		// Session not normal
		Registration = 100
	}

	/// <summary>
	/// ValidateTicketExchangeResult - Whether a user ticket can be exchanged for a session key
	/// for a given applciation.
	/// </summary>
	public enum ValidateTicketExchangeResult
	{
		/// <summary>
		/// Allow is 0, so a default or uninitialised value means Allow.
		/// </summary>
		Allow = 0,
		Deny,
		Unlicensed
	}

	/// <summary>
	/// ValidateApplicationResult - Whether session preparation should be allowed to proceed.
	/// </summary>
	public enum ValidateApplicationResult
	{
		/// <summary>
		/// Allow is 0, so a default or uninitialised value means Allow.
		/// </summary>
		Allow = 0,
		Deny
	}

	/// <summary>
	/// ReversePrepareStatus - Whether session preparation may accept reverse connections.
	/// </summary>
	public enum ReversePrepareStatus
	{
		/// <summary>
		/// Allow is the only member, and its value is 0.
		/// </summary>
		Allow = 0,
	}

	/// <summary>
	/// VdaOperationMode - Whether VDA is brokered or stand alone
	/// </summary>
	public enum VdaOperationMode
	{
		/// <summary>
		/// None = 0 is what an uninitialised field holds.
		/// </summary>
		None = 0,
		Brokered,
		BrokeredHa,
		StandAlone,
		HdxDemo,
		Client
	}

	/// <summary>
	/// QueryEventState - When a query artefact event occurs, the event state is used
	/// to report progress in responding to the query.
	/// </summary>
	public enum QueryEventState
	{
		QueryAllSessionsStart = 0,
		QueryAllSessionsEnd
	}

	/// <summary>
	/// This delegate signature is used to identify the callback method
	/// that is used to receive progress notifications from the Agent.
	/// </summary>
	/// <param name="registrationEvent">Query notification type</param>
	public delegate void QueryNotification(QueryEventState registrationEvent);

	/// <summary>
	/// This delegate signature is used to identify the callback method which is called
	/// periodically by the reaper thread.
	/// </summary>
	/// <param name="currentUtcTime">Current time</param>
	public delegate void ReaperThreadNotification(DateTime currentUtcTime);

	/// <summary>
	/// This delegate signature to be used to identify the callback method that is willing
	/// to receive the notification event.
	/// </summary>
	/// <param name="notificationType">Type of notification.</param>
	/// <param name="notificationObject">Details of the notification.</param>
	public delegate void NotificationEventDelegate(
		NotificationType notificationType,
		object notificationObject
		);

	#region Service Reference Enumerations

	/// <summary>
	/// This enumeration enumerates the services/managers that can be implemented to the
	/// stack.  Individual frameworks can enable the set of services that will provide
	/// the functionality.
	/// </summary>
	public enum ServiceId
	{
		LaunchManager = 0,
		QueryManager,
		ConfigurationManager,
		SessionManager,
		QueryAgentManager,
		SkylightManager,
		ServiceDetailsManager,
	};

	/// <summary>
	/// SessionBrokeringMode determines whether the Agent should expect
	/// signal session preparation for a single session or for multiple
	/// simultaneous sessions.
	/// </summary>
	public enum SessionBrokeringMode
	{
		/// <summary>
		/// Zero means nothing has been negotiated yet.
		/// </summary>
		UnInitialized = 0,
		SingleSession,
		MultiSession
	}

	#endregion

	/// <summary>
	/// This Enumeration is used to define the various trace masks for the agent.
	/// </summary>
	public enum TracePrefix
	{
		AgentTracePrefix = 0,
		StackTracePrefix,
		BrokerStackPrefix,
		IsacInboundCallCalled
	};

	/// <summary>
	/// SessionDataStorageType - Used by the agent implementation to control where
	/// session data will be stored so that it can be extracted by the user connector.
	/// This is used to determine the storage target under the Session.0 key.
	/// </summary>
	public enum SessionDataStorageType
	{
		None = 0,
		SessionSharingKey,
		UserToken,
		BrokeringUserSid
	}

	/// <summary>
	/// StackCapabilityType - Used by the agent implementation to control how features
	/// are reported to the caller.  This bitmask specification allows a 32 bit word of
	/// feature notifications.
	/// </summary>
	[Serializable]
	[Flags]
	public enum StackCapabilityValues
	{
		/// <summary>
		/// Bit flags: values combine with |, so a stack reporting pre-launch and lingering sends
		/// 0x4 | 0x8 = 0xC. New members need an unused power of two.
		/// </summary>
		None = 0x00000000,
		MultiBrokeredSession = 0x00000001,
		AnonymousSession = 0x00000002,
		SessionPreLaunch = 0x00000004,
		SessionLingering = 0x00000008,
		SessionRecordingControl = 0x00000010
	}

	/// <summary>
	/// VdaExecutionMode determines whether the agent is running in normal mode or
	/// is simulating a primary/secondary controller environment.
	/// </summary>
	public enum VdaExecutionMode
	{
		Normal = 0,
		SimulatedPrimary = 1,
		SimulatedSecondary = 2,
		NonPersistent = 3,
		Standalone = 4
	}

	/// <summary>
	/// ValidateListOfDdcsSidResult - Validation result with respect to List of Controllers SIDs.
	/// Present, NotPresent, PresentButIncorrect 
	/// </summary>
	public enum ValidateListOfDdcSidResult
	{
		/// <summary>
		/// Listed first, so it is the default (0) value.
		/// </summary>
		Present,							// Returned when list of controllers SID set
		NotPresent,							// Returned when no list of controllers SID is set
		PresentButIncorrect					// Returned when LOC SID is set but it doesn't match agent computer SID
	}
}
