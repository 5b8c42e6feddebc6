using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Declares a service (inbound contract) of an RpcClient/RpcServer: its contract, its id, and
    /// how each connection gets its target object.
    /// </summary>
    public abstract class RpcService
    {
        internal string m_serviceId;
        internal string m_shareTargetFrom;
        internal RpcService m_sharedTargetService;
        internal int m_serviceIndex;
        internal Dictionary<string, OperationInvoker> m_operationInvokers;

        protected RpcService(Type contractType, Type serviceType)
        {
            ContractType = contractType;
            ServiceType = serviceType;
        }

        public Type ContractType { get; }

        public Type ServiceType { get; internal set; }

        /// <summary>Defaults to the contract's type name.</summary>
        public string ServiceId
        {
            get => m_serviceId ?? ContractType.Name;
            set => m_serviceId = value;
        }

        /// <summary>Whether the targets are disposed with their connection.</summary>
        public abstract bool DisposeTarget { get; }

        internal abstract object GetTarget(RpcConnection rpcConnection, object acceptData, object acceptTag);

        public override string ToString() => string.Format(null, "RpcService [Contract={0}, ServiceId={1}]", ContractType, ServiceId);
    }

    /// <summary>
    /// A service served by one given target for every connection, or by the target of another
    /// service (shareTargetFrom).
    /// </summary>
    public sealed class RpcService<TContract> : RpcService
    {
        private readonly TContract m_target;

        public RpcService(TContract target)
            : base(typeof(TContract), target == null ? typeof(TContract) : target.GetType())
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            m_target = target;
        }

        /// <summary>Uses the target of the service with id shareTargetFrom, on each connection.</summary>
        public RpcService(string shareTargetFrom)
            : base(typeof(TContract), typeof(TContract))
        {
            m_shareTargetFrom = shareTargetFrom ?? throw new ArgumentNullException(nameof(shareTargetFrom));
        }

        public override bool DisposeTarget => false;

        internal override object GetTarget(RpcConnection rpcConnection, object acceptData, object acceptTag) => m_target;
    }

    /// <summary>A service with a new TService target on each connection, disposed with it.</summary>
    public sealed class RpcService<TContract, TService> : RpcService where TService : TContract
    {
        private readonly Func<RpcConnection, TService> m_createTarget;

        public RpcService() : this(c => (TService)Activator.CreateInstance(typeof(TService), true)) { }

        public RpcService(Func<RpcConnection, TService> createTarget)
            : base(typeof(TContract), typeof(TService))
        {
            m_createTarget = createTarget ?? throw new ArgumentNullException(nameof(createTarget));
        }

        public override bool DisposeTarget => true;

        internal override object GetTarget(RpcConnection rpcConnection, object acceptData, object acceptTag) => m_createTarget(rpcConnection);
    }

    /// <summary>How one operation of a service is invoked on its target.</summary>
    internal sealed class OperationInvoker
    {
        public OperationInvoker(MethodInfo method)
        {
            Method = method;
            IsOneWay = method.ReturnType == typeof(void) && (method.GetCustomAttribute<OperationContractAttribute>()?.IsOneWay ?? false);
            MethodInvoker = (target, args) => method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
            if (typeof(Task).IsAssignableFrom(method.ReturnType))
            {
                ContinuationFunction = method.ReturnType.IsGenericType
                    ? (Func<Task, object>)typeof(OperationInvoker).GetMethod(nameof(GetResult), BindingFlags.NonPublic | BindingFlags.Static)
                        .MakeGenericMethod(method.ReturnType.GetGenericArguments()[0]).CreateDelegate(typeof(Func<Task, object>))
                    : task => { task.GetAwaiter().GetResult(); return null; };
            }
        }

        public readonly MethodInfo Method;
        public readonly bool IsOneWay;
        public readonly Func<object, object[], object> MethodInvoker;
        /// <summary>For Task operations: gives the result of the finished task (null otherwise).</summary>
        public readonly Func<Task, object> ContinuationFunction;

        private static object GetResult<T>(Task task) => ((Task<T>)task).GetAwaiter().GetResult();
    }

    /// <summary>A service's target on one connection, with the service's operation invokers.</summary>
    internal sealed class ServiceInvoker
    {
        public ServiceInvoker(RpcService rpcService, object target, bool disposeTarget)
        {
            RpcService = rpcService;
            Target = target;
            DisposeTarget = disposeTarget;
            OperationInvokers = rpcService.m_operationInvokers;
        }

        public readonly RpcService RpcService;
        public readonly object Target;
        public readonly bool DisposeTarget;
        public readonly Dictionary<string, OperationInvoker> OperationInvokers;
    }

    /// <summary>
    /// The operation invokers of each (contract, service type), keyed by operation id: the
    /// operation name, and also the full method key of overloaded methods.
    /// </summary>
    internal sealed class DispatcherInvokersCache
    {
        public static readonly DispatcherInvokersCache Instance = new DispatcherInvokersCache();

        private readonly ConcurrentDictionary<Tuple<Type, Type>, Dictionary<string, OperationInvoker>> m_cache = new ConcurrentDictionary<Tuple<Type, Type>, Dictionary<string, OperationInvoker>>();

        public void GetOrCreateOperationInvokers(RpcClient owner, Type contractType, Type serviceType, string serviceId, out Dictionary<string, OperationInvoker> operationInvokers)
        {
            operationInvokers = m_cache.GetOrAdd(Tuple.Create(contractType, serviceType), key => Create(key.Item1));
        }

        private static Dictionary<string, OperationInvoker> Create(Type contractType)
        {
            var methods = MethodKeyHelper.GetContractMethods(contractType).ToList();
            var invokers = new Dictionary<string, OperationInvoker>(StringComparer.Ordinal);
            foreach (var method in methods)
            {
                var invoker = new OperationInvoker(method);
                var name = MethodKeyHelper.GetOperationName(method);
                if (methods.Count(m => MethodKeyHelper.GetOperationName(m) == name) == 1)
                {
                    invokers[name] = invoker;
                }
                invokers[MethodKeyHelper.GetMethodKey(method)] = invoker;
            }
            return invokers;
        }
    }
}
