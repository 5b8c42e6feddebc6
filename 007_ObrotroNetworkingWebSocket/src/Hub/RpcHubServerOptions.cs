/*
 * Holds server-side hub settings on top of the client options. Each timing setter clamps
 * out-of-range values instead of throwing, so the getters always return a value inside the
 * documented bounds.
 */
using System;

namespace Obrotro.Networking.WebSocket.Hub
{
    public class RpcHubServerOptions : RpcHubClientOptions
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings")]
        public string Url { get; set; }

        /// <summary>
        /// Defaults to 10 ms.
        /// </summary>
        private TimeSpan m_sequentialDisconnectInterval = DefaultSequentialDisconnectInterval;
        public static TimeSpan DefaultSequentialDisconnectInterval
        {
            get { return TimeSpan.FromMilliseconds(10); }
        }
        public TimeSpan SequentialDisconnectInterval
        {
            get
            {
                return m_sequentialDisconnectInterval;
            }
            set
            {
                // Zero and negative values both store TimeSpan.Zero; for example, -5 ms reads back
                // as zero.
                if (value <= TimeSpan.Zero)
                {
                    value = TimeSpan.Zero;
                }
                m_sequentialDisconnectInterval = value;
            }
        }

        /// <summary>
        /// Defaults to 15 seconds and stays within 1 second to 1 hour.
        /// </summary>
        private TimeSpan m_minConnectionReplacedInterval = DefaultMinConnectionReplacedInterval;
        public static TimeSpan DefaultMinConnectionReplacedInterval
        {
            get { return TimeSpan.FromSeconds(15); }
        }
        public static TimeSpan LowestMinConnectionReplacedInterval
        {
            get { return TimeSpan.FromSeconds(1); }
        }
        public static TimeSpan HighestMinConnectionReplacedInterval
        {
            get { return TimeSpan.FromHours(1); }
        }
        public TimeSpan MinConnectionReplacedInterval
        {
            get
            {
                return m_minConnectionReplacedInterval;
            }
            set
            {
                // Values are clamped, not rejected. For example, 500 ms becomes 1 second and 2
                // hours becomes 1 hour, and values in between are stored unchanged.
                if (value < LowestMinConnectionReplacedInterval)
                {
                    value = LowestMinConnectionReplacedInterval;
                }
                if (value > HighestMinConnectionReplacedInterval)
                {
                    value = HighestMinConnectionReplacedInterval;
                }
                m_minConnectionReplacedInterval = value;
            }
        }

        /// <summary>
        /// Defaults to 15 seconds and stays within zero to 1 hour.
        /// </summary>
        private TimeSpan m_connectionReplaceRejectDelay = DefaultConnectionReplaceRejectDelay;
        public static TimeSpan DefaultConnectionReplaceRejectDelay
        {
            get { return TimeSpan.FromSeconds(15); }
        }
        public static TimeSpan LowestConnectionReplaceRejectDelay
        {
            get { return TimeSpan.FromSeconds(0); }
        }
        public static TimeSpan HighestConnectionReplaceRejectDelay
        {
            get { return TimeSpan.FromHours(1); }
        }
        public TimeSpan ConnectionReplaceRejectDelay
        {
            get
            {
                return m_connectionReplaceRejectDelay;
            }
            set
            {
                // Negative values become zero and anything over an hour becomes one hour. A value
                // of exactly zero is kept.
                if (value < LowestConnectionReplaceRejectDelay)
                {
                    value = LowestConnectionReplaceRejectDelay;
                }
                if (value > HighestConnectionReplaceRejectDelay)
                {
                    value = HighestConnectionReplaceRejectDelay;
                }
                m_connectionReplaceRejectDelay = value;
            }
        }
    }
}
