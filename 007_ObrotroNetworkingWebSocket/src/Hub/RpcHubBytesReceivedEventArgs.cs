using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Raw received data, read from Bytes at its current position, so reading it again needs the
    /// position reset.
    /// </summary>
    public sealed class RpcHubBytesReceivedEventArgs : EventArgs
    {
        internal RpcHubBytesReceivedEventArgs(RpcHubConnection rpcHubConnection, Stream bytes)
        {
            Connection = rpcHubConnection;
            Bytes = bytes;
        }

        /// <summary>
        /// RPC-Hub connection used to receive a message. Used
        /// to send responses back when it is a request-response
        /// message.
        /// </summary>
        public RpcHubConnection Connection
        {
            get;
        }

        /// <summary>
        /// Incoming data.
        /// </summary>
        public Stream Bytes
        {
            get;
        }

        /// <summary>
        /// Retrieves all data from the current position of the Bytes
        /// stream in the form of a byte array.
        /// </summary>
        /// <returns>Array of bytes</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public byte[] GetBlob()
        {
            // The cast to int caps a single blob at int.MaxValue bytes; a longer remainder
            // overflows the length.
            int bytesLength = (int)(Bytes.Length - Bytes.Position);
            byte[] bytes = new byte[bytesLength];
            // A single Read call may return fewer bytes than requested, so the tail of the array
            // can stay zero.
            Bytes.Read(bytes, 0, bytesLength);
            return bytes;
        }

        /// <summary>
        /// Treats the Bytes stream as a string encoded in the
        /// given encoding and returns a new string that
        /// contains all characters from the current position of the
        /// stream to the end.
        /// </summary>
        /// <returns>The extracted string</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public string GetText(Encoding encoding)
        {
            // Disposing the reader also disposes Bytes, so after GetText the stream cannot be read
            // again, not even by GetBlob.
            using (var streamReader = new StreamReader(Bytes, encoding))
            {
                return streamReader.ReadToEnd();
            }
        }
    }
}
