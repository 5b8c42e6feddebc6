using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket
{
    /// <summary>
    /// Abstracts the list of all supported ways for WebSocketEndpoint to obtain authentication token.
    /// </summary>
    public interface IWebSocketCredentialsProvider
    {
        /// <summary>
        /// Returns the current authentication token. The caller needs to make sure the token is renewed before expiry.
        /// </summary>
        string GetToken();

        /// <summary>
        /// Starts auto renewing the authentication token. The token should be available across the application by calling <see cref="GetToken"/>.
        /// </summary>
        Task StartAutoTokenRenewalAsync();

        /// <summary>
        /// Stops auto renewing the token.
        /// </summary>
        Task StopAutoTokenRenewalAsync();
    }
}
