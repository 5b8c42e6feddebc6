using System;
using System.Net;

using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public static class QuerySessionParametersCbpV1_5
    {
        /// <summary>
        /// Copies the sharing key kept in the local data file for this session. The storage is
        /// opened by SessionKey, so SessionKey must already be set on sessionData.
        /// </summary>
        static void AddStoredSessionParameters(SessionData sessionData)
        {
            // Retrieve any information that we have stored in the data file before
            using (SessionDataStorage sessionDataStorage = new SessionDataStorage(sessionData.SessionKey))
            {
                sessionData.SessionSharingKey = sessionDataStorage.SessionSharingKey;
            }
        }

        /// <summary>
        /// This creates a CBPv1_5 SessionData object which BDS carries around as session metadata
        /// We return SessionData instead of void, because we are expecting mock implementations would be setting session parameters to this
        /// And the broker agent client-side would parse the same for assertions
        /// </summary>
        /// <param name="agentSessionData"></param>
        /// <returns></returns>
        public static SessionData CBPv1_5AddSessionParameters(AgentSessionData agentSessionData)
        {
            Log.SessionParameters.TraceInformation("CBPv1_5AddSessionParameters: Session {0} IsBrokered {1}",
                agentSessionData.SessionKey, agentSessionData.IsBrokered);

            var sessionData = new SessionData {
                AppState = agentSessionData.AppState.ToString(),
                AppStateDuration = agentSessionData.AppStateDuration,
                ClientBuildNumber = agentSessionData.ClientBuildNumber,
                ClientHardwareId = Convert.ToInt32(agentSessionData.ClientHardwareId),
                ClientName = agentSessionData.ClientName,
                ClientVersion = agentSessionData.ClientVersion
            };

            // ActualConnectedViaIP is deprecated from the log record. Using ConnectedViaIP here instead.
            sessionData.ConnectedViaIp = !string.IsNullOrEmpty(agentSessionData.ConnectedViaIP)
                                             ? IPAddress.Parse(agentSessionData.ConnectedViaIP)
                                             : null;
            sessionData.DisplayDomain = agentSessionData.DomainName;
            sessionData.DisplayUserName = agentSessionData.UserName;
            sessionData.DisplayHorizontalResolution = agentSessionData.DisplayHorizontalResolution;
            sessionData.DisplayVerticalResolution = agentSessionData.DisplayVerticalResolution;
            sessionData.EncryptionLevel = (int)agentSessionData.EncryptionLevel;
            sessionData.IsBrokered = agentSessionData.IsBrokered;
            sessionData.LogonTime = agentSessionData.LogonTime;
            sessionData.SessionKey = agentSessionData.SessionKey;
            sessionData.UserSid = agentSessionData.UserSid;
            sessionData.PreLogoff = agentSessionData.PreLogoff;
            sessionData.Applications = new System.Collections.Generic.Dictionary<string, SessionApplication>();
            sessionData.ConnectionMode = Agent2Cbp.AgentConnectionModeToConnectionMode(agentSessionData.ConnectionMode).ToString();
            sessionData.ClientProductId = agentSessionData.ClientProductId;
            sessionData.IsAnonymous = agentSessionData.IsAnonymous;
            sessionData.TenantId = agentSessionData.TenantId;
            sessionData.UserId = agentSessionData.UserId;

            // IPAddress.Parse throws on null or empty input, so a missing client address becomes
            // loopback. The default is also written back into the caller's agentSessionData.
            if (string.IsNullOrEmpty(agentSessionData.ClientIP))
            {
                agentSessionData.ClientIP = "127.0.0.1";
            }

            sessionData.ClientIp = IPAddress.Parse(agentSessionData.ClientIP);

            // Same loopback default as for ClientIP. This replaces the conditional assignment
            // above, so ConnectedViaIp is never null when this method returns.
            if (string.IsNullOrEmpty(agentSessionData.ConnectedViaIP))
            {
                agentSessionData.ConnectedViaIP = "127.0.0.1";
            }

            sessionData.ConnectedViaIp = IPAddress.Parse(agentSessionData.ConnectedViaIP);
            sessionData.Protocol = Stack2Cbp.StackProtocolToCpbSessionProtocol(agentSessionData.Protocol).ToString();
            sessionData.ConnectionState = Agent2Cbp.AgentConnectionStateToCbpConnectionState(agentSessionData.SessionState).ToString();
            
            // Runs last because the storage lookup needs SessionKey, which is set above.
            AddStoredSessionParameters(sessionData);
            return sessionData;
        }

        /// <summary>
        /// API called by UpdatedSessionParameters for publishing minimum required parameters.
        /// In this case, we are adding bogus parameters as nulls does not work in json serialization.
        /// The other end will do a json deserialization, which gets a null first. This will give a null reference error.
        /// To avoid this readthrough schema changes, we'll add bogus required params here for Web Studio to deserialize it.
        /// </summary>
        /// <param name="sessionKey"></param>
        /// <returns></returns>
        public static SessionData CBPv1_5AddSessionParameters(Guid sessionKey)
        {
            // Used when only the session key is known. Every other field is a fixed placeholder,
            // so the record deserializes without nulls on the other end.
            Log.SessionParameters.TraceInformation("CBPv1_5AddSessionParameters: Session {0} (IsBrokered = true)", sessionKey);
            // ConnectedViaIpAddress contains garbage and blows up JsonConvert.Serialize as it's unable to serialize string as IPAddress property. Rather than dealing with the conversion, 
            // exiting session data can avoid the error. We'll just use static fabricated values here.
            var sessionData = new SessionData {
                SessionKey = sessionKey,
                IsBrokered = true,
                ConnectionMode = Obrotro.Fenvavel.Protocol.Constants.ConnectionMode.Unknown.ToString(),
                AppState = Obrotro.Fenvavel.Protocol.Constants.AppState.Unknown.ToString(),
                Applications = new System.Collections.Generic.Dictionary<string, SessionApplication>(), // Need this so that CoreTerminateApplication
                                                                                 // called upon session-logon doesn't fail
                LogonTime = DateTime.UtcNow,
                ClientIp = IPAddress.Parse("127.0.0.1"),
                ConnectedViaIp = IPAddress.Parse("127.0.0.1")
            };

            // Only SessionSharingKey comes from storage. The placeholder fields stay as set above.
            AddStoredSessionParameters(sessionData);
            return sessionData;
        }
    }
}
