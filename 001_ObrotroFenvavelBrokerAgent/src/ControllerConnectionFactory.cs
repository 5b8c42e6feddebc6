/*
 * Chooses, once at construction, whether controller channels come from a WebSocket gateway hub or
 * from the legacy CBP connection layer, and then hands out typed channels to match. In WebSocket
 * mode the constructor registers local RPC services and controller proxies on the hub client and
 * starts the gateway connection under a host id built from instance information. Only after that
 * does it publish the client to m_WebSocketHubClient. Each CreateControllerChannel overload reads
 * the connection state on every call, and the endpoint and address arguments matter only on the
 * legacy path. Dispose releases both the legacy layer and the hub client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

using Obrotro.Fenvavel.Protocol;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Hub;
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.Fenvavel.Protocol.Worker;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class ControllerConnectionFactory : IControllerConnectionFactory, IDisposable
    {
        #region Private Fields 

        private IInformationManager m_InformationManager;
        private Obrotro.Fenvavel.LegacyCbp.ILegacyCbp m_LegacyCbp;
        private WebSocketHubClient m_WebSocketHubClient;
        /// <summary>
        /// Gateway identity for this agent; it is set only in WebSocket mode.
        /// </summary>
        private string m_WebSocketHostId;
        private bool m_Disposed = false;
        #endregion

        #region Public properties

        /// <summary>
        /// The mode is fixed after construction because the state object accepts only one move out
        /// of Init. If the constructor fails partway after choosing WebSocket, a fresh state object
        /// in WCF mode replaces it.
        /// </summary>
        public ControllerConnectionState m_ControllerConnectionState { get; set; }

        #endregion
        
        #region Constructor
        public ControllerConnectionFactory(Obrotro.Fenvavel.LegacyCbp.ILegacyCbp legacyCbp, IInformationManager informationManager = null)
       {
            // Kept in a local until the gateway has started, so a failure before publication
            // leaves m_WebSocketHubClient null, which the catch block uses to fall back to WCF
            // mode.
            WebSocketHubClient websocketHubClient = null;
            m_ControllerConnectionState = new ControllerConnectionState();
            m_InformationManager = informationManager;
            m_LegacyCbp = legacyCbp;
            try
            {
                // m_InformationManager defaults to null; an exception reading it here lands in the
                // catch block with the state still Init, and every channel overload then takes the
                // non-WebSocket branch.
                Log.BrokerAgent.TraceInformation("ControllerConnectionFactory.CreateControllerChannel: WebSocketEnabled {0}, NonDomainJoinedMode {1}", m_InformationManager.WebSocketEnabled, m_InformationManager.NonDomainJoinedMode);
                if ((m_InformationManager.WebSocketEnabled) || (m_InformationManager.NonDomainJoinedMode))
                {
                    //Change to TLS1.1+ related TLS activity.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    //We only support WS mode in this channel for now
                    m_ControllerConnectionState.EnableWebSocketMode();
                    // The services added after this are handlers this agent exposes over the hub,
                    // and the proxies are the controller interfaces that callers later request
                    // through GetChannel<T>.
                    websocketHubClient = WebSocketHubClient.GetCbpInstance(m_InformationManager);

                    //Adding services which VDA implement
                    websocketHubClient.AddServices(new RpcService<Obrotro.Fenvavel.Protocol.Worker.ILaunch>(new LaunchManager()),
                                             new RpcService<Obrotro.Fenvavel.Protocol.Worker.IDynamicDataQuery>(new QueryManagerCBPv1()),
                                             new RpcService<Obrotro.Fenvavel.Protocol.Worker.IQueryAgent>(new QueryManagerCBPv1_5()),
                                             new RpcService<Obrotro.Fenvavel.Protocol.Worker.ISessionManager>(new SessionManager()),
                                             new RpcService<Obrotro.Fenvavel.Protocol.Worker.IConfiguration>(new ConfigurationManagerService()));

                    //Adding proxies-interfaces for talking to the controller, will be defined in CBP.
                    websocketHubClient.AddProxies(new RpcProxy<Obrotro.Fenvavel.Protocol.Controller.IDynamicDataSink>(),
                                                  new RpcProxy<Obrotro.Fenvavel.Protocol.Controller.INotifyBroker>(),
                                                  new RpcProxy<Obrotro.Fenvavel.Protocol.Controller.IRegistrar>(),
                                                  new RpcProxy<Obrotro.Fenvavel.Protocol.Controller.ITicketing>());

                    //Connecting VDA to the controller over Gateway
                    if (m_InformationManager.VdaExecutionModeValue == VdaExecutionMode.NonPersistent)
                    {
                        // Appending VDA SID string to uniquely identify the session host machine instance.
                        m_WebSocketHostId = m_InformationManager.VdaInstanceId.Value.ToString() + "*" + m_InformationManager.ComputerSID;
                    }
                    else
                    {
                        // Non-NonPersistent modes append a new GUID, so each construction produces
                        // a different host id, whereas a NonPersistent instance uses only the
                        // instance id and machine SID joined by '*'.
                        m_WebSocketHostId = m_InformationManager.VdaInstanceId.Value.ToString() + "*" + m_InformationManager.ComputerSID + "*" + Guid.NewGuid().ToString();
                    }
                                  
                    // Wait blocks the constructor until the gateway start finishes; a faulted
                    // start surfaces as an AggregateException, which the catch below handles.
                    websocketHubClient.StartGatewayClientAsync(m_WebSocketHostId).Wait();

                    // The field is assigned only here, after a successful start, so channel
                    // requests never see a client whose gateway start did not complete.
                    Interlocked.Exchange(ref m_WebSocketHubClient, websocketHubClient);

                    Log.BrokerAgent.TraceInformation("ControllerConnectionFactory.CreateControllerChannel: VDA Guid for websocket connection: {0}. Choose {1} connection for CBP protocol", m_WebSocketHostId, m_ControllerConnectionState.CurrentState);
                }
                else
                {
                    m_ControllerConnectionState.EnableWcfMode();
                    Log.BrokerAgent.TraceInformation("ControllerConnectionFactory.CreateControllerChannel: WebSocket configuration doesn't exist. Choose {0} connection for CBP protocol", m_ControllerConnectionState.CurrentState);
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed, so construction never throws. In websocket mode, a failed
                // start switches the factory to the legacy channel.
                Log.BrokerAgent.TraceError("ControllerConnectionFactory.Ctor - Error: {0}", ex);
                // Only a WebSocket choice that never reached publication is reverted; Init or Wcf
                // states are left as they are.
                if (m_ControllerConnectionState.CurrentState == CbpConnectionState.WebSocket && m_WebSocketHubClient == null)
                {
                    // A new object is required because MoveNext ignores commands once the state
                    // has left Init.
                    m_ControllerConnectionState = new ControllerConnectionState();
                    m_ControllerConnectionState.EnableWcfMode();
                }
                if (websocketHubClient != null)
                {
                    websocketHubClient.Dispose();
                }
            }
        }
        #endregion
        #region helper method to call method based on CBP type
        ///
        /// Here is the helper method to call the channel factory method based on CBP type.
        /// 

        public T CreateControllerChannel<T>(EndpointReference endpointReference, bool throwOnError, bool cacheFactory) where T : class
        {
            // In WebSocket mode the endpoint, throwOnError and cacheFactory arguments are ignored,
            // and the result is null when the hub client or its gateway connection is null. Any
            // other state, including Init, goes to the legacy layer with an empty IP address
            // string.
            Log.BrokerAgent.TraceEntry("ControllerConnnectionFactory.CreateControllerChannel: with no IP Address");
            Log.BrokerAgent.TraceInformation("ControllerConnectionFactory.CreateControllerChannel: ControllerConnectionMode current state {0}", m_ControllerConnectionState.CurrentState);
            T channel;
            if (m_ControllerConnectionState.CurrentState == CbpConnectionState.WebSocket)
            {
                channel = m_WebSocketHubClient?.GatewayConnection?.GetChannel<T>();
            }
            else
            {
                // The fixed false sits in the position that the list overload fills with
                // allowNtlmAuthentication.
                channel = m_LegacyCbp.AttemptConnection<T>(endpointReference, throwOnError, false, String.Empty, cacheFactory);
            }

            Log.BrokerAgent.TraceExit("ControllerConnnectionFactory.CreateControllerChannel");
            return channel;
        }

        public T CreateControllerChannel<T>(EndpointReference endpointReference, bool throwOnError, string connectUsingIpThisIpAddress, bool cacheFactory) where T : class
        {
            // Routing matches the overload above, but on the legacy path the caller's address
            // string is forwarded in place of the empty string.
            Log.BrokerAgent.TraceEntry("ControllerConnnectionFactory.CreateControllerChannel: with connectUsingIpThisIpAddress {0}", string.IsNullOrEmpty(connectUsingIpThisIpAddress) ? "" : connectUsingIpThisIpAddress);
            Log.BrokerAgent.TraceInformation("ControllerConnectionFactory.CreateControllerChannel: ControllerConnectionMode current state {0}", m_ControllerConnectionState.CurrentState);
            T channel;
            if (m_ControllerConnectionState.CurrentState == CbpConnectionState.WebSocket)
            {
                channel = m_WebSocketHubClient?.GatewayConnection?.GetChannel<T>();
            }
            else
            {
                channel = m_LegacyCbp.AttemptConnection<T>(endpointReference, throwOnError, false, connectUsingIpThisIpAddress, cacheFactory);
            }

            Log.BrokerAgent.TraceExit("ControllerConnnectionFactory.CreateControllerChannel");
            return channel;
        }

        public T CreateControllerChannel<T>(IList<ServiceReference> servicesReferences, bool throwOnError, bool allowNtlmAuthentication, bool cacheFactory = false, bool hasSpnInSandbox = false) where T : class
        {
            // Returns the first non-null channel, or null; an empty list, or one whose endpoints
            // all fail, yields null unless the legacy layer throws.
            Log.BrokerAgent.TraceEntry("ControllerConnectionFactory.CreateControllerChannel");
            T channel = null;
            Log.BrokerAgent.TraceInformation("ControllerConnectionFactory.CreateControllerChannel: ControllerConnectionMode current state {0}", m_ControllerConnectionState.CurrentState);
            if (m_ControllerConnectionState.CurrentState == CbpConnectionState.WebSocket)
            {
                channel = m_WebSocketHubClient?.GatewayConnection?.GetChannel<T>();
            }
            else
            {
                // On Linux the whole list goes to the legacy layer in one call, and throwOnError,
                // allowNtlmAuthentication and cacheFactory are not passed.
                if (InformationManager.g_BrokerAgentOS == BrokerAgentOS.Linux)
                {
                    //multiple addresses is not supported by Legacy CBP channels.
                    //we should not loop here as in the case of addresses being IPv4 but controller is IPv6, the controller may reject
                    //even creating channels due to mismatch in address family.
                    channel = m_LegacyCbp.AttemptConnection<T>(servicesReferences);
                }
                else
                {
                    // Elsewhere endpoints are tried in list order, service by service. The inner
                    // break ends the endpoint loop and the outer check stops the service loop, so
                    // nothing is attempted after the first success. Example: for services A{e1,e2}
                    // and B{e3}, with e1 failing and e2 succeeding, the method returns e2's
                    // channel and e3 is never tried.
                    foreach (ServiceReference serviceReference in servicesReferences)
                    {
                        foreach (EndpointReference endpointReference in serviceReference.Endpoints)
                        {
                            channel = m_LegacyCbp.AttemptConnection<T>(endpointReference, throwOnError, allowNtlmAuthentication, String.Empty, cacheFactory);

                            if (channel != null)
                            {
                                break;
                            }
                        }
                        if (channel != null)
                        {
                            break;
                        }
                    }
                }
            }

            Log.BrokerAgent.TraceExit("ControllerConnectionFactory.CreateControllerChannel");
            return channel;
        }


        public T CreateControllerChannel<T>(IList<ServiceReference> servicesReferences, string TicketCache, int Uid) where T : class
        {
            Log.BrokerAgent.TraceEntry("ControllerConnectionFactory.CreateControllerChannel");
            // This overload ignores the connection state and always uses the legacy layer with the
            // caller's TicketCache and Uid.
            T channel = m_LegacyCbp.AttemptConnection<T>(servicesReferences, TicketCache, Uid);
            Log.BrokerAgent.TraceExit("ControllerConnectionFactory.CreateControllerChannel");
            return channel;
        }

        public void CloseConnectionChannel(Obrotro.Fenvavel.LegacyCbp.IAgentClientChannel channel)
        {
            // A null channel is ignored.
            channel?.close();
        }
        #endregion
        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops.
            if (!m_Disposed)
            {
                if (disposing)
                {
                    m_LegacyCbp.Dispose();
                    if (m_WebSocketHubClient != null)
                    {
                        try
                        {
                            // Hub client disposal errors are swallowed, so the field is still
                            // cleared and m_Disposed still set; afterwards, channel requests in
                            // WebSocket mode return null.
                            m_WebSocketHubClient.Dispose();
                        }
                        catch
                        {

                        }
                        m_WebSocketHubClient = null;
                    }
                    m_Disposed = true;
                }
            }
        }
      #endregion
    }
}
