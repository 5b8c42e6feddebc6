/*
 * Shared building blocks of the WebSocket RPC library: delegates and interfaces for awaited
 * events, dispatch pools and deferred work items, the reasons a connection goes down, interval
 * sequencers for timers, options copied onto a ClientWebSocket, and a property bag exchanged
 * between hub peers. A caller of an interval sequencer takes intervals from GetNext, which clamps
 * whatever the subclass's Next returns to MaxInterval, and calls Reset to start the sequence over.
 * DynamicProperties wraps a plain dictionary rather than copying it, so the wrapper and the
 * dictionary reached through its conversions share the same entries.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Event handler whose subscribers are awaited (see AsyncEventHandlerExtension.InvokeAsync).
    /// </summary>
    public delegate Task AsyncEventHandler<TEventArgs>(TEventArgs e);

    /// <summary>
    /// A work item run by an IDispatchThreadPool.
    /// </summary>
    public interface IDispatchThreadPoolTarget
    {
        void Dispatch();
    }

    public interface IDispatchThreadPool
    {
        int TotalThreads { get; }
        int AvailableThreads { get; }
        /// <summary>Text for the trace lines, or null when the pool has nothing to report.</summary>
        string PrettyPrintThreads();
        void Enqueue(IDispatchThreadPoolTarget workItem);
    }

    public enum DeferredSchedulerWorkItemStatus
    {
        Requested = 0,
        Active,
        Invoked,
        CanceledAfterRequested,
        CanceledAfterActive,
    }

    public interface IDeferredSchedulerWorkItem
    {
        DateTime StartTime { get; }
        WaitCallback CallBack { get; }
        object Args { get; }
        DeferredSchedulerWorkItemStatus Status { get; }
    }

    /// <summary>
    /// Why a connection (or its transport) went down.
    /// </summary>
    public enum DisconnectedReason
    {
        /// <summary>
        /// LocalClose is the zero value, so a DisconnectedReason field that is never assigned reads
        /// as LocalClose; WebSocketTransport starts its close reason there and replaces it only in
        /// CloseAsync.
        /// </summary>
        LocalClose = 0,
        RemoteClose,
        Error,
        Timeout,
        OwnerStop,
        ErrorConnecting,
        ClientDisposed,
        VirtualConnectionRemoved,
        VirtualConnectionFaulted,
    }

    /// <summary>
    /// Gives the intervals of a SequencedTimer: GetNext walks the sequence up to MaxInterval, Reset
    /// starts it over.
    /// </summary>
    public interface IIntervalSequencer
    {
        TimeSpan MaxInterval { get; }
        bool IsReset { get; }
        void Reset();
        TimeSpan GetNext();
    }

    public abstract class IntervalSequencer : IIntervalSequencer
    {
        public static TimeSpan DefaultMinInterval => TimeSpan.FromSeconds(1);
        public static TimeSpan DefaultMaxInterval => TimeSpan.FromMinutes(5);

        /// <summary>
        /// Normalizes the bounds so that 0 &lt; MinInterval &lt;= MaxInterval: a zero or negative
        /// minimum falls back to the one-second default, and a maximum below the minimum is raised
        /// to it, e.g. min 3 s with max 2 s gives 3 s for both. The sequencer starts in the reset
        /// state.
        /// </summary>
        protected IntervalSequencer(TimeSpan? minInterval, TimeSpan? maxInterval)
        {
            MinInterval = minInterval ?? DefaultMinInterval;
            MaxInterval = maxInterval ?? DefaultMaxInterval;
            if (MinInterval <= TimeSpan.Zero) MinInterval = DefaultMinInterval;
            if (MaxInterval < MinInterval) MaxInterval = MinInterval;
            IsReset = true;
        }

        public TimeSpan MinInterval { get; }
        public TimeSpan MaxInterval { get; }
        public bool IsReset { get; private set; }

        public void Reset()
        {
            IsReset = true;
            OnReset();
        }

        /// <summary>
        /// Any call leaves the reset state, even one that returns the cap. Subclasses need not
        /// bound their values: a Next result of 8 min with the default five-minute maximum comes
        /// out as 5 min.
        /// </summary>
        public TimeSpan GetNext()
        {
            IsReset = false;
            var next = Next();
            return next > MaxInterval ? MaxInterval : next;
        }

        protected abstract void OnReset();
        protected abstract TimeSpan Next();
    }

    /// <summary>
    /// MinInterval times 1, 1, 2, 3, 5, 8, ... capped at MaxInterval.
    /// </summary>
    public sealed class FibonacciIntervalSequencer : IntervalSequencer
    {
        /// <summary>
        /// The last two terms of the sequence; m_current is the multiplier of MinInterval for the
        /// next interval.
        /// </summary>
        private long m_previous;
        private long m_current;

        public FibonacciIntervalSequencer() : this(null, null) { }

        public FibonacciIntervalSequencer(TimeSpan? minInterval, TimeSpan? maxInterval) : base(minInterval, maxInterval)
        {
            // The base constructor does not call OnReset, so this call seeds the terms with 0 and
            // 1; left at 0 and 0, every interval would be zero and the terms would never grow.
            OnReset();
        }

        protected override void OnReset()
        {
            m_previous = 0;
            m_current = 1;
        }

        /// <summary>
        /// Advances only while the product stays under MaxInterval. With min 1 s and max 5 s,
        /// successive calls give 1, 1, 2 and 3 s; the fifth computes 5 s, which is not below the
        /// cap, so it returns 5 s without advancing, and every later call returns 5 s until Reset.
        /// </summary>
        protected override TimeSpan Next()
        {
            var ticks = MinInterval.Ticks * m_current;
            if (ticks < MaxInterval.Ticks)
            {
                var next = m_previous + m_current;
                m_previous = m_current;
                m_current = next;
                return TimeSpan.FromTicks(ticks);
            }
            return MaxInterval;
        }
    }

    /// <summary>
    /// Retry delays growing as 1, 1, 2, 3, 5, 8, ... seconds.
    /// </summary>
    internal sealed class FibonacciTimeSpan
    {
        /// <summary>
        /// Unlike FibonacciIntervalSequencer there is no cap and no reset: every call advances the
        /// terms, so the first six calls give 1, 1, 2, 3, 5 and 8 s and the delays keep lengthening
        /// for as long as the instance is used.
        /// </summary>
        private long m_previous;
        private long m_current = 1;

        public TimeSpan GetNext()
        {
            var next = TimeSpan.FromSeconds(m_current);
            var sum = m_previous + m_current;
            m_previous = m_current;
            m_current = sum;
            return next;
        }
    }

    /// <summary>
    /// Options of one ClientWebSocket connect: proxy, request headers and sub-protocols.
    /// </summary>
    public class ConnectOptions
    {
        /// <summary>
        /// Header names compare case-insensitively, so setting "Accept" after "accept" replaces the
        /// first value instead of sending both.
        /// </summary>
        private readonly Dictionary<string, string> m_requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public IWebProxy Proxy { get; set; }
        public bool TraceExceptions { get; set; } = true;
        public IList<string> SubProtocols { get; } = new List<string>();
        public IReadOnlyDictionary<string, string> RequestHeaders => m_requestHeaders;

        public ConnectOptions SetRequestHeader(string headerName, string headerValue)
        {
            m_requestHeaders[headerName] = headerValue;
            return this;
        }

        /// <summary>
        /// Copies the options onto the socket, which must happen before it connects. The proxy is
        /// set only when one was given, leaving the socket's own default otherwise; headers are
        /// applied in dictionary order and sub-protocols in list order.
        /// </summary>
        public void Apply(ClientWebSocket webSocket)
        {
            if (Proxy != null) webSocket.Options.Proxy = Proxy;
            foreach (var header in m_requestHeaders) webSocket.Options.SetRequestHeader(header.Key, header.Value);
            foreach (var subProtocol in SubProtocols) webSocket.Options.AddSubProtocol(subProtocol);
        }
    }

    /// <summary>
    /// A property bag exchanged between hub peers. Keys that start with '*' are the library's own.
    /// On the wire it is the plain Dictionary&lt;string, object&gt; that it wraps, so both encoders
    /// carry it without type hints; the conversions wrap and unwrap that dictionary.
    /// </summary>
    public class DynamicProperties : IDictionary<string, object>, IReadOnlyDictionary<string, object>
    {
        /// <summary>
        /// The wrapped dictionary; it is also what goes on the wire, so its entries are the only
        /// state of this type.
        /// </summary>
        private readonly Dictionary<string, object> m_dictionary;

        public DynamicProperties() : this(null) { }

        /// <summary>
        /// A given dictionary is wrapped as is, keeping its own key comparer and sharing its
        /// entries with the caller; only null gets a new ordinal, case-sensitive dictionary.
        /// </summary>
        public DynamicProperties(Dictionary<string, object> dictionary)
        {
            m_dictionary = dictionary ?? new Dictionary<string, object>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Hands out the wrapped dictionary itself, not a copy, so changes through either side show
        /// in both; null maps to null.
        /// </summary>
        public static implicit operator Dictionary<string, object>(DynamicProperties properties) => properties?.m_dictionary;

        public static explicit operator DynamicProperties(Dictionary<string, object> dictionary) => dictionary == null ? null : new DynamicProperties(dictionary);

        public object this[string key] { get => m_dictionary[key]; set => m_dictionary[key] = value; }
        public ICollection<string> Keys => m_dictionary.Keys;
        public ICollection<object> Values => m_dictionary.Values;
        IEnumerable<string> IReadOnlyDictionary<string, object>.Keys => m_dictionary.Keys;
        IEnumerable<object> IReadOnlyDictionary<string, object>.Values => m_dictionary.Values;
        public int Count => m_dictionary.Count;
        bool ICollection<KeyValuePair<string, object>>.IsReadOnly => false;
        public void Add(string key, object value) => m_dictionary.Add(key, value);
        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)m_dictionary).Add(item);
        public void Clear() => m_dictionary.Clear();
        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)m_dictionary).Contains(item);
        public bool ContainsKey(string key) => m_dictionary.ContainsKey(key);
        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)m_dictionary).CopyTo(array, arrayIndex);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => m_dictionary.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => m_dictionary.GetEnumerator();
        public bool Remove(string key) => m_dictionary.Remove(key);
        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)m_dictionary).Remove(item);
        public bool TryGetValue(string key, out object value) => m_dictionary.TryGetValue(key, out value);

        /// <summary>
        /// Goes through the typed TryGetValue below, so a key whose value is not a T gives
        /// defaultValue just as a missing key does: with "port" holding the string "80",
        /// GetValueOrDefault&lt;int&gt;("port", 443) returns 443.
        /// </summary>
        public T GetValueOrDefault<T>(string key, T defaultValue = default(T))
        {
            T value;
            return TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// The is test also fails for a stored null, so a key holding null reports false even when
        /// T is a reference type.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            object o;
            if (m_dictionary.TryGetValue(key, out o) && o is T)
            {
                value = (T)o;
                return true;
            }
            value = default(T);
            return false;
        }

        public StringBuilder ToString(StringBuilder sb, string separator)
        {
            return ToString(sb, null, separator);
        }

        /// <summary>
        /// Appends Key="Value" pairs for the keys that pass the filter.
        /// </summary>
        public StringBuilder ToString(StringBuilder sb, Func<string, bool> keyFilter, string separator)
        {
            var first = true;
            foreach (var pair in m_dictionary)
            {
                if (keyFilter != null && !keyFilter(pair.Key)) continue;
                if (!first) sb.Append(separator);
                first = false;
                sb.Append(pair.Key).Append("=\"").Append(pair.Value).Append('"');
            }
            return sb;
        }

        /// <summary>
        /// Every pair, separated by a comma and a space, e.g. a="1", b="x".
        /// </summary>
        public override string ToString()
        {
            return ToString(new StringBuilder(), ", ").ToString();
        }
    }

    /// <summary>
    /// What a WebSocketListener asks of its owner.
    /// </summary>
    internal interface IWebSocketListenerHandler
    {
        HttpListener CreateHttpListener();
        Task ServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs);
        Task HandleNewConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs, WebSocketContext webSocketContext);
    }
}

namespace Obrotro.Networking.WebSocket
{
    internal static class LibraryConstants
    {
        public const string DataContractNamespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket";
    }
}

namespace Obrotro.Networking.WebSocket.Resources
{
    internal static class MainResources
    {
        public const string DeferredScheduler_Exception_CallbackNull = "The callback cannot be null.";
        public const string DeferredScheduler_Exception_ActionNull = "The action cannot be null.";
        public const string DeferredScheduler_Exception_FunctionNull = "The function cannot be null.";
        public const string DeferredScheduler_Exception_TaskIsNotCancelable = "The task was not created by this scheduler and cannot be canceled.";
        public const string DatagramClient_Exception_AlreadyStarted = "Already started.";
        public const string DatagramClient_Exception_StopAsyncInProgress = "A stop is in progress.";
    }
}
