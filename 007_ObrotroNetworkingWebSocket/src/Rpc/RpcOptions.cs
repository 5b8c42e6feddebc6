/*
 * Collects the settings an RPC endpoint is started with: its services, proxies, encoders,
 * batching, acknowledgement limits, thread pools and reply inspector. Defaults are static
 * properties that seed the fields. Each setter and Add method first calls CheckWritable, which
 * throws while the owner has set IsReadOnly. Two setters clamp their values instead of rejecting
 * them. CreateDefaultEncodersFactory reads the contract types of the services and proxies added so
 * far, so it belongs after the Add calls.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Settings of an RpcClient or RpcServer: its services (inbound) and proxies (outbound), the
    /// encoders, batching and flow control, and the thread pools. Read-only while the owner is
    /// started.
    /// </summary>
    public class RpcOptions
    {
        public static bool DefaultBytesEnabled => false;
        public static int DefaultMaxBatchSize => 64;
        public static int LowestMaxBatchSize => 1;
        /// <summary>
        /// The clamp in MaxPendingAcks keeps the value between the lowest (0) and highest (1024)
        /// bounds declared here.
        /// </summary>
        public static short DefaultMaxPendingAcks => 16;
        public static short LowestMaxPendingAcks => 0;
        public static short HighestMaxPendingAcks => 1024;
        public static bool DefaultSendMultipleAcks => true;
        public static bool DefaultDumpSerialization => false;

        /// <summary>
        /// The lists stay null until the first Add; Inbound and Outbound stand in an empty sequence
        /// for null.
        /// </summary>
        internal List<RpcService> m_rpcServices;
        internal List<RpcProxy> m_rpcProxies;
        /// <summary>
        /// These two lists are handed to the encoders factory as they are, which includes null when
        /// no known types were added.
        /// </summary>
        internal List<Type> m_encoderKnownTypes;
        internal List<Type> m_decoderKnownTypes;
        internal bool m_bytesEnabled = DefaultBytesEnabled;
        internal int m_maxBatchSize = DefaultMaxBatchSize;
        internal short m_maxPendingAcks = DefaultMaxPendingAcks;
        internal bool m_sendMultipleAcks = DefaultSendMultipleAcks;
        internal bool m_dumpSerialization = DefaultDumpSerialization;
        internal RpcEncodersFactory m_encodersFactory;
        internal RpcBytesService m_bytesService;
        internal IDispatchThreadPool m_oneWayDispatchThreadPool;
        internal IDispatchThreadPool m_dispatchThreadPool;
        internal IDispatchThreadPool m_asyncDispatchThreadPool;
        internal IDispatchThreadPool m_bytesDispatchThreadPool;
        internal IDispatchThreadPool m_sendQueueThreadPool;
        internal IDispatchThreadPool m_streamingQueueThreadPool;
        internal IRpcReplyInInspector m_replyInInspector;

        /// <summary>Set while the owner is started.</summary>
        public bool IsReadOnly { get; internal set; }

        public IEnumerable<RpcService> Inbound => m_rpcServices ?? Enumerable.Empty<RpcService>();

        public IEnumerable<RpcProxy> Outbound => m_rpcProxies ?? Enumerable.Empty<RpcProxy>();

        public bool BytesEnabled { get => m_bytesEnabled; set { CheckWritable(); m_bytesEnabled = value; } }

        public int MaxBatchSize
        {
            get => m_maxBatchSize;
            // Values below 1 are raised to 1, for example 0 or -5 become 1.
            set { CheckWritable(); m_maxBatchSize = Math.Max(value, LowestMaxBatchSize); }
        }

        /// <summary>How many packets may wait for the peer's acknowledgement before sending pauses.</summary>
        public short MaxPendingAcks
        {
            get => m_maxPendingAcks;
            // Clamped into 0..1024: -3 becomes 0, 5000 becomes 1024, and 16 stays 16.
            set { CheckWritable(); m_maxPendingAcks = Math.Min(Math.Max(value, LowestMaxPendingAcks), HighestMaxPendingAcks); }
        }

        public bool SendMultipleAcks { get => m_sendMultipleAcks; set { CheckWritable(); m_sendMultipleAcks = value; } }

        public bool DumpSerialization { get => m_dumpSerialization; set { CheckWritable(); m_dumpSerialization = value; } }

        public RpcEncodersFactory EncodersFactory { get => m_encodersFactory; set { CheckWritable(); m_encodersFactory = value; } }

        public RpcBytesService BytesService { get => m_bytesService; set { CheckWritable(); m_bytesService = value; } }

        public IDispatchThreadPool OneWayDispatchThreadPool { get => m_oneWayDispatchThreadPool; set { CheckWritable(); m_oneWayDispatchThreadPool = value; } }

        public IDispatchThreadPool DispatchThreadPool { get => m_dispatchThreadPool; set { CheckWritable(); m_dispatchThreadPool = value; } }

        public IDispatchThreadPool AsyncDispatchThreadPool { get => m_asyncDispatchThreadPool; set { CheckWritable(); m_asyncDispatchThreadPool = value; } }

        public IDispatchThreadPool BytesDispatchThreadPool { get => m_bytesDispatchThreadPool; set { CheckWritable(); m_bytesDispatchThreadPool = value; } }

        public IDispatchThreadPool SendQueueThreadPool { get => m_sendQueueThreadPool; set { CheckWritable(); m_sendQueueThreadPool = value; } }

        public IDispatchThreadPool StreamingQueueThreadPool { get => m_streamingQueueThreadPool; set { CheckWritable(); m_streamingQueueThreadPool = value; } }

        /// <summary>Sees every reply that comes in, before the caller does.</summary>
        public IRpcReplyInInspector ReplyInInspector { get => m_replyInInspector; set { CheckWritable(); m_replyInInspector = value; } }

        public void AddServices(params RpcService[] services)
        {
            // AddRange appends without filtering, so adding a service twice lists it twice;
            // passing a null array throws ArgumentNullException.
            CheckWritable();
            (m_rpcServices ?? (m_rpcServices = new List<RpcService>())).AddRange(services);
        }

        public void AddProxies(params RpcProxy[] proxies)
        {
            CheckWritable();
            (m_rpcProxies ?? (m_rpcProxies = new List<RpcProxy>())).AddRange(proxies);
        }

        public void AddEncoderKnownTypes(params Type[] knownTypes)
        {
            CheckWritable();
            (m_encoderKnownTypes ?? (m_encoderKnownTypes = new List<Type>())).AddRange(knownTypes);
        }

        public void AddDecoderKnownTypes(params Type[] knownTypes)
        {
            CheckWritable();
            (m_decoderKnownTypes ?? (m_decoderKnownTypes = new List<Type>())).AddRange(knownTypes);
        }

        /// <summary>
        /// Sets the DataContract encoders factory (binary XML, or JSON), compressing with the given
        /// level when there is one.
        /// </summary>
        public void CreateDefaultEncodersFactory(bool useJsonEncoding, CompressionLevel? compressionLevel = null)
        {
            // A snapshot at call time: services or proxies added afterwards are not seen by the
            // factory built here.
            var inbound = Inbound.Select(s => s.ContractType).ToList();
            var outbound = Outbound.Select(p => p.ContractType).ToList();
            // Each call builds a new factory and replaces any previous one, including one set
            // through EncodersFactory.
            m_encodersFactory = useJsonEncoding
                ? (RpcEncodersFactory)new DataContractJsonRpcEncodersFactory(inbound, outbound, m_encoderKnownTypes, m_decoderKnownTypes)
                : new DataContractRpcEncodersFactory(inbound, outbound, m_encoderKnownTypes, m_decoderKnownTypes);
            // Without a level no StreamHook is set, and because the factory is new, no earlier
            // hook carries over.
            if (compressionLevel.HasValue)
            {
                m_encodersFactory.StreamHook = new DeflateRpcEncoderStreamHook(compressionLevel.Value);
            }
        }

        private void CheckWritable()
        {
            // Both setters and Add methods reach this guard first, so a failed change leaves the
            // option unchanged.
            if (IsReadOnly) throw new InvalidOperationException("RpcOptions cannot be changed while the owner is started.");
        }
    }
}
