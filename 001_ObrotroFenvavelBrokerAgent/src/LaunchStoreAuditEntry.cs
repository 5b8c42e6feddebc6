/*
 * Mutable audit record pairing a session key and legacy session id with the prepare protocol and
 * entry state.
 */
using System;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class LaunchStoreAuditEntry
    {
        public Guid SessionKey { get; set; }

        public string LegacySessionId { get; set; }

        public AgentProtocol PrepareProtocol { get; set; }

        public LaunchEntryState State { get; set; }
    }

}
