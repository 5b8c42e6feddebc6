using System.Collections.Concurrent;
using System.IO;

namespace Obrotro.Networking.WebSocket.Datagram
{
    /// <summary>
    /// A base class for implementing your own datagram receiver in CWE.
    /// </summary>
    public abstract class DatagramReceiver : IDatagramReceiver
    {
        /// <summary>
        /// Datagram received.
        /// </summary>
        /// <param name="datagramConnection">Datagram connection.</param>
        /// <param name="stream">Datagram stream.</param>
        /// <param name="isText">True if the datagram is text, otherwise data.</param>
        public abstract void DatagramReceived(DatagramConnection datagramConnection, Stream stream, bool isText);
    }
}
