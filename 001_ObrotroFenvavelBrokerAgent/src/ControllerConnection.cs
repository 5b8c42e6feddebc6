/*
 * Wraps one typed channel to a controller, obtained from a connection factory at construction,
 * along with the registrar address and a display name for that controller. Callers use Channel for
 * traffic and call ValidateChannel before use, which replaces a WebSocket RPC channel whose
 * connection has closed. Clean drops both the factory and the channel, so later validation reports
 * false.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Obrotro.Fenvavel.Protocol;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.LegacyCbp;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class ControllerConnection<T> where T : class
    {
        #region Private Fields

        private IControllerConnectionFactory m_channelFactory;
        private T m_channel;
        private string m_registrarLocation;
        private string m_controllerName;

        #endregion

        #region Constructor

        public ControllerConnection(IControllerConnectionFactory channelFactory, EndpointReference registrarEndpoint, RegistrarHostEntry registrarHostEntry, bool useIpAddress)
        {
            m_channelFactory = channelFactory;
            m_registrarLocation = registrarEndpoint.Address;
            // The host name is preferred as the controller name; without a host entry the endpoint
            // address serves as both location and name.
            m_controllerName = registrarHostEntry != null ? registrarHostEntry.HostName : registrarEndpoint.Address;

            // With no factory the channel stays null, so ValidateChannel later returns false.
            if (m_channelFactory != null)
            {
                if (useIpAddress)
                {
                    if (registrarHostEntry == null)
                    {
                        throw new ArgumentException("registrarHostEntry can not be null when useIpAddress is true");
                    }

                    // This overload hands the host entry's IP address to the factory along with
                    // the endpoint.
                    m_channel = channelFactory.CreateControllerChannel<T>(registrarEndpoint, true, registrarHostEntry.IPAddress, true);
                }
                else
                {
                    m_channel = channelFactory.CreateControllerChannel<T>(registrarEndpoint, true, true);
                }
            }
        }

        #endregion

        #region Public methods, properties

        public T Channel
        {
            get { return m_channel; }
        }

        public string RegistrarLocation
        {
            get { return m_registrarLocation; }
        }

        public string ControllerName
        {
            get { return m_controllerName; }
        }

        public bool IsWebSocketConnection()
        {
            return this.m_channel is IRpcProxy;
        }

        public bool ValidateChannel()
        {
            try
            {
                if (IsWebSocketConnection())
                {
                    var websocketConnection = ((IRpcProxy)this.m_channel).Connection;
                    // Only a connection that exists and is closing or closed triggers a rebuild. A
                    // null endpoint can be passed because the factory in this document ignores the
                    // endpoint in WebSocket mode and takes the channel from its gateway
                    // connection.
                    if (websocketConnection != null && websocketConnection.IsClosedOrClosing)
                    {
                        //recreating a channel to the same controller from the channel factory 
                        m_channel = m_channelFactory.CreateControllerChannel<T>(null, true, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("ControllerConnection:ValidateChannel: exception is {0}", ex);
            }
            return this.m_channel != null;
        }

        public void Clean()
        {
            m_channelFactory = null;
            m_channel = null;
        }

        #endregion
    }
}
