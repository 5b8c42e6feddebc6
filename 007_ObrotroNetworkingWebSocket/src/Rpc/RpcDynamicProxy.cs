/*
 * Exposes an RPC contract as a dynamic object. Member calls made through the DLR are looked up by
 * method key in an invoker table for the contract, then run against the held connection with the
 * current send timeout. A conversion to a type that the contract type can be assigned to returns a
 * typed proxy. That proxy is built by a supplied factory on first use and then reused. Of the
 * values exposed through IRpcProxy, only the send timeout can change after construction.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
  using Core;
  using System;
  using System.Collections.Generic;
  using System.Dynamic;
  using System.Runtime.CompilerServices;
  using System.Threading;

  internal class RpcDynamicProxy : DynamicObject, IRpcProxy
  {
    private readonly Dictionary<string, Func<RpcConnection, TimeSpan, object[], object>> m_invokers;
    private readonly Type m_contractType;
    protected RpcConnection m_connection;
    protected readonly string m_serviceId;
    private TimeSpan m_sendTimeout;

    private readonly Func<RpcConnection, TimeSpan, object> m_getConvertProxy;
    private object m_convertProxy;

    public RpcDynamicProxy(Type contractType, RpcConnection sender, TimeSpan sendTimeout, string serviceId,
      Func<RpcConnection, TimeSpan, object> getConvertProxy)
    {
      m_contractType = contractType;
      m_connection = sender;
      m_sendTimeout = sendTimeout;
      // With no service id, the contract type's simple name is used; for example, a null id with
      // contract IOrders gives "IOrders".
      m_serviceId = serviceId ?? m_contractType.Name;
      m_getConvertProxy = getConvertProxy;
      ProxyInvokersCache.Instance.GetOrCreateProxyInvokersDlr(m_connection.Owner, contractType, m_serviceId, out m_invokers);
    }

    RpcConnection IRpcProxy.Connection
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return m_connection; }
    }

    string IRpcProxy.ServiceId
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return m_serviceId; }
    }

    TimeSpan IRpcProxy.SendTimeout
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return m_sendTimeout; }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set { m_sendTimeout = value; }
    }

    public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
    {
      Func<RpcConnection, TimeSpan, object[], object> invoker;
      // A method with no matching key returns false, so the DLR reports its usual binding failure.
      if (m_invokers.TryGetValue(MethodKeyHelper.GetMethodKeyDlr(binder), out invoker))
      {
        result = invoker.Invoke(m_connection, m_sendTimeout, args);
        return true;
      }
      result = null;
      return false;
    }

    public override bool TryConvert(ConvertBinder binder, out object result)
    {
      if (binder.Type.IsAssignableFrom(m_contractType))
      {
        result = m_convertProxy;
        if (result == null)
        {
          // The lock gives double-checked creation, so concurrent conversions share one proxy. The
          // barrier makes sure the proxy is fully built before the unlocked read above can see it.
          lock (m_getConvertProxy)
          {
            if (m_convertProxy == null)
            {
              var proxy = m_getConvertProxy(m_connection, m_sendTimeout);
              Thread.MemoryBarrier();
              m_convertProxy = proxy;
            }
          }
          result = m_convertProxy;
        }
        return true;
      }
      // Any other target type falls back to DynamicObject's default conversion.
      return base.TryConvert(binder, out result);
    }

    public override string ToString() => $"RpcDynamicProxy [Contract={m_contractType}, ServiceId={m_serviceId}, SendTimeout={m_sendTimeout}, ConnectionId={m_connection.ConnectionId}]";
  }
}
