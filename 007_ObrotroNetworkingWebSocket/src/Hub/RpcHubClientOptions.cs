/*
 * Holds tunable settings for a hub client: send timeout, dispatch concurrency and idle time,
 * batching and acknowledgements, encoding and compression, keep-alive and proxy use, base URI
 * selection, connection checks and reconnect timing. Most numeric setters clamp out-of-range input
 * to published bounds instead of throwing. Several defaults and bounds are taken from RpcClient or
 * RpcOptions. The field initializers store the default values directly, without going through the
 * clamping setters.
 */
using System;
using System.Configuration.Install;
using System.IO.Compression;
using System.ServiceModel;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{
    public class RpcHubClientOptions
    {
        private TimeSpan m_sendTimeout = DefaultSendTimeout;
        /// <summary>
        /// The default and bounds are read from RpcClient on every access, so this class keeps no
        /// copy of them.
        /// </summary>
        public static TimeSpan DefaultSendTimeout => RpcClient.DefaultSendTimeout;
        public static TimeSpan LowestSendTimeout => RpcClient.LowestSendTimeout;
        public static TimeSpan HighestSendTimeout => RpcClient.HighestSendTimeout;

        public TimeSpan SendTimeout
        {
            get => this.m_sendTimeout;
            // Clamps the value into [LowestSendTimeout, HighestSendTimeout]. A value below the
            // lowest bound becomes that bound, and a value above the highest becomes the highest,
            // so setting never throws.
            set
            {
                if (value < LowestSendTimeout) value = LowestSendTimeout;
                if (value > HighestSendTimeout) value = HighestSendTimeout;
                this.m_sendTimeout = value;
            }
        }

        private int m_maxDispatchConcurrency = DefaultMaxDispatchConcurrency;
        public static int DefaultMaxDispatchConcurrency => 0;
        public static int LowestMaxDispatchConcurrency => 0;

        public int MaxDispatchConcurrency
        {
            get => this.m_maxDispatchConcurrency;
            set
            {
                // Only a floor is enforced: any negative value is stored as 0, which is also the
                // default. There is no upper bound.
                if (value < LowestMaxDispatchConcurrency) value = LowestMaxDispatchConcurrency;
                this.m_maxDispatchConcurrency = value;
            }
        }

        private TimeSpan m_maxDispatchThreadIdleTime = DefaultMaxDispatchThreadIdleTime;
        public static TimeSpan DefaultMaxDispatchThreadIdleTime => TimeSpan.FromMinutes(1);
        public static TimeSpan LowestMaxDispatchThreadIdleTime => TimeSpan.FromSeconds(10);

        public TimeSpan MaxDispatchThreadIdleTime
        {
            get => this.m_maxDispatchThreadIdleTime;
            set
            {
                // Only a floor is enforced. For example, setting 5 seconds stores 10 seconds,
                // while setting 10 minutes is kept as it is.
                if (value < LowestMaxDispatchThreadIdleTime) value = LowestMaxDispatchThreadIdleTime;
                this.m_maxDispatchThreadIdleTime = value;
            }
        }
   
        private int m_maxBatchSize = DefaultMaxBatchSize;
        public static int DefaultMaxBatchSize => RpcOptions.DefaultMaxBatchSize;
        public static int LowestMaxBatchSize => RpcOptions.LowestMaxBatchSize;

        public int MaxBatchSize
        {
            get => m_maxBatchSize;
            set
            {
                // Anything below RpcOptions.LowestMaxBatchSize is raised to it. There is no upper
                // bound.
                if (value < LowestMaxBatchSize) value = LowestMaxBatchSize;
                this.m_maxBatchSize = value;
            }
        }

        private short m_maxPendingAcks = DefaultMaxPendingAcks;
        public static short DefaultMaxPendingAcks => RpcOptions.DefaultMaxPendingAcks;
        public static short LowestMaxPendingAcks => RpcOptions.LowestMaxPendingAcks;
        public static short HighestMaxPendingAcks => RpcOptions.HighestMaxPendingAcks;

        public short MaxPendingAcks
        {
            get => m_maxPendingAcks;
            set
            {
                // A value equal to the stored one returns before clamping. Any other value is
                // clamped into [LowestMaxPendingAcks, HighestMaxPendingAcks].
                if (value == this.m_maxPendingAcks) return;
                if (value < LowestMaxPendingAcks) value = LowestMaxPendingAcks;
                if (value > HighestMaxPendingAcks) value = HighestMaxPendingAcks;
                this.m_maxPendingAcks = value;
            }
        }

        private bool m_sendMultipleAcks = DefaultSendMultipleAcks;
        public static bool DefaultSendMultipleAcks => RpcOptions.DefaultSendMultipleAcks;

        public bool SendMultipleAcks
        {
            get => this.m_sendMultipleAcks;
            set => this.m_sendMultipleAcks = value;
        }

        /// <summary>
        /// Nullable, so null can be stored as well as any level. The default is Optimal.
        /// </summary>
        private CompressionLevel? m_compressionLevel = DefaultCompressionLevel;
        public static CompressionLevel DefaultCompressionLevel => System.IO.Compression.CompressionLevel.Optimal;
        public CompressionLevel? CompressionLevel
        {
            get => this.m_compressionLevel;
            set => m_compressionLevel = value;
        }

        private bool m_useJsonEncoding = DefaultUseJsonEncoding;
        public static bool DefaultUseJsonEncoding => true;
        public bool UseJsonEncoding
        {
            get => this.m_useJsonEncoding;
            set => this.m_useJsonEncoding = value;
        }

        private bool m_bytesEnabled = RpcOptions.DefaultBytesEnabled;
        public bool BytesEnabled
        {
            get => this.m_bytesEnabled;
            set => this.m_bytesEnabled = value;
        }

        private bool m_favorSynchronousOutbound = DefaultFavorSynchronousOutbound;
        public static bool DefaultFavorSynchronousOutbound => false;

        public bool FavorSynchronousOutbound
        {
            get => this.m_favorSynchronousOutbound;
            set => this.m_favorSynchronousOutbound = value;
        }

        private bool m_dumpSerialization = DefaultDumpSerialization;
        public static bool DefaultDumpSerialization => RpcOptions.DefaultDumpSerialization;

        public bool DumpSerialization
        {
            get => this.m_dumpSerialization;
            set => this.m_dumpSerialization = value;
        }

        /// <summary>
        /// Nullable with a one-minute default. No range check is applied, so any TimeSpan or null
        /// is accepted.
        /// </summary>
        public TimeSpan? KeepAliveInterval { get; set; } = DefaultKeepAliveInterval;
        public static TimeSpan DefaultKeepAliveInterval => TimeSpan.FromMinutes(1);

        public bool UseDefaultWebProxy { get; set; } = DefaultUseDefaultWebProxy;
        public static bool DefaultUseDefaultWebProxy => true;

        public bool ShuffleBaseUris { get; set; } = DefaultShuffleBaseUris;
        public static bool DefaultShuffleBaseUris => true;

        /// <summary>
        /// No validation is applied, so negative values are stored as they are. The default is 0.
        /// </summary>
        public int MaxBaseUrisToConnectTo { get; set; } = DefaultMaxBaseUrisToConnectTo;
        public static int DefaultMaxBaseUrisToConnectTo => 0;

        /// <summary>
        /// No default is set, so this stays null unless a caller assigns a sequencer.
        /// </summary>
        private IIntervalSequencer m_checkConnectionsIntervalSequencer;
        public IIntervalSequencer CheckConnectionsIntervalSequencer
        {
            get => m_checkConnectionsIntervalSequencer;
            set => m_checkConnectionsIntervalSequencer = value;
        }

        // ---------------------- Reconnection timing

        private TimeSpan m_minReconnectInterval = DefaultMinReconnectInterval;
        public static TimeSpan DefaultMinReconnectInterval => TimeSpan.FromSeconds(15);
        public static TimeSpan LowestMinReconnectInterval => TimeSpan.FromSeconds(1);
        public static TimeSpan HighestMinReconnectInterval => TimeSpan.FromHours(1);
        public TimeSpan MinReconnectInterval
        {
            get => m_minReconnectInterval;
            set
            {
                // Clamps the value into [1 second, 1 hour]. For example, 500 ms becomes 1 s, 2 h
                // becomes 1 h, and the 15 s default is kept.
                if (value < LowestMinReconnectInterval) value = LowestMinReconnectInterval;
                if (value > HighestMinReconnectInterval) value = HighestMinReconnectInterval;
                m_minReconnectInterval = value;
            }
        }

    }
}
