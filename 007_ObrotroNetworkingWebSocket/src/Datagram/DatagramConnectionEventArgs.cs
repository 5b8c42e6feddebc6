namespace Obrotro.Networking.WebSocket.Datagram
{
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Datagram connection event arguments.
    /// </summary>
    public class DatagramConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DatagramConnectionEventArgs"/> class.
        /// </summary>
        /// <param name="datagramConnection">Datagram connection.</param>
        internal DatagramConnectionEventArgs(DatagramConnection datagramConnection)
        {
            this.Connection = datagramConnection;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DatagramConnectionEventArgs"/> class.
        /// </summary>
        /// <param name="datagramConnection">Datagram connection.</param>
        /// <param name="message">Message.</param>
        /// <param name="isText">True if the message is text, false otherwise.</param>
        internal DatagramConnectionEventArgs(DatagramConnection datagramConnection, Stream message, bool isText)
        {
            this.Connection = datagramConnection;
            // Datagram is only set by this constructor, so the connect-only constructor leaves it
            // null and GetBlob, GetText and TryGetText need a message to work on.
            this.Datagram = message;
            this.IsText = isText;
        }

        /// <summary>
        /// Gets the datagram connection.
        /// </summary>
        /// <value>The datagram connection.</value>
        public DatagramConnection Connection { get; private set; }

        /// <summary>
        /// Gets the data received.
        /// </summary>
        /// <value>The data received.</value>
        public Stream Datagram { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="DatagramConnectionEventArgs"/> is text.
        /// </summary>
        /// <value><c>true</c> if is text; otherwise, <c>false</c>.</value>
        public bool IsText { get; private set; }

        /// <summary>
        /// Gets the message received as byte array.
        /// </summary>
        /// <returns>A byte[] array.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public byte[] GetBlob()
        {
            // The array size is taken from the whole stream length, so it assumes the stream is
            // seekable and still at position zero. A second call reads from the end and returns
            // zero-filled bytes.
            var data = new byte[Datagram.Length];
            // A single Read call may return fewer bytes than requested, and its return value is
            // ignored here.
            Datagram.Read(data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// Gets the text received.
        /// </summary>
        /// <returns>A text.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public string GetText()
        {
            // Binary datagrams are rejected here rather than decoded. Use TryGetText to attempt a
            // decode regardless of the message type.
            if (this.IsText == false)
                throw new InvalidOperationException("The datagram received is not of type WebSocketMessageType.Text.");

            return TryGetText();
        }

        /// <summary>
        /// Gets the text received.
        /// </summary>
        /// <returns>A text.</returns>
        public string TryGetText()
        {
            try
            {
                // Disposing the reader also disposes Datagram, so any later GetBlob or text call
                // on the same arguments will fail.
                using (var reader = new StreamReader(Datagram, this.Connection.m_owner.m_encoding))
                {
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                // Swallow
            }

            // A null result covers every failure, such as a missing stream, a missing connection
            // owner or a read error.
            return null;
        }
    }
}
