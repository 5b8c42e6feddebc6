namespace Obrotro.Networking.WebSocket.Datagram
{
    using System;

    /// <summary>
    /// A base class for implementing your own datagram services in CWE. You need to override
    /// this class to implement your dategram service. Within your datagram service, you will
    /// define the datagram receiver that you want CWE to create for you when required. CWE
    /// will then construct objects of the type you specified and will send messages to it.
    /// CWE will also forward datagram client and datagram server connected notifications, once
    /// they have been established, and also datagram client and datagram server disconnected
    /// notifications when the device connection is lost. CWE will also forward a datagram
    /// received notification when a valid datagram has been received on a connection.
    /// </summary>
    public abstract class DatagramService
    {
        #region Public properties

        /// <summary>
        /// Gets the service type.
        /// </summary>
        /// <value>The service type.</value>
        public abstract Type ServiceType { get; }
        #endregion

        #region Internal Methods
        /// <summary>
        /// This is called with the connection to get the receiver that messages for it are sent to.
        /// </summary>
        protected internal abstract IDatagramReceiver GetTarget(DatagramConnection datagramConnection);
        #endregion
    }
}
