using System;
using System.Collections.Generic;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// The ICA session states used by the session accessors. Undefined is the default value, zero.
    /// </summary>
    public enum IcaSessionState
    {
        /// <summary>
        /// Default before any state is known.
        /// </summary>
        Undefined,
        /// <summary>
        /// Connected but not yet Active. Keep Connected and Disconnected apart when counting load.
        /// </summary>
        Connected,
        /// <summary>
        /// Session is in use.
        /// </summary>
        Active,
        /// <summary>
        /// Session is still there but has no client attached.
        /// </summary>
        Disconnected,
    }
}

// An older copy of ISessionParametersAccessors: the one built is Accessors/LegacyAgentAccessors.cs.
#if OLDER_SESSION_PARAMETERS_ACCESSORS
namespace Obrotro.Fenvavel.BrokerAgent.Accessors
{
    /// <summary>
    /// Per-session values that the agent reads and writes as a session goes through its stages.
    /// Each property has a setter, so any holder can change it.
    /// </summary>
    public interface ISessionParametersAccessors
    {
        /// <summary>
        /// Remote Desktop Services CAL
        /// </summary>
        int RdsCalId { get; set; }

        /// <summary>
        /// User Token
        /// </summary>
        IntPtr UserToken { get; set; }

        /// <summary>
        /// User SID
        /// </summary>
        string UserSid { get; set; }

        /// <summary>
        /// Active session SID
        /// </summary>
        string ActiveSessionSid { get; set; }

        /// <summary>
        /// Session Id
        /// </summary>
        int SessionId { get; set; }

        /// <summary>
        /// Software Version
        /// </summary>
        string SoftwareVersion { get; set; }

        /// <summary>
        /// Broker processID.
        /// </summary>
        int BrokerProcessId { get; set; }

        /// <summary>
        /// Process ID of the STA that is handling the connection.
        /// Zero if the protocol stack has been loaded into the broker.
        /// </summary>
        int ProtocolProcessId { get; set; }

        /// <summary>
        /// Total number of sessions on this desktop.
        /// </summary>
        int ConnectedSessionCount { get; set; }

        /// <summary>
        /// Maximum allowed number of sessions on a non-Remote PC VDA desktop.
        /// </summary>
        int MaxUsersPerWorker { get; set; }

        /// <summary>
        /// Session Key.
        /// </summary>
        Guid SessionKey { get; set; }

        /// <summary>
        /// Controller Session Id
        /// </summary>
        string ControllerSessionId { get; set; }

        /// <summary>
        /// Intial prepare protocol for the session
        /// </summary>
        AgentProtocol PrepareProtocol { get; set; }

        /// <summary>
        /// Protocol of the connection
        /// </summary>
        AgentProtocol ConnectionProtocol { get; set; }

        /// <summary>
        /// Session state, connected/disconnected
        /// </summary>
        IcaSessionState SessionState { get; set; }

        /// <summary>
        /// End user logon time
        /// </summary>
        DateTime LogonTimestamp { get; set; }

        /// <summary>
        /// Timestamp of the brokering event.
        /// </summary>
        DateTime BrokeringTimestamp { get; set; }

        /// <summary>
        /// Checks if either the licensing retry queue timeout has expired
        /// or if the PostLicenseQueried state has expired.
        /// </summary>
        /// <param name="licensingRetryQueueTimeout">Licensing retry queue timeout.</param>
        /// <param name="postLicenseQueriedTimeout">Post license queried timeout.</param>
        /// <param name="exchangedPrepareRequestTimeout">Exchanged Prepare Request Timeout.</param>
        /// <returns>A PostValidationResult.</returns>
        PostValidationResult CheckForValidationExpiredStates(TimeSpan licensingRetryQueueTimeout,
                                                             TimeSpan postLicenseQueriedTimeout,
                                                             TimeSpan exchangedPrepareRequestTimeout);

        /// <summary>
        /// Perform HDX start up time load index adjust by adding count to the load index rules
        /// </summary>
        /// <param name="loadBalancingPayload">Payload of load balance</param>
        /// <param name="countChange">count to add or subtract to index</param>
        /// <returns>bool if should trigger load balance level change</returns>
        bool AdjustHdxStartUpTimeLoadIndex(IList<LoadRuleIndex> loadBalancingPayload, int countChange);
    }
}
#endif
