using Obrotro.Networking.WebSocket.Core;
using System;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Carries properties pushed by the server; a reply can be set through Response unless the call
    /// is one-way.
    /// </summary>
    public sealed class RpcHubServerPropertiesReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Stays null until a handler assigns Response; null means no reply properties were set.
        /// </summary>
        private DynamicProperties m_response;

        public RpcHubServerPropertiesReceivedEventArgs(RpcHubConnection rpcHubConnection, DynamicProperties properties, PropertiesReceivedScenario scenario, bool isOneWay)
        {
            Connection = rpcHubConnection;
            this.Properties = properties;
            Scenario = scenario;
            IsOneWay = isOneWay;
        }

        public RpcHubConnection Connection
        {
            get;
        }

        public DynamicProperties Properties
        {
            get;
        }

        public PropertiesReceivedScenario Scenario
        {
            get;
        }

        public bool IsOneWay
        {
            get;
        }

        /// <summary>
        /// Use this property to return a response to the caller.
        /// This results in a returning message with the properties
        /// contained in the object assigned to this property.
        /// Not valid when used in conjunction with the IsOneWay property,
        /// in which case an InvalidOperationException is thrown.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public DynamicProperties Response
        {
            get
            {
                return m_response;
            }
            set
            {
                // The check reads IsOneWay, which the constructor fixes, so a one-way event can
                // never hold a response, not even null.
                if (IsOneWay)
                {
                    throw new InvalidOperationException("Responses cannot be sent back to the caller when IsOneWay == true.");
                }

                m_response = value;
            }
        }
    }
}
