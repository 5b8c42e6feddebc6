namespace Obrotro.Networking.WebSocket.Datagram
{
    /// <summary>
    /// Datagram connected event args.
    /// </summary>
    public sealed class DatagramConnectedEventArgs : DatagramConnectionEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DatagramConnectedEventArgs"/> class.
        /// </summary>
        /// <param name="datagramConnection">Datagram connection.</param>
        internal DatagramConnectedEventArgs(DatagramConnection datagramConnection)
            : base(datagramConnection)
        {
        }
    }
}
