/*
 * Base type for contract proxy objects. Create asks a cache, keyed by the connection's owner, the
 * contract type and the service id, for a factory and a method-key-to-invoker table. It builds the
 * proxy, binds it to a connection, a send timeout and a service id, and returns it as the contract
 * type. Calls then go through Invoke, which looks up the method key and forwards the arguments
 * together with the current connection and timeout.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [SecurityCritical]
    internal class RpcTransparentProxy : IRpcProxy
    {
        private Type m_contractType;
        private RpcConnection m_connection;
        private string m_serviceId;
        private TimeSpan m_sendTimeout;
        /// <summary>
        /// Starts empty, so Invoke throws for every key until Init replaces it with the cached
        /// table.
        /// </summary>
        private Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> m_invokers = new Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>>();

        /// <summary>
        /// The factory's object must derive from this class and also be a TContract, otherwise one
        /// of the two casts throws InvalidCastException.
        /// </summary>
        internal static TContract Create<TContract>(RpcConnection connection, TimeSpan sendTimeout, string serviceId, bool fullMethodOverloading)
        {
            Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> invokers;
            object o = ProxyInvokersCache.Instance.GetOrCreateProxyInvokers(connection.Owner, typeof(TContract), serviceId, !fullMethodOverloading, out invokers).Invoke();

            ((RpcTransparentProxy)o).Init(typeof(TContract), connection, sendTimeout, serviceId, invokers);

            return (TContract)o;
        }

        protected RpcTransparentProxy()
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Init(Type contractType, RpcConnection sender, TimeSpan sendTimeout, string serviceId, Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> invokers)
        {
            m_contractType = contractType;
            m_connection = sender;
            m_sendTimeout = sendTimeout;
            // A null serviceId falls back to the contract's simple type name, without its
            // namespace.
            m_serviceId = serviceId ?? m_contractType.Name;

            m_invokers = invokers;
        }

        /// <summary>
        /// Used by derived proxy types; a key with no invoker raises
        /// RpcOperationIdNotFoundException instead of returning null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected object Invoke(string methodKey, object[] args)
        {
            Func<RpcConnection, TimeSpan, object[], object> invoker;
            if (m_invokers.TryGetValue(methodKey, out invoker))
            {
                return invoker(m_connection, m_sendTimeout, args);
            }
            throw new RpcOperationIdNotFoundException();
        }

        public override string ToString()
        {
            return string.Format(null, "RpcTransparentProxy [Contract={0}, ServiceId={1}, SendTimeout={2}, ConnectionId={3}]", m_contractType, m_serviceId, m_sendTimeout, m_connection.ConnectionId);
        }

        #region IRpcProxy
        public RpcConnection Connection => m_connection;
        public string ServiceId => m_serviceId;
        /// <summary>
        /// The setter affects later calls only, because Invoke reads m_sendTimeout on each call.
        /// </summary>
        public TimeSpan SendTimeout
        {
            get => m_sendTimeout;
            set => m_sendTimeout = value;
        }
        #endregion        
    }
}
