namespace Obrotro.Networking.WebSocket.Rpc
{
  using System;

  /// <summary>Provides the information about connection event.</summary>
  public class RpcConnectionEventArgs : EventArgs
  {
    /// <summary>
    /// Base for all per-connection event data; the connection reference is fixed for the event's
    /// lifetime.
    /// </summary>
    internal RpcConnectionEventArgs(RpcConnection rpcConnection)
    {
      Connection = rpcConnection;
    }

    /// <summary>Gets the connection.</summary>
    public RpcConnection Connection { get; }
  }
}
