/*
 * Plain mutable record of a session exchange's outcome: session key, prepare request, protocol,
 * connection mode, local account, and success, brokered and reconnect flags.
 */
using System;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class ExchangeResult
    {
        public Guid SessionKey { get; set; }
        public PrepareRequest LaunchPrepareRequest { get; set; }
        public bool ExchangeSuccess { get; set; }
        public bool Brokered { get; set; }
        public AgentProtocol PrepareProtocol { get; set; }
        public bool IsReconnect { get; set; }
        public AgentConnectionMode ConnectionMode { get; set; }
        /// <summary>
        /// Holds the password only in the byte form LocalAccount stores.
        /// </summary>
        public LocalAccount LocalAccount { get; set; }
    }

}
