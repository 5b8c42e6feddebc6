namespace Obrotro.Networking.WebSocket.Rpc
{
  using Core;
  using System;

  /// <summary>Provides the information about an incoming server connection.</summary>
  public class RpcConnectionAcceptedEventArgs : EventArgs
  {
    /// <summary>
    /// RejectReason starts null, so a new instance reports IsAccepted until a subclass sets a
    /// reason.
    /// </summary>
    internal RpcConnectionAcceptedEventArgs(Uri requestUri, ConnectOptions connectOptions, string connectionId, object acceptData)
    {
      // Values are captured once at construction and exposed read-only; only AcceptTag can be
      // changed by handlers.
      RequestUri = requestUri;
      ConnectOptions = connectOptions;
      ConnectionId = connectionId;
      AcceptData = acceptData;
    }

    /// <summary>Gets the URI of the request.</summary>
    public Uri RequestUri { get; }

    /// <summary>Gets the web socket connection options.</summary>
    public ConnectOptions ConnectOptions { get; }

    /// <summary>Gets the connection Id.</summary>
    public string ConnectionId { get; }

    /// <summary>Gets the aribitrary data provided by the originator.</summary>
    public object AcceptData { get; }

    /// <summary>Gets or sets the aribitrary tag associated with this accept request.</summary>
    public object AcceptTag { get; set; }

    /// <summary>Gets a value indicating whether the connection has been accepted.</summary>
    public bool IsAccepted => RejectReason == null;

    /// <summary>Gets the reject reason provided by the call.</summary>
    internal string RejectReason { get; set; }
  }
}
