using Obrotro.Fenvavel.Protocol.Cbp;
using System;
using System.Collections.Generic;
using Obrotro.Fenvavel.BrokerAgent.Accessors;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Reads session details held by the agent, keyed by session key.
    /// </summary>
    public interface IQuerySessionParameters
    {
        /// <summary>
        /// Returns false when the key is unknown, and the out value is then not to be used.
        /// </summary>
        bool QuerySessionParameterDetails(Guid sessionKey, out AgentSessionData sessionData);

        /// <summary>
        /// Returns the protocol of a session as an Accessors.Protocol value.
        /// </summary>
        Accessors.Protocol QuerySessionProtocol(Guid sessionKey);

        /// <summary>
        /// Query launch store the launch entry for this session key, if it exists get the AppInfo dictionary from the prepare request.
        /// </summary>
        /// <param name="sessionKey">Session Key</param>
        /// <param name="appInfo">Application Information</param>
        /// <returns>true if there is application information in the launch store</returns>
        bool QuerySessionAppInfo(Guid sessionKey, out Dictionary<string, AppCount> appInfo);

        /// <summary>
        /// Query launch store the launch entry for this session key, if it exists get the AppInfo dictionary from the prepare request.
        /// </summary>
        /// <param name="sessionParameters">Session parameters</param>
        /// <param name="appInfo">Application Information</param>
        /// <returns>true if there is application information in the launch store</returns>
        bool QuerySessionAppInfo(ISessionParametersAccessors sessionParameters, out Dictionary<string, AppCount> appInfo);

        /// <summary>
        /// Returns false when no user SID is known for the key.
        /// </summary>
        bool QuerySessionUserSid(Guid sessionKey, out string userSid);

        /// <summary>
        /// Returns true only if the session key is known to the agent.
        /// </summary>
        bool VerifySessionKey(Guid sessionKey);
    }
}
