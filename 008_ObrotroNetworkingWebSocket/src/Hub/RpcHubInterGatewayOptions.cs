namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Options affecting how an RPC hub server connects to other gateways
    /// </summary>
    public class RpcHubInterGatewayOptions : RpcHubServerOptions
    {
        /// <summary>
        /// Whether to wait for the first client run before attempting reconnects.
        /// Defaults to true.
        /// </summary>
        public bool WaitForFirstClientRun { get; set; } = true;
    }
}
