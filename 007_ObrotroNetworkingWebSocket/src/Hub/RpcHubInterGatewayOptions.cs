using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Options supplied to <see cref="RpcHub.Server()"/>
    /// </summary>
    public class RpcHubInterGatewayOptions : RpcHubServerOptions
    {
        /// <summary>
        /// Instantiates a <see cref="RpcHubInterGatewayOptions"/>.
        /// </summary>
        public RpcHubInterGatewayOptions()
        {
        }
    }
}
