/*
 * Holds plain data for stack manager calls: an exception carrying a COM error code, user identity
 * details, replies to connection and rendezvous preparation, stack capability values and launch
 * audit entries. None of these types has logic beyond the capabilities constructor copying its
 * four arguments into properties.
 */
using Obrotro.Diagnostics.Tracing;
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Obrotro.Fenvavel.BrokerAgent
{
    [Serializable]
    public class StackManagerCOMException : COMException
    {
        /// <summary>
        /// Passes the message and error code straight to COMException, so the error code becomes
        /// the exception's HResult.
        /// </summary>
        public StackManagerCOMException(string message, int errorCode) :
            base(message, errorCode)
        { }
    }
    public class UserInfo
    {
        public int UID;
        public string SID;
        public uint ticket_cache_env_size;
        public string TicketCacheEnv;
    }

    public class PrepareForConnectionReply
    {
        public int ConnectionResults { get; set; }
        public System.Collections.Generic.IList<ProtocolIPPortDetails2> ProtocolIPPortDetails { get; set; }
        public HdxOverUdp HdxOverUdp { get; set; }
        public Obrotro.Fenvavel.Protocol.Cbp.RendezvousSupport RendezvousVdaSupport { get; set; }
    }

    public class PrepareForRendezvousReply
    {
        public int Result { get; set; }
    }
    [Serializable]
    public class StackCapabilities
    {
        public uint SupportedProtocols { get; set; }
        public string StackVersion { get; set; }
        public StackCapabilityValues ActualStackCapabilities { get; set; }
        public uint StackMaxCredentialSecurityAlgorithm { get; set; }

        /// <summary>
        /// Leaves every property at its default value: zero for the numbers, null for the version
        /// string.
        /// </summary>
        public StackCapabilities()
        {
        }
        /// <summary>
        /// Copies each argument unchanged into its matching property with no validation, so a null
        /// stackVersion stays null.
        /// </summary>
        public StackCapabilities(uint supportedProtocols, string stackVersion, StackCapabilityValues stackCapabilities, uint stackMaxCredentialSecurityAlgorithm)
        {
            SupportedProtocols = supportedProtocols;
            StackVersion = stackVersion;
            ActualStackCapabilities = stackCapabilities;
            StackMaxCredentialSecurityAlgorithm = stackMaxCredentialSecurityAlgorithm;
        }
    }

    public class LaunchManagerAuditEntry
    {
        public string LegacySessionId { get; set; }
        public AgentProtocol PrepareProtocol { get; set; }
        public AgentSessionEvent State { get; set; }
    }
}
