/*
 * Creates and caches, per connection, the proxies through which a client calls one contract of a
 * remote service. Settings come from the RpcProxy descriptor, each falling back to a default when
 * unset, and are fixed at construction. Cached proxies live in the connection's m_proxies array:
 * the typed proxy sits at the service index, and the dynamic proxy sits in a second block after
 * all typed slots. Both are filled lazily under a lock on the connection, and the dynamic proxy
 * reaches back into the typed cache through GetConvertProxy.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Rpc
{
    internal class RpcProxyFactory<TContract> : IRpcProxyFactory<TContract>, IRpcProxyFactory
        where TContract : class
    {
        readonly RpcClient m_owner;
        internal String m_serviceId;
        readonly int m_serviceIndex;
        readonly TimeSpan m_sendTimeout;

        public RpcClient Owner
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_owner; }
        }

        public Type ContractType
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return typeof(TContract); }
        }

        public String ServiceId
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_serviceId; }
        }

        public TimeSpan SendTimeout
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_sendTimeout; }
        }

        /// <summary>
        /// Defaults to true; the constructor overrides it only when the descriptor sets
        /// FullMethodOverloading.
        /// </summary>
        private readonly bool m_fullMethodOverloading = true;

        public bool FullMethodOverloading
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_fullMethodOverloading; }
        }

        public RpcProxyFactory(RpcClient owner, int serviceIndex, RpcProxy rpcProxy)
        {
            m_owner = owner;
            m_serviceIndex = serviceIndex;
            // Without an explicit ServiceId the contract's simple type name is used, so an IChat
            // contract registers as "IChat".
            m_serviceId = rpcProxy.ServiceId ?? typeof(TContract).Name;
            if (rpcProxy.FullMethodOverloading.HasValue)
            {
                m_fullMethodOverloading = rpcProxy.FullMethodOverloading.Value;
            }
            if (rpcProxy.SendTimeout.HasValue)
            {
                m_sendTimeout = rpcProxy.SendTimeout.Value;
            }
            else
            {
                m_sendTimeout = m_owner.SendTimeout;
            }
        }

        /// <summary>
        /// Uses double-checked locking. The unlocked read serves the common cached case, and the
        /// second read under the lock stops two threads that both saw null from each creating a
        /// proxy. The barrier keeps the proxy's construction writes from becoming visible after the
        /// reference is published to lock-free readers.
        /// </summary>
        public virtual TContract GetProxy(RpcConnection rpcConnection)
        {
            var proxy = (TContract)rpcConnection.m_proxies[m_serviceIndex];
            if (proxy == null)
            {
                lock (rpcConnection)
                {
                    proxy = (TContract)rpcConnection.m_proxies[m_serviceIndex];
                    if (proxy == null)
                    {
                        proxy = CreateProxy(rpcConnection, m_sendTimeout);
                        Thread.MemoryBarrier();
                        rpcConnection.m_proxies[m_serviceIndex] = proxy;
                    }
                }
            }
            return proxy;
        }

        public virtual TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout)
        {
            return RpcTransparentProxy.Create<TContract>(rpcConnection, sendTimeout, m_serviceId, m_fullMethodOverloading);
        }

        public virtual TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout, bool fullMethodOverloading)
        {
            return RpcTransparentProxy.Create<TContract>(rpcConnection, sendTimeout, m_serviceId, fullMethodOverloading);
        }

        public virtual object GetDynamicProxy(RpcConnection rpcConnection)
        {
            // Dynamic slots follow all typed slots: with 3 registered factories, service index 1
            // uses typed slot 1 and dynamic slot 4.
            var dynProxyIndex = m_serviceIndex + m_owner.m_proxyFactories.Count;
            Object proxy;
            try
            {
                proxy = rpcConnection.m_proxies[dynProxyIndex];
                if (proxy == null)
                {
                    lock (rpcConnection)
                    {
                        proxy = rpcConnection.m_proxies[dynProxyIndex];
                        if (proxy == null)
                        {
                            proxy = CreateDynamicProxy(rpcConnection, m_sendTimeout);
                            Thread.MemoryBarrier();
                            rpcConnection.m_proxies[dynProxyIndex] = proxy;
                        }
                    }
                }
            }
            catch (IndexOutOfRangeException)
            {
                // Reached when the array was too short for the dynamic slot. The length is checked
                // again under the lock because another thread may already have grown it. Growing
                // doubles the length, for example from 3 to 6, which covers index 4.
                lock (rpcConnection)
                {
                    var oldLength = rpcConnection.m_proxies.Length;
                    if (oldLength <= dynProxyIndex)
                    {
                        Array.Resize(ref rpcConnection.m_proxies, oldLength*2);
                        rpcConnection.m_proxies[dynProxyIndex] = proxy = CreateDynamicProxy(rpcConnection, m_sendTimeout);
                    }
                    else
                    {
                        proxy = rpcConnection.m_proxies[dynProxyIndex];
                        if (proxy == null)
                        {
                            proxy = CreateDynamicProxy(rpcConnection, m_sendTimeout);
                            Thread.MemoryBarrier();
                            rpcConnection.m_proxies[dynProxyIndex] = proxy;
                        }
                    }
                }
            }
            return proxy;
        }

        public virtual object CreateDynamicProxy(RpcConnection rpcConnection, TimeSpan sendTimeout)
        {
            return new RpcDynamicProxy(typeof(TContract), rpcConnection, sendTimeout, m_serviceId, GetConvertProxy);
        }
        
        /// <summary>
        /// Callback handed to each dynamic proxy to obtain the typed proxy. It assigns the given
        /// timeout on the connection's cached instance, which is the same instance GetProxy returns
        /// to other callers on that connection.
        /// </summary>
        private object GetConvertProxy(RpcConnection rpcConnection, TimeSpan sendTimeout)
        {
            var proxy = GetProxy(rpcConnection);
            var rpcProxy = (IRpcProxy)proxy;
            rpcProxy.SendTimeout = sendTimeout;
            return proxy;
        }
    }
}
