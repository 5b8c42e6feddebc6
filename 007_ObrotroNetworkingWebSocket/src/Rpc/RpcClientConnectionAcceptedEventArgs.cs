namespace Obrotro.Networking.WebSocket.Rpc
{
  using Core;
  using System;
  using System.Threading;

  /// <summary>Provides the information about an incoming client connection.</summary>
  public sealed class RpcClientConnectionAcceptedEventArgs : RpcConnectionAcceptedEventArgs
  {
    /// <summary>
    /// The token is stored as given so handlers can observe cancellation of the connect.
    /// </summary>
    internal RpcClientConnectionAcceptedEventArgs(Uri requestUri, ConnectOptions connectOptions, string connectionId, object acceptData, CancellationToken cancellationToken)
        : base(requestUri, connectOptions, connectionId, acceptData)
    {
      CancellationToken = cancellationToken;
    }

    /// <summary>Rejects the connection with the provided reject reason.</summary>
    /// <param name="rejectReason">The reject reason.</param>
    public void Reject(string rejectReason)
    {
      // A null reason becomes empty, which still counts as a rejection because IsAccepted only
      // tests for null.
      if (rejectReason == null)
      {
        rejectReason = string.Empty;
      }
      else if (rejectReason.Length > 123)
      {
        // Reasons over 123 characters are cut to 120 plus "...", giving exactly 123; e.g. a
        // 200-character reason becomes 123.
        rejectReason = rejectReason.Substring(0, 120) + "...";
      }

      RejectReason = rejectReason ?? string.Empty;
    }

    /// <summary>Gets the custom policy connect cancellation token.</summary>
    public CancellationToken CancellationToken { get; }
  }
}
