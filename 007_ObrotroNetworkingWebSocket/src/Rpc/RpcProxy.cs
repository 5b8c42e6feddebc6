/*
 * Builds typed RPC proxies whose calls pass through a user-supplied interceptor class.
 * RpcProxy<TContract> is a generic shorthand that hands the contract type to the base RpcProxy.
 * The interceptor factory lets its base class build the plain proxy, then wraps it by calling the
 * interceptor's constructor. That call goes through a delegate compiled once from hand-emitted IL
 * when the factory is created, so each later wrap costs a delegate call instead of a reflection
 * invoke.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public sealed class RpcProxy<TContract> : RpcProxy
    {
        public RpcProxy() : base(typeof(TContract)) { }
    }

    internal class RpcInterceptorProxyFactory<TContract> : RpcProxyFactory<TContract>
        where TContract : class
    {
        private readonly RpcProxy m_rpcProxy;
        private readonly Func<RpcProxy, TContract, RpcConnection, TContract> m_interceptorInstanceFactory;

        public RpcInterceptorProxyFactory(RpcClient owner, int serviceIndex, RpcProxy rpcProxy)
            : base(owner, serviceIndex, rpcProxy)
        {
            m_rpcProxy = rpcProxy;
            // Compiling in the constructor means a missing interceptor constructor fails when the
            // factory is built, not on the first proxy request.
            m_interceptorInstanceFactory = CompileInterceptorInstanceFactory(rpcProxy.InterceptorType);
        }
        
        public override TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout)
        {
            return m_interceptorInstanceFactory(m_rpcProxy, base.CreateProxy(rpcConnection, sendTimeout), rpcConnection);
        }

        public override TContract CreateProxy(RpcConnection rpcConnection, TimeSpan sendTimeout, bool fullMethodOverloading)
        {
            return m_interceptorInstanceFactory(m_rpcProxy, base.CreateProxy(rpcConnection, sendTimeout, fullMethodOverloading), rpcConnection);
        }

        public override object CreateDynamicProxy(RpcConnection rpcConnection, TimeSpan sendTimeout)
        {
            dynamic proxy = base.CreateDynamicProxy(rpcConnection, sendTimeout);
            return m_interceptorInstanceFactory(m_rpcProxy, (TContract)proxy, rpcConnection);
        }

        /// <summary>
        /// Emits IL equivalent to "return (TContract)new Interceptor(rpcProxy, implementation,
        /// connection)". The DynamicMethod is owned by the interceptor type and skips visibility
        /// checks, so a non-public constructor also works. Castclass throws InvalidCastException at
        /// call time if the interceptor does not implement TContract.
        /// </summary>
        private static Func<RpcProxy, TContract, RpcConnection, TContract> CompileInterceptorInstanceFactory(Type targetType)
        {
            var method = new DynamicMethod(targetType.FullName + ".CreateInstance", typeof(TContract), new[] {typeof(RpcProxy), typeof(TContract), typeof(RpcConnection)}, targetType, true);
            var ctor = targetType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] {typeof(RpcProxy), typeof(TContract), typeof(RpcConnection)}, null);
            if (ctor == null)
            {
                throw new InvalidOperationException(String.Format(CultureInfo.CurrentCulture, @"Class: ""{0}"" should have the following constructor: {1}(RpcProxy rpcProxy, {2} implementation, RpcConnection rpcConnection)", targetType.FullName, targetType.Name, typeof(TContract).Name));
            }
            var gen = method.GetILGenerator();
            gen.Emit(OpCodes.Ldarg_0);
            gen.Emit(OpCodes.Ldarg_1);
            gen.Emit(OpCodes.Ldarg_2);
            gen.Emit(OpCodes.Newobj, ctor);
            gen.Emit(OpCodes.Castclass, typeof(TContract));
            gen.Emit(OpCodes.Ret);
            return (Func<RpcProxy, TContract, RpcConnection, TContract>)method.CreateDelegate(typeof(Func<RpcProxy, TContract, RpcConnection, TContract>));
        }
    }
}
