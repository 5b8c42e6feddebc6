namespace Obrotro.Fenvavel.BrokerAgent
{
    using Obrotro.Networking.WebSocket.Hub;

    /// <summary>
    /// The options for the websocket hub client
    /// </summary>
    /// <remarks>
    /// Derived from RpcHubClientOptions
    /// </remarks>
    public class WebSocketHubClientOptions : RpcHubClientOptions
    {
        /// <summary>
        /// Gets the default value for whether to use json encoding for RPC communication
        /// </summary>
        public static bool DefaultUseJsonEncoding
        {
            get { return false; }
        }

        /// <summary>
        /// Gets or sets a flag indicating whether to authenticate server certs
        /// </summary>
        public bool AuthenticateServer { get; set; }

        /// <summary>
        /// The default value for <see cref="AuthenticateServer"/>
        /// </summary>
        public static bool DefaultAuthenticateServer { get { return true; } }

        /// <summary>
        /// Default constructor
        /// </summary>
        public WebSocketHubClientOptions()
            : base()
        {
            // Bytes are enabled unconditionally; the other two defaults can be overridden by the
            // loader from app settings.
            this.BytesEnabled = true;
            this.UseJsonEncoding = DefaultUseJsonEncoding;
            // Server certificates are checked by default; only an explicit "false" in
            // WebSocket.AuthenticateServer turns this off.
            this.AuthenticateServer = DefaultAuthenticateServer;
        }
    }
}
