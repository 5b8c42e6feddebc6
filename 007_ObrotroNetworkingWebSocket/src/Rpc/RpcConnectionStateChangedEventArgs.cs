namespace Obrotro.Networking.WebSocket.Rpc
{
  using Core;
  using System.Net.WebSockets;
  using System;

  /// <summary>Provides the information about a successful server connection.</summary>
  public sealed class RpcServerConnectedEventArgs : RpcConnectionEventArgs
  {
    internal RpcServerConnectedEventArgs(RpcConnection rpcConnection)
        : base(rpcConnection)
    {
    }

    /// <summary>
    /// Accept data and tag are copied from the accept event, so later changes to that event's tag
    /// are not seen here.
    /// </summary>
    internal RpcServerConnectedEventArgs(RpcConnection rpcConnection, RpcServerAcceptConnectionEventArgs rpcServerAcceptConnectionEventArgs, WebSocketContext webSocketContext)
        : base(rpcConnection)
    {
      Context = webSocketContext;
      AcceptData = rpcServerAcceptConnectionEventArgs.AcceptData;
      // AcceptTag stays settable here, letting handlers replace the tag copied from the accept
      // step.
      AcceptTag = rpcServerAcceptConnectionEventArgs.AcceptTag;
    }

    /// <summary>Gets the web socket context containing all client and server request and response information.</summary>
    public WebSocketContext Context { get; }

    /// <summary>Gets arbitrary data provided in the accept call.</summary>
    public object AcceptData { get; }

    /// <summary>Gets or sets arbitrary local data associated with this connection.</summary>
    public object AcceptTag { get; set; }
  }

  /// <summary>Provides the information about a successful client connection.</summary>
  public sealed class RpcClientConnectedEventArgs : RpcConnectionEventArgs
  {
    /// <summary>
    /// With this overload RequestUri, ConnectOptions, AcceptData and AcceptTag stay null and
    /// CancellationToken is default.
    /// </summary>
    internal RpcClientConnectedEventArgs(RpcConnection rpcConnection)
        : base(rpcConnection)
    {
    }

    internal RpcClientConnectedEventArgs(RpcConnection rpcConnection, RpcClientConnectionAcceptedEventArgs rpcConnectionAcceptedEventArgs)
        : base(rpcConnection)
    {
      // All values are snapshotted from the accepted event; AcceptTag is read-only on this type
      // unlike the server variant.
      RequestUri = rpcConnectionAcceptedEventArgs.RequestUri;
      ConnectOptions = rpcConnectionAcceptedEventArgs.ConnectOptions;
      AcceptData = rpcConnectionAcceptedEventArgs.AcceptData;
      AcceptTag = rpcConnectionAcceptedEventArgs.AcceptTag;
      CancellationToken = rpcConnectionAcceptedEventArgs.CancellationToken;
    }

    /// <summary>Gets the Uri used to connect to the server.</summary>
    public Uri RequestUri { get; }

    /// <summary>Gets connect options <see cref="ConnectOptions"/></summary>
    public ConnectOptions ConnectOptions { get; }

    /// <summary>Gets arbitrary data provided in the connect call.</summary>
    public object AcceptData { get; }

    /// <summary>Gets arbitrary local data associated with this connection.</summary>
    public object AcceptTag { get; }

    /// <summary>Gets the cancellation token.</summary>
    public System.Threading.CancellationToken CancellationToken { get; }
  }

  /// <summary>Provides the information about a client connection request being disconnected.</summary>
  public class RpcClientDisconnectedEventArgs : RpcConnectionEventArgs
  {
    /// <summary>
    /// ExceptionCaught may be null when the disconnect was not caused by an exception.
    /// </summary>
    internal RpcClientDisconnectedEventArgs(RpcConnection rpcConnection, DisconnectedReason reason, Exception exceptionCaught)
        : base(rpcConnection)
    {
      Reason = reason;
      ExceptionCaught = exceptionCaught;
    }

    /// <summary>Gets the reason for the disconnection.</summary>
    public DisconnectedReason Reason { get; }

    /// <summary>Gets the exception if any.</summary>
    public Exception ExceptionCaught { get; }
  }

  /// <summary>Provides the information when a server connection has been disconnected.</summary>
  public sealed class RpcServerDisconnectedEventArgs : RpcClientDisconnectedEventArgs
  {
    /// <summary>
    /// Adds nothing over the client type; it exists so server and client disconnects can be told
    /// apart by type.
    /// </summary>
    internal RpcServerDisconnectedEventArgs(RpcConnection rpcConnection, DisconnectedReason reason, Exception exceptionCaught)
        : base(rpcConnection, reason, exceptionCaught)
    {
    }
  }
}
