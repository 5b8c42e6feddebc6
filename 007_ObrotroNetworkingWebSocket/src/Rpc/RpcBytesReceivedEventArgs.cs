namespace Obrotro.Networking.WebSocket.Rpc
{
  using System.Diagnostics.CodeAnalysis;
  using System.IO;
  using System.Runtime.CompilerServices;
  using System.Text;

  /// <summary>Provides the information about bytes received.</summary>
  public sealed class RpcBytesReceivedEventArgs : RpcConnectionEventArgs
  {
    internal RpcBytesReceivedEventArgs(RpcConnection rpcConnection, Stream bytes)
        : base(rpcConnection)
    {
      Bytes = bytes;
    }

    /// <summary>Gets the bytes received.</summary>
    public Stream Bytes { get; }

    /// <summary>This call blocks. Converts the remaining bytes to a blob. Can only call once, once read all subsequent reads will return empty.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public byte[] GetBlob()
    {
      // Only bytes from the current position onward are read; the cast to int limits this to
      // int.MaxValue bytes.
      var size = (int) (Bytes.Length - Bytes.Position);
      var shapeContainmentData = new byte[size];
      // A single Read call is used and its return count is ignored, so the array is sized to what
      // remains, not to what was read.
      Bytes.Read(shapeContainmentData, 0, size);
      return shapeContainmentData;
    }

    /// <summary>This call blocks. Converts the remaining bytes to a text. Can only call once, once read all subsequent text reads will return empty string</summary>
    [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
    public string GetText(Encoding encoding)
    {
      // Disposing the reader also disposes Bytes, so no further reads of the stream are possible
      // after this call.
      using (var rdr = new StreamReader(Bytes, encoding))
      {
        return rdr.ReadToEnd();
      }
    }
  }
}
