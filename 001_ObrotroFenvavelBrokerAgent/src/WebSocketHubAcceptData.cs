using System.Runtime.Serialization;

using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Websocket Hub Accept Data
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/Obrotro.Fenvavel.WebSocketHub")]
    internal class WebSocketHubAcceptData : DataContract
    {
        /// <summary>
        /// Gets or sets authorization header
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string Authorization { get; set; }
    }
}
