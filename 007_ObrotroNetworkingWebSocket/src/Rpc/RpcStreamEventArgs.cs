namespace Obrotro.Networking.WebSocket.Rpc
{
  using System;

  /// <summary>Provides the information about bytes read into a stream.</summary>
  public sealed class BytesReadEventArgs : EventArgs
  {
    /// <summary>
    /// Byte count is the amount just read into the stream for this notification.
    /// </summary>
    internal BytesReadEventArgs(IRpcBytesSourceStream rpcBytesSourceStream, Int32 byteCount)
    {
      SourceStream = rpcBytesSourceStream;
      ByteCount = byteCount;
    }

    /// <summary>Gets the source of the data.</summary>
    public IRpcBytesSourceStream SourceStream { get; set; }

    /// <summary>Gets the number of bytes written to the stream.</summary>
    public Int32 ByteCount { get; set; }
  }

  /// <summary>Provides the information about bytes written from a stream.</summary>
  public sealed class BytesWrittenEventArgs : EventArgs
  {
    /// <summary>
    /// Byte count is the amount just written from the stream for this notification.
    /// </summary>
    internal BytesWrittenEventArgs(IRpcBytesTargetStream rpcBytesTargetStream, Int32 byteCount)
    {
      TargetStream = rpcBytesTargetStream;
      ByteCount = byteCount;
    }

    /// <summary>Gets the target of the data.</summary>
    public IRpcBytesTargetStream TargetStream { get; set; }

    /// <summary>Gets the number of bytes read from the stream.</summary>
    public Int32 ByteCount { get; set; }
  }
}
