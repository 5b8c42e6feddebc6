/*
 * Batches trace events from a concurrent in-memory queue and delivers them on one background
 * thread, either by posting JSON to a Splunk HTTP Event Collector or by writing them to local
 * files. Callers get shared, reference-counted instances from GetInstance, keyed by index plus URI
 * or output path. Send and SendAndFlush enqueue events and can signal an AutoResetEvent that wakes
 * the worker; otherwise the worker wakes every AutoFlushInterval. When HTTP posts fail,
 * WorkerThread writes batches into .SplunkBacklog files in the temp folder and retries with a
 * doubling backoff. After recovery, UploadBacklog replays those files line by line through
 * BacklogReader, which saves its read position inside the file. The last Dispose stops the thread
 * and frees the HTTP client, cancellation source and open backlog reader.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Splunk log sender
    /// </summary>
    /// <remarks>
    /// This class maintains a queue of up to <see cref="ThrottlingThreshold"/> events, a "worker thread", and a single AutoResetEvent;
    ///
    /// The worker thread repeatedly:
    /// 1. Waits for the AutoResetEvent to get signalled and returns from Waitone when that happens, or after <see cref="AutoFlushInterval"/>.
    /// 2. Dequeues up to <see cref="MaxEventsPerBatch"/> events from the queue and sends them in an HTTP request.
    ///
    /// If the connection to Splunk fails, the worker thread creates a backlog file and will keep retrying with an increasing backout interval.
    /// Once a batch is successfully sent, it will finish uploading the backlog file and delete it.
    ///
    /// Call Flush() to request that nay buffered events in the queue be uploaded.
    /// </remarks>
    public sealed class SplunkSender : IDisposable
    {
        /// <summary>
        /// The default maximum events per HTTP request.
        /// </summary>
        public const int DefaultMaxEventsPerHttpRequest = 100;

        /// <summary>
        /// The default maximum events per file.
        /// </summary>
        public const int DefaultMaxEventsPerFile = 100000;

        /// <summary>
        /// The default throttling threshold.
        /// </summary>
        public const int DefaultThrottlingThreshold = 50000;

        /// <summary>
        /// The default source type.
        /// </summary>
        public const string DefaultSourceType = "Obrotro.Diagnostics.Tracing";

        /// <summary>
        /// The default number of backlog trail files per messages series.
        /// </summary>
        public const int DefaultBacklogTrailCount = 10;

        /// <summary>
        /// The default auto-flush interval for On-prem.
        /// </summary>
        public static TimeSpan DefaultAutoFlushInterval
        {
            // Only the token constructor applies this 30-second value; the output-file constructor
            // uses DefaultAutoFlushIntervalCC in both of its branches.
            get { return TimeSpan.FromSeconds(30); }
        }

        /// <summary>
        /// The default auto-flush interval for CC.
        /// </summary>
        public static TimeSpan DefaultAutoFlushIntervalCC
        {
            // Set by the output-file constructor before it picks a worker, so both WorkerThreadCC
            // and the folder-mode WorkerThread start with 60 seconds.
            get { return TimeSpan.FromSeconds(60); }
        }

        /// <summary>
        /// Gets or sets the auto-flush interval.
        /// </summary>
        /// <remarks>
        /// Set the value to <see cref="System.Threading.Timeout.InfiniteTimeSpan"/> to disable auto-flush.
        /// </remarks>
        public TimeSpan AutoFlushInterval { get; set; }

        /// <summary>
        /// Gets or sets the maximum events per HTTP POST request.
        /// </summary>
        public int MaxEventsPerBatch
        {
            get { return m_maxEventsPerBatch; }
            // Values below 1 are raised to 1, so each batch holds at least one event; for example,
            // setting 0 or -5 stores 1. Changing this does not re-clamp ThrottlingThreshold.
            set { m_maxEventsPerBatch = Math.Max(value, 1); }
        }

        /// <summary>
        /// Gets or sets the throttling threshold.
        /// </summary>
        /// <value>
        /// We throttle requests to Splunk when we fall behind and sending events to Splunk is taking longer than the <see cref="AutoFlushInterval"/>.
        /// This happens when the number of queued events exceeds the throttling threshold.
        /// </value>
        /// <remarks>
        /// This value is clamped to no more than <see cref="MaxEventsPerBatch"/>.
        /// </remarks>
        public int ThrottlingThreshold
        {
            get { return m_throttlingThreshold; }
            // The clamp uses the batch size at the moment of the set: with MaxEventsPerBatch at
            // 100, setting 50000 stores 100. The field's initial DefaultThrottlingThreshold does
            // not pass through here, so until this setter runs the threshold can exceed the batch
            // size.
            set { m_throttlingThreshold = Math.Min(value, MaxEventsPerBatch); }
        }

        /// <summary>
        /// The default version string (from AssemblyInfo.cs).
        /// </summary>
        public static string DefaultVersion
        {
            // Read afresh on every access from the assembly that contains SplunkSender. The
            // workers use it as the last fallback for an event's Version field, after
            // ISplunkTrace.Version and the Version property.
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        /// <summary>
        /// Gets or sets the Version.
        /// </summary>
        public string Version
        {
            get { return m_version; }
            // Blank or whitespace-only input is stored as null, which makes the workers fall back
            // to DefaultVersion when an event has no Version of its own.
            set { m_version = string.IsNullOrWhiteSpace(value) ? null : value; }
        }

        /// <summary>
        /// Gets or sets the SourceType.
        /// </summary>
        public string SourceType
        {
            get { return m_sourceType; }
            // Whitespace-only input becomes null, so the workers use DefaultSourceType. This value
            // is also part of the string GetBacklogFileGuid builds, so changing it changes which
            // backlog files the sender writes and looks for.
            set { m_sourceType = string.IsNullOrWhiteSpace(value) ? null : value; }
        }

        /// <summary>
        /// Gets the Splunk URL.
        /// </summary>
        public Uri HttpEventCollectorUri { get { return m_httpEventCollectorUri; } }

        /// <summary>
        /// Gets the Splunk index (overrides the index specified in the token).
        /// </summary>
        public string SplunkIndex { get { return m_splunkIndex; } }

        /// <summary>
        /// Gets the Splunk token.
        /// </summary>
        public string SplunkToken { get { return m_httpClient?.DefaultRequestHeaders?.Authorization?.Parameter; } }

        /// <summary>
        /// Gets the output file.
        /// </summary>
        public string OutputFile { get { return m_outputFile; } }

        /// <summary>
        /// A property added to each JSON record in PropertiesWrapper e.g. { "message" : "ErrorMessage", "values": { "RequestId" : "{2F1B2C46-AC5B-47E5-AFE5-1B07599D92B4}", "Upstream" : "{2F1B2C46-AC5B-47E5-AFE5-1B07599D92B4}" } }
        /// </summary>
        public string PropertiesWrapper
        {
            get { return m_propertiesWrapper; }
            // When set, WorkerThread nests the trace-context properties under this key inside the
            // event object, as in {"Version":"1","values":{"RequestId":"..."}}. When null, the
            // properties sit directly beside Version. WorkerThreadCC does not read it.
            set { m_propertiesWrapper = string.IsNullOrWhiteSpace(value) ? null : value; }
        }

        /// <summary>
        /// The exclusion list for properties being added to JSON record. NOTE: Only used with PropertiesWrapper.
        /// </summary>
        public IEnumerable<string> PropertiesWrapperExclude
        {
            get { return m_propertiesWrapperExclude; }
            // Copies the sequence into an array once, so later changes to the caller's collection
            // have no effect; a null argument throws from ToArray. WorkerThread compares each raw
            // context key against this array with case-sensitive equality, whether or not
            // PropertiesWrapper is set.
            set { m_propertiesWrapperExclude = value.ToArray(); }
        }

        /// <summary>
        /// Gets the number of old log files to trail the current log file.
        /// </summary>
        public int BacklogTrailCount
        {
            get { return m_backlogTrailCount; }
            // Values below 1 become 1. The value is passed as trailCount to the folder-mode log
            // provider when the worker starts and to each backlog provider when it is created.
            set { m_backlogTrailCount = Math.Max(1, value); }
        }

        /// <summary>
        /// Gets the reference count.
        /// </summary>
        public int RefCount
        {
            // Starts at 1 for the GetInstance call that created the instance, rises with each
            // AddRef and falls in Dispose; the worker stops only when it reaches 0.
            get { return m_refCount; }
        }

        /// <summary>
        /// Queue a splunk trace event to be sent to Splunk.
        /// </summary>
        public void Send(ISplunkTrace splunkTrace)
        {
            // Null events are ignored and are not counted as throttled.
            if (splunkTrace == null)
                return;

            // Throttling is considered only once the queue holds at least one batch. With batch
            // 100 and threshold 50000: below 100 queued, the event is enqueued silently; from 100
            // to 50000 it is enqueued and the worker is woken; above 50000 it is dropped. If the
            // setter clamped the threshold to 100, events are dropped once 101 are queued.
            if (m_queue.Count >= m_maxEventsPerBatch)
            {
                if (m_queue.Count > m_throttlingThreshold)
                {
                    // Dropped events are counted atomically; WorkerThread reports them as a
                    // per-minute moving average.
                    Interlocked.Increment(ref m_skippedByThrottlingCount);
                    return;
                }

                m_queue.Enqueue(splunkTrace);

                // Wakes the worker early because a full batch is already waiting.
                m_event.Set();
            }
            else
            {
                // Below one batch the worker is not signalled; these events wait for the next
                // auto-flush timeout or another signal.
                m_queue.Enqueue(splunkTrace);
            }
        }

        /// <summary>
        /// Send a splunk trace event and request for the queue to be flushed.
        /// </summary>
        /// <param name="splunkTrace"></param>
        public void SendAndFlush(ISplunkTrace splunkTrace)
        {
            if (splunkTrace == null)
                return;

            // Unlike Send, the drop test ignores the batch size and compares only against the
            // threshold, so with the default threshold and 50001 events queued the event is
            // rejected.
            if (m_queue.Count > m_throttlingThreshold)
            {
                Interlocked.Increment(ref m_skippedByThrottlingCount);
                return;
            }

            m_queue.Enqueue(splunkTrace);

            // Signals even when the queue is nearly empty, so the worker sends whatever is
            // buffered instead of waiting out AutoFlushInterval.
            m_event.Set();
        }

        /// <summary>
        /// Request that anybuffered traces in the queue be flushed (sent).
        /// </summary>
        public void Flush() { m_event.Set(); }

        /// <summary>
        /// Get a shared instance.
        /// </summary>
        public static SplunkSender GetInstance(string outputFile, bool isWorkspaceCloud, TraceModule traceModule = null)
        {
            // Delegates with a null index, which the key turns into ":" followed by the path.
            return GetInstance(null, outputFile, isWorkspaceCloud, traceModule);
        }

        /// <summary>
        /// Get a shared instance.
        /// </summary>
        public static SplunkSender GetInstance(string splunkIndex, string outputFile, bool isWorkspaceCloud, TraceModule traceModule = null)
        {
            // Only null is checked here; a blank path reaches the constructor, which rejects it
            // with ArgumentException.
            if (outputFile == null)
                throw new ArgumentNullException("outputFile");

            // The sender's own diagnostics go to TraceModules.System when no module is given.
            if (traceModule == null)
                traceModule = TraceModules.System;

            // Instances are shared per index and path. isWorkspaceCloud and traceModule are not
            // part of the key, so a second caller with the same index and path gets the existing
            // sender as first configured. Keys compare case-insensitively.
            string key = splunkIndex + ":" + outputFile;

            // Holding the registry lock across lookup, creation and AddRef keeps two threads from
            // creating separate senders for one key, and it orders this method against Dispose,
            // which takes the same lock.
            lock (s_instances)
            {
                SplunkSender instance;

                WeakReference weakRef;
                // A live entry is reused and its reference count raised, so each GetInstance call
                // needs its own matching Dispose.
                if (s_instances.TryGetValue(key, out weakRef) && weakRef.IsAlive)
                {
                    instance = (SplunkSender)weakRef.Target;

                    instance.AddRef();
                }
                else
                {
                    // The constructor starts the worker thread before the instance is registered.
                    instance = new SplunkSender(splunkIndex, outputFile, isWorkspaceCloud, traceModule);

                    // Only a weak reference is stored, so the registry alone does not keep the
                    // sender alive; trackResurrection: true lets the reference keep tracking the
                    // object after finalization.
                    s_instances.Add(key, new WeakReference(instance, trackResurrection: true));
                }
                return instance;
            }
        }

        /// <summary>
        /// Get a shared instance.
        /// </summary>
        public static SplunkSender GetInstance(string splunkToken, Uri httpEventCollectorUri, TraceModule traceModule = null)
        {
            return GetInstance(null, splunkToken, httpEventCollectorUri, traceModule);
        }

        /// <summary>
        /// Get a shared instance.
        /// </summary>
        public static SplunkSender GetInstance(string splunkIndex, string splunkToken, Uri httpEventCollectorUri, TraceModule traceModule = null)
        {
            // The token must be non-null here and non-blank in the constructor.
            if (splunkToken == null)
                throw new ArgumentNullException("splunkToken");

            if (httpEventCollectorUri == null)
                throw new ArgumentNullException("httpEventCollectorUri");

            if (traceModule == null)
                traceModule = TraceModules.System;

            // Keyed by index and the URI's string form. The token is not part of the key, so a
            // caller with a different token but the same index and URI gets the existing sender.
            string key = splunkIndex + ":" + httpEventCollectorUri;

            lock (s_instances)
            {
                SplunkSender instance;

                WeakReference weakRef;
                if (s_instances.TryGetValue(key, out weakRef) && weakRef.IsAlive)
                {
                    instance = (SplunkSender)weakRef.Target;

                    instance.AddRef();
                }
                else
                {
                    instance = new SplunkSender(splunkIndex, splunkToken, httpEventCollectorUri, traceModule);

                    s_instances.Add(key, new WeakReference(instance, trackResurrection: true));
                }
                return instance;
            }
        }

        /// <summary>
        /// Increment the reference count.
        /// </summary>
        public void AddRef()
        {
            // Atomic, so GetInstance callers and Dispose calls on other threads do not lose
            // counts.
            Interlocked.Increment(ref m_refCount);
        }

        /// <summary>
        /// These defaults can be changed through the properties after construction, while the
        /// worker is already running; the workers read these fields for each event they format.
        /// </summary>
        private string m_version = DefaultVersion;
        private string m_sourceType = SplunkSender.DefaultSourceType;
        private int m_backlogTrailCount = DefaultBacklogTrailCount;
        private int m_refCount = 1;
        /// <summary>
        /// StopWorkerThread cancels this to abort a pending Post or Task.Delay on the worker; the
        /// resulting TaskCanceledException lets the loops exit.
        /// </summary>
        private CancellationTokenSource m_cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Receives the sender's own entry, exit, warning and error traces. Most calls to it are
        /// wrapped in empty catch blocks, so a tracing failure does not end the worker.
        /// </summary>
        private readonly TraceModule m_traceModule;

        /// <summary>
        /// HTTP mode posts batches of DefaultMaxEventsPerHttpRequest events to the collector and
        /// wakes every DefaultAutoFlushInterval. It has no output file, so WorkerThread keeps
        /// logProvider null until a post fails.
        /// </summary>
        private SplunkSender(string splunkIndex, string splunkToken, Uri httpEventCollectorUri, TraceModule traceModule)
        {
            if (string.IsNullOrWhiteSpace(splunkToken))
                throw new ArgumentException("Need an output folder or a token.", "splunkToken");

            if (httpEventCollectorUri == null)
                throw new ArgumentNullException("httpEventCollectorUri");

            if (traceModule == null)
                throw new ArgumentNullException("traceModule");

            m_traceModule = traceModule;
            AutoFlushInterval = DefaultAutoFlushInterval;
            m_maxEventsPerBatch = DefaultMaxEventsPerHttpRequest;

            m_httpEventCollectorUri = httpEventCollectorUri;

            if (string.IsNullOrWhiteSpace(splunkIndex))
                splunkIndex = null;

            m_splunkIndex = splunkIndex;

            // One client is reused for every post and backlog upload. A request that takes longer
            // than 60 seconds fails and takes the worker's failure path.
            m_httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(60) };

            // Sends the token in the Authorization header with the Splunk scheme, as in
            // "Authorization: Splunk <token>"; SplunkToken reads it back from here.
            m_httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Splunk", splunkToken);

            // Started last, after every field the worker reads has been assigned.
            StartWorkerThread(WorkerThread);
        }

        /// <summary>
        /// In file mode, m_httpClient and m_httpEventCollectorUri stay null. isWorkspaceCloud
        /// chooses between WorkerThreadCC, which writes rotating text files from a file name, and
        /// WorkerThread, which writes JSON batches into a folder.
        /// </summary>
        private SplunkSender(string splunkIndex, string outputFile, bool isWorkspaceCloud, TraceModule traceModule)
        {
            if (string.IsNullOrWhiteSpace(outputFile))
                throw new ArgumentException("Need an output folder or a token.", "outputFile");

            if (traceModule == null)
                throw new ArgumentNullException("traceModule");

            m_traceModule = traceModule;
            AutoFlushInterval = DefaultAutoFlushIntervalCC;

            if (string.IsNullOrWhiteSpace(splunkIndex))
                splunkIndex = null;

            m_splunkIndex = splunkIndex;

            if (isWorkspaceCloud)
            {
                // In workspace-cloud mode the path must name a file, so a path ending in the
                // directory separator is rejected; the file's name and extension become the base
                // of the rotated files.
                if (outputFile.EndsWith(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Need a file name; it cannot end with \"{0}\".", Path.DirectorySeparatorChar), "outputFile");

                m_outputFile = outputFile;
                // Each wake of WorkerThreadCC writes at most this many events, a much larger batch
                // than HTTP mode's 100.
                m_maxEventsPerBatch = DefaultMaxEventsPerFile;

                StartWorkerThread(WorkerThreadCC);
            }
            else
            {
                // Folder mode requires a trailing separator. GetDirectoryName then drops it, so a
                // path ending in "logs" plus a separator is stored as the path ending in "logs".
                if (!outputFile.EndsWith(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Need a folder ending with \"{0}\".", Path.DirectorySeparatorChar), "outputFile");

                m_outputFile = Path.GetDirectoryName(outputFile);
                m_maxEventsPerBatch = DefaultMaxEventsPerHttpRequest;

                // With m_outputFile set, WorkerThread writes each batch to a local log file and
                // does not post from its batch loop.
                StartWorkerThread(WorkerThread);
            }
        }

        /// <summary>
        /// Worker for HTTP and folder modes. Each pass waits for a signal or the timeout, then
        /// drains the queue into sb as concatenated JSON events, one batch at a time. It either
        /// writes sb to logProvider (in folder mode, or in HTTP mode while backing off) or posts
        /// it. In HTTP mode a non-null logProvider means a backlog file is open. sb is cleared only
        /// after a successful post or a WriteBatch call, so a failed batch is retried or backlogged
        /// on a later pass.
        /// </summary>
        private void WorkerThread()
        {
            SplunkBacklogProvider logProvider = null;
            StringBuilder sb = new StringBuilder(4096);

            try
            {
                try { m_traceModule.TraceEntry(new TC(), "SplunkSender.WorkerThread"); }
                catch { }

                // Prunes stale backlog files before anything else, then replays any backlog left
                // from an earlier run before the loop starts taking events; the replay yields as
                // soon as events are queued.
                DeleteOldSplunkBacklogFiles();

                UploadBacklog();

                // In folder mode, the JSON lines go to a file named after the index plus ".log"
                // inside the configured folder, which is created if missing.
                if (m_outputFile != null)
                {
                    Directory.CreateDirectory(m_outputFile);

                    logProvider = SplunkBacklogProvider.Create("textLog", Path.Combine(m_outputFile, m_splunkIndex + ".log"), processSafe: false, sizeLimit: DefaultBacklogTrailCount, trailCount: BacklogTrailCount, appendMode: true);
                }

                // AutoFlushInterval is copied once here, after the startup work, so later changes
                // to the property do not affect this worker. InfiniteTimeSpan has
                // TotalMilliseconds of -1, which gives -1, and WaitOne treats that as no timeout.
                // Spans longer than Int32.MaxValue milliseconds are capped.
                int defaultInterval = (int)Math.Min(this.AutoFlushInterval.TotalMilliseconds, Int32.MaxValue);
                // While backing off, waitTimeout shrinks to at most backoutInterval so that posts
                // are retried sooner; after a success it returns to defaultInterval.
                int waitTimeout = defaultInterval;
                // 0 means healthy. Otherwise it is the number of milliseconds, measured by
                // stopwatch, to keep writing to the backlog before the next post attempt.
                int backoutInterval = 0;
                Stopwatch stopwatch = Stopwatch.StartNew();

                // Throttling statistics are logged at most once per elapsed minute, and only when
                // the worker wakes.
                TimeSpan equilibriumLogInterval = TimeSpan.FromMinutes(1);
                DateTime nextEquilibriumLogTime = DateTime.UtcNow + equilibriumLogInterval;

                // StopWorkerThread sets m_thread to null, which ends this loop at the next check.
                while (m_thread != null)
                {
                    try
                    {
                        // Returns on a signal from Send, SendAndFlush, Flush, UploadBacklog or
                        // StopWorkerThread, or after waitTimeout. The return value is ignored
                        // because the queue is drained the same way in both cases.
                        m_event.WaitOne(waitTimeout);

                        // A 10-millisecond pause (the value of DefaultBacklogTrailCount) on the
                        // cancellation token. During shutdown it throws TaskCanceledException,
                        // which the outer catch turns into a loop exit.
                        Task.Delay(SplunkSender.DefaultBacklogTrailCount, this.m_cancellationTokenSource.Token).ConfigureAwait(false).GetAwaiter().GetResult();

                        int batch;
                        // Repeats while the previous pass filled a whole batch, so a long queue is
                        // sent in consecutive batches without waiting again.
                        do
                        {
                            batch = 0;

                            ISplunkTrace splunkTrace;
                            // sb may already hold data when a new batch starts: either a batch
                            // whose post failed, or a backlog line returned by recovery.
                            if (m_queue.TryDequeue(out splunkTrace))
                            {
                                // With a log or backlog file open, leftover content is written out
                                // first so the new batch starts in an empty builder. In HTTP mode
                                // with no backlog open, new events are appended after the leftover
                                // content instead.
                                if (sb.Length > 0 && logProvider != null)
                                {
                                    logProvider.WriteBatch(sb, m_traceModule);
                                }

                                while (true)
                                {
                                    // Local and Unspecified times are converted; ToUniversalTime
                                    // treats Unspecified as local.
                                    DateTime timeStamp = splunkTrace.Time;
                                    if (timeStamp.Kind != DateTimeKind.Utc)
                                        timeStamp = timeStamp.ToUniversalTime();

                                    sb.Append("{\"time\":\"");
                                    // Seconds since the Unix epoch with three decimals: 1.5
                                    // seconds is written as "1.500", and 0.25 seconds as ".250"
                                    // because the "#" placeholder drops a leading zero.
                                    sb.Append((timeStamp - s_epochOffset).TotalSeconds.ToString("#.000", CultureInfo.InvariantCulture));
                                    sb.Append("\",\"source\":\"");
                                    sb.Append(splunkTrace.Source ?? "Unspecified");
                                    sb.Append("\",\"sourcetype\":\"");
                                    // The per-event value wins, then the sender's property, then
                                    // the constant default; Version below follows the same order.
                                    sb.Append(splunkTrace.SourceType ?? m_sourceType ?? SplunkSender.DefaultSourceType);
                                    sb.Append("\",\"host\":\"");
                                    sb.Append(Environment.MachineName);
                                    // Omitted when the constructor normalized a blank index to
                                    // null.
                                    if (m_splunkIndex != null)
                                    {
                                        sb.Append("\",\"index\":\"");
                                        sb.Append(m_splunkIndex);
                                    }
                                    sb.Append("\",\"event\":{\"Version\":\"");
                                    sb.Append(splunkTrace.Version ?? m_version ?? SplunkSender.DefaultVersion);

                                    // With a wrapper, the Version string is closed and the wrapper
                                    // object opened, as in "Version":"1","values":{ ; without one,
                                    // only the closing quote is written and the properties follow
                                    // as siblings.
                                    if (m_propertiesWrapper != null)
                                    {
                                        sb.Append("\",\"");
                                        sb.Append(m_propertiesWrapper);
                                        sb.Append("\":{");
                                    }
                                    else
                                    {
                                        sb.Append("\"");
                                    }

                                    List<Tuple<string, string, bool>> ignoredList = null;
                                    // true means no key has been written yet inside a wrapper
                                    // object. The first key then gets only an opening quote, and
                                    // later keys get a leading comma. Without a wrapper the first
                                    // key follows Version, so every key gets a leading comma.
                                    bool needsComma = m_propertiesWrapper != null;
                                    TC tc = splunkTrace.TraceContext;
                                    if (tc != null)
                                    {
                                        // Each item is a key, a value and a flag; the flag allows
                                        // a value shaped like a JSON object to be embedded
                                        // unquoted.
                                        foreach (var item in tc.ToMetadataListEx())
                                        {
                                            string key;

                                            //
                                            // Ignore list?
                                            //
                                            if (m_propertiesWrapperExclude != null)
                                            {
                                                bool contains = false;
                                                // Linear scan of the exclude array against the raw
                                                // key, before any renaming.
                                                for (var i = m_propertiesWrapperExclude.Length - 1; i >= 0; i--)
                                                {
                                                    if ((string)m_propertiesWrapperExclude[i] == item.Item1)
                                                    {
                                                        contains = true;
                                                        break;
                                                    }
                                                }
                                                if (contains)
                                                {
                                                    if (ignoredList == null)
                                                        ignoredList = new List<Tuple<string, string, bool>>();

                                                    // Excluded items are set aside and written after the
                                                    // wrapper closes, directly inside the event object.
                                                    ignoredList.Add(item);
                                                    continue;
                                                }
                                            }

                                            // Three special keys are renamed. Any key equal to
                                            // Version or Message in any letter case gets a suffix,
                                            // so "message" becomes "message(Field)" and does not
                                            // duplicate the Version or Message fields this method
                                            // writes itself.
                                            switch (item.Item1)
                                            {
                                                case "✹Method": key = "MethodName"; break;
                                                case "✹File": key = "SourceFile"; break;
                                                case "✹Line": key = "LineNumber"; break;
                                                default:
                                                    switch (item.Item1.ToUpperInvariant())
                                                    {
                                                        case "VERSION":
                                                        case "MESSAGE":
                                                            key = item.Item1 + "(Field)"; // avoid std Splunk Event field collisions
                                                            break;
                                                        default:
                                                            key = item.Item1;
                                                            break;
                                                    }
                                                    break;
                                            }

                                            //
                                            // Write key portion
                                            //
                                            if (needsComma == true)
                                            {
                                                sb.Append('"');
                                                needsComma = false;
                                            }
                                            else
                                            {
                                                sb.Append(",\"");
                                            }

                                            // Keys are escaped for a JSON string; values are
                                            // escaped below unless they are embedded as raw JSON.
                                            sb.Append(HttpUtility.JavaScriptStringEncode(key));

                                            //
                                            // Write value portion
                                            //
                                            string encodedValue = "";
                                            // Null or empty values are written as an empty string,
                                            // as in "k":"".
                                            if (string.IsNullOrEmpty(item.Item2))
                                            {
                                                sb.Append("\":\"\"");
                                            }
                                            else if (item.Item3 && item.Item2.StartsWith("{", StringComparison.Ordinal) && item.Item2.EndsWith("}", StringComparison.Ordinal))
                                            {
                                                // When the flag is set and the value starts with '{'
                                                // and ends with '}', the value is inserted without
                                                // quoting or escaping.
                                                sb.Append("\":");
                                                encodedValue = item.Item2;
                                                sb.Append(encodedValue);
                                            }
                                            else
                                            {
                                                sb.Append("\":\"");
                                                encodedValue = HttpUtility.JavaScriptStringEncode(item.Item2);
                                                sb.Append(encodedValue);
                                                sb.Append('"');
                                            }
                                        }
                                    }

                                    //
                                    // NOTE: This (closing brace) occurs when PropertiesWrapper == null to be consistent with Logmon--trace payload is detached from the version property.
                                    //
                                    if (m_propertiesWrapper != null)
                                    {
                                        // Closes the wrapper object; if no properties were written
                                        // it yields an empty object {}.
                                        sb.Append("}");
                                    }

                                    //
                                    // Add in any exceptions to the parent (event) JSON element.
                                    //
                                    if (ignoredList != null)
                                    {
                                        // Excluded items keep their raw key, without the renaming
                                        // above, and each takes a leading comma because Version or
                                        // the wrapper object always comes before them.
                                        foreach (var item in ignoredList)
                                        {
                                            //
                                            // Write key portion
                                            //
                                            sb.Append(",\"");    // needs comma
                                            sb.Append(HttpUtility.JavaScriptStringEncode(item.Item1));

                                            //
                                            // Write value portion
                                            //
                                            string encodedValue = "";
                                            if (string.IsNullOrEmpty(item.Item2))
                                            {
                                                sb.Append("\":\"\"");
                                            }
                                            else if (item.Item3 && item.Item2.StartsWith("{", StringComparison.Ordinal) && item.Item2.EndsWith("}", StringComparison.Ordinal))
                                            {
                                                sb.Append("\":");
                                                encodedValue = item.Item2;
                                                sb.Append(encodedValue);
                                            }
                                            else
                                            {
                                                sb.Append("\":\"");
                                                encodedValue = HttpUtility.JavaScriptStringEncode(item.Item2);
                                                sb.Append(encodedValue);
                                                sb.Append('"');
                                            }
                                        }
                                    }

                                    // The message goes last in the event object under "Message";
                                    // an empty message leaves the field out.
                                    if (!string.IsNullOrEmpty(splunkTrace.Message))
                                    {
                                        sb.Append(",\"Message\":\"");
                                        sb.Append(HttpUtility.JavaScriptStringEncode(splunkTrace.Message));
                                        sb.Append('"');
                                    }

                                    // Closes the event object and the outer record. Records are
                                    // concatenated with no separator, as in {...}{...}, so a whole
                                    // batch becomes one HTTP body or one file line.
                                    sb.Append("}}");

                                    // Stops at exactly m_maxEventsPerBatch events; reaching the
                                    // limit also makes the enclosing do-while run again.
                                    if (++batch >= m_maxEventsPerBatch)
                                        break;

                                    // An empty queue ends the batch early with fewer events, so
                                    // the do-while ends after this pass.
                                    if (!m_queue.TryDequeue(out splunkTrace))
                                        break;
                                }
                            }

                            // Nothing was dequeued and nothing is left over, so this pass only
                            // continues an open backlog upload before leaving the batch loop.
                            if (sb.Length == 0)
                            {
                                // get rolled over logs.
                                //
                                if (m_backlogReader != null)
                                {
                                    try
                                    {
                                        UploadBacklog();
                                    }
                                    catch (Exception ex)
                                    {
                                        try { m_traceModule.TraceWarning(new TC(), "SplunkSender.WorkerThread - Error: {0}", ex); }
                                        catch { }
                                    }
                                }

                                break;
                            }

                            // Folder mode does not post: each batch goes to the log file and, when
                            // the batch is full, the loop moves on to the next batch.
                            if (this.m_outputFile != null)
                            {
                                logProvider.WriteBatch(sb, m_traceModule);

                                // continue in a do-while jumps to the condition, which is true
                                // here, so another batch is read.
                                if (batch >= m_maxEventsPerBatch)
                                    continue;

                                break;
                            }

                            HttpResponseMessage response = null;
                            try
                            {
                                // No backlog file is open, so this is the healthy HTTP path.
                                if (logProvider == null)
                                {
                                    // Post throws for failure statuses other than 400; when it
                                    // does, sb is not cleared, so the batch stays for the failure
                                    // path below.
                                    response = Post(sb.ToString());
                                    sb.Length = 0;

                                    // If we have a backlog, send it before sending new events
                                    // 
                                    if (m_backlogReader != null)
                                    {
                                        // After a successful post, any partly uploaded backlog
                                        // file is continued. Its errors are caught here and only
                                        // produce a warning, so they do not reach the outer catch
                                        // and put the live path into backoff.
                                        try
                                        {
                                            UploadBacklog();
                                        }
                                        catch (Exception ex)
                                        {
                                            try { m_traceModule.TraceWarning(new TC(), "SplunkSender.WorkerThread - Error: {0}", ex); }
                                            catch { }
                                        }
                                    }

                                }
                                else
                                {
                                    // if we are in a bad state inside the backout window, then keep writing to the backlog file until everything looks fine.
                                    //
                                    if (stopwatch.ElapsedMilliseconds >= backoutInterval)
                                    {
                                        // Everything is cool if we are here!
                                        // 

                                        response = Post(sb.ToString());
                                        // Reached once the backoff window has elapsed; a
                                        // successful post here ends backoff.
                                        sb.Length = 0;

                                        try { m_traceModule.TraceInformation(new TC(), "SplunkSender.WorkerThread - Splunk backend connectivity recovered"); }
                                        catch { }

                                        // Back to healthy: the next failure starts a new series at
                                        // one second, and waits use the full auto-flush interval
                                        // again.
                                        backoutInterval = 0;
                                        waitTimeout = defaultInterval;

                                        // If we have a backlog, close out so we do not delete it
                                        // 
                                        try
                                        {
                                            // The backlog provider is disposed and cleared before
                                            // the replay, so later batches are posted directly
                                            // instead of being written to the backlog.
                                            if (logProvider != null)
                                            {
                                                try
                                                {
                                                    logProvider.Dispose();
                                                }
                                                catch { }
                                                finally
                                                {
                                                    logProvider = null;
                                                }
                                            }

                                            // isRecovery makes UploadBacklog return a line it
                                            // failed to post. That line is appended to sb so it
                                            // goes out with the next batch instead of being
                                            // retried from the file.
                                            string remnantEvents = UploadBacklog(isRecovery: true);
                                            if (remnantEvents != null)
                                            {
                                                sb.Append(remnantEvents);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            try { m_traceModule.TraceWarning(new TC(), "SplunkSender.WorkerThread - Error: {0}", ex); }
                                            catch { }
                                        }
                                    }
                                    else
                                    {
                                        //
                                        // We don't want to wait out that window, so keep writing while we ride out our inner window!
                                        //
                                        logProvider.WriteBatch(sb, m_traceModule);
                                    }
                                }
                            }
                            catch (TaskCanceledException) when (m_thread == null)
                            {
                                // The filter matters here: HttpClient's timeout also raises
                                // TaskCanceledException. It is treated as an exit only when
                                // m_thread is null; otherwise the next catch handles it as a send
                                // failure.
                                break;
                            }
                            catch (Exception ex)
                            {
                                if (m_thread == null)  // we are going down?
                                    break;

                                // First failure of a series: trace once with the uptime, open a
                                // backlog file and retry after one second.
                                if (backoutInterval == 0)
                                {
                                    try { m_traceModule.TraceError(new TC(), "SplunkSender.WorkerThread - Failed sending to Splunk (uptime: {0}). Error: {1}", stopwatch.Elapsed, ex); }
                                    catch { }

                                    // Starting new message backlog series
                                    //
                                    try
                                    {
                                        stopwatch.Restart();

                                        // With the default 30-second interval, waitTimeout becomes
                                        // 1000 ms. With InfiniteTimeSpan, defaultInterval is -1,
                                        // so Math.Min yields -1 and waits stay unbounded.
                                        backoutInterval = 1000; // wait 1 sec before doing up interval phase
                                        waitTimeout = Math.Min(defaultInterval, backoutInterval);

                                        try { m_traceModule.TraceInformation(new TC(), "SplunkSender.WorkerThread - backoutInterval = 1 second"); }
                                        catch { }

                                        // If the backlog file cannot be created, logProvider stays
                                        // null and the next pass takes the healthy path and posts
                                        // again.
                                        logProvider = CreateBacklogFile();
                                    }
                                    catch (Exception backlogEx)
                                    {
                                        try { m_traceModule.TraceWarning(new TC(), "SplunkSender.WorkerThread - Error: {0}", backlogEx); }
                                        catch { }
                                    }
                                }
                                else
                                {
                                    // in messaging backlog series already so keep logging and delay exponentially.
                                    //
                                    try { m_traceModule.TraceError(new TC(), "SplunkSender.WorkerThread - Failed sending to Splunk. Error: {0}", ex); }
                                    catch { }

                                    // Doubles the window on each failure, up to 256 seconds: 1, 2,
                                    // 4, up to 128, then 256 seconds, after which it stays at 256.
                                    // The stopwatch restarts so the window counts from this
                                    // failure.
                                    if (backoutInterval < 256 * 1000)
                                    {
                                        stopwatch.Restart();
                                        backoutInterval = backoutInterval * 2;
                                        // Waits never exceed defaultInterval, so once the window
                                        // grows past 30 seconds (the default) the worker still
                                        // wakes every 30 seconds and writes to the backlog in
                                        // between.
                                        waitTimeout = Math.Min(defaultInterval, backoutInterval);
                                    }
                                    else
                                    {
                                        stopwatch.Restart();
                                        waitTimeout = Math.Min(defaultInterval, backoutInterval);
                                    }

                                    try { m_traceModule.TraceInformation(new TC(), "SplunkSender.WorkerThread - backoutInterval = {0} seconds", (backoutInterval / 1000)); }
                                    catch { }
                                }
                            }
                            finally
                            {
                                // Responses are disposed here, whether the post succeeded or Post
                                // returned a 400 response.
                                if (response != null)
                                {
                                    response.Dispose();
                                }
                            }
                        } while (batch >= m_maxEventsPerBatch);

                        DateTime timeStampNow = DateTime.UtcNow;
                        if (timeStampNow >= nextEquilibriumLogTime)
                        {
                            // Moves nextEquilibriumLogTime forward one minute for each elapsed
                            // minute boundary. If 2.5 minutes have passed since it was due, the
                            // inner loop records the current average twice for the silent minutes,
                            // then the real count is recorded, giving three samples.
                            nextEquilibriumLogTime += equilibriumLogInterval;

                            while (timeStampNow >= nextEquilibriumLogTime)
                            {
                                m_skippedByThrottling.Record(m_skippedByThrottling.Average);

                                nextEquilibriumLogTime += equilibriumLogInterval;
                            }

                            // Reads and resets the counter atomically, so drops from concurrent
                            // Send calls are not lost between the read and the reset.
                            m_skippedByThrottling.Record(Interlocked.Exchange(ref m_skippedByThrottlingCount, 0));

                            // With 60 one-minute samples the average covers about the last hour;
                            // before 60 samples exist, it divides by the number recorded so far.
                            int skippedByThrottlingSample = m_skippedByThrottling.Average;

                            if (skippedByThrottlingSample > 0)
                            {
                                m_traceModule.TraceInformation(new TC() { { "*Event", "SplunkThrottling" }, { "EventName", "SplunkThrottling" } }, "Average Splunk destined records skipped by throttling in the last hour: {0}", skippedByThrottlingSample);
                            }
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // Cancellation outside shutdown is swallowed and the loop continues.
                        if (m_thread == null)  // we are going down?
                            break;
                    }
                    catch (Exception ex)
                    {
                        // Any other error is traced and the loop keeps running; the current
                        // content of sb stays for the next pass.
                        try
                        {
                            m_traceModule.TraceError(new TC(), "SplunkSender.WorkerThread - Error: {0}", ex);
                            InMemoryTracing.Flush();
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    m_traceModule.TraceError(new TC(), "SplunkSender.WorkerThread - Error: {0}", ex);
                    InMemoryTracing.Flush();
                }
                catch { }
            }
            finally
            {
                try { m_traceModule.TraceExit(new TC(), "SplunkSender.WorkerThread"); }
                catch { }

                try
                {
                    // On exit, any leftover batch is written to the open log or backlog file
                    // before the file is closed, so events held in sb are not simply discarded
                    // when shutdown happens during backoff.
                    if (logProvider != null)
                    {
                        if (sb.Length > 0)
                        {
                            logProvider.WriteBatch(sb, m_traceModule);
                        }

                        logProvider.Dispose();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Send a HTTP request.
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private HttpResponseMessage Post(string content)
        {
            // Builds a UTF-8 application/json body from the concatenated records. The content is
            // disposed here, but the response is returned for the caller to dispose.
            using (HttpContent httpContent = new StringContent(content, Encoding.UTF8, SplunkSender.c_httpContentTypeMedia))
            {
                // Blocks the worker on the async call; the cancellation token lets
                // StopWorkerThread abort a request in progress.
                HttpResponseMessage responseMessage = m_httpClient.PostAsync(m_httpEventCollectorUri, httpContent, m_cancellationTokenSource.Token).ConfigureAwait(false).GetAwaiter().GetResult();

                if (!responseMessage.IsSuccessStatusCode)
                {
                    // A 400 response is traced and returned as if handled: the batch is not
                    // retried or backlogged, and UploadBacklog moves past such a line.
                    if (responseMessage.StatusCode == HttpStatusCode.BadRequest)
                    {
                        //  Bad Request
                        //  [StatusCode=400]
                        m_traceModule.TraceError(new TC(), "SplunkSender.Post - Error: [StatusCode={0}]", responseMessage.StatusCode);
                    }
                    else
                    {
                        // Any other failure status throws. WorkerThread treats this like a
                        // connection failure, and UploadBacklog treats it as a failed line.
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "[StatusCode={0}]", responseMessage.StatusCode));
                    }
                }

                return responseMessage;
            }
        }

        /// <summary>
        /// Workspace-cloud worker. It formats each event as one text line in a "current_" file in
        /// the output folder. After the file has been open for AutoFlushInterval, the worker closes
        /// it and renames it to a timestamped name. It makes no HTTP requests and uses no backlog.
        /// </summary>
        private void WorkerThreadCC()
        {
            // Prunes old backlog files even though this mode writes none; the method catches its
            // own errors.
            DeleteOldSplunkBacklogFiles();

            try
            {
                try { m_traceModule.TraceEntry(new TC(), "SplunkSender.WorkerThreadCC"); }
                catch { }

                string nameWithoutExt = Path.GetFileNameWithoutExtension(m_outputFile);
                string ext = Path.GetExtension(m_outputFile);
                // An output name without an extension gets ".log".
                if (string.IsNullOrWhiteSpace(ext))
                    ext = ".log";
                string folder = Path.GetDirectoryName(m_outputFile);

                Directory.CreateDirectory(folder);

                // For an output file "x.txt", the active file is "current_x.txt" in the same
                // folder. The separator here is a literal backslash, not
                // Path.DirectorySeparatorChar.
                string tempLogFilePathName = folder + "\\current_" + nameWithoutExt + ext;

                // Measures how long the current file has been open; it is restarted when a new
                // file is created.
                Stopwatch stopwatch = Stopwatch.StartNew();

                ISplunkTrace splunkTrace;
                StreamWriter streamWriter = null;
                try
                {
                    do
                    {
                        try
                        {
                            // Unlike WorkerThread, this reads AutoFlushInterval on every pass, so
                            // changes take effect at the next wait.
                            m_event.WaitOne(this.AutoFlushInterval);

                            Task.Delay(SplunkSender.DefaultBacklogTrailCount, this.m_cancellationTokenSource.Token).ConfigureAwait(false).GetAwaiter().GetResult();

                            // The file is opened only when there is at least one event, so idle
                            // periods create no empty files.
                            if (m_queue.TryDequeue(out splunkTrace))
                            {
                                if (streamWriter == null)
                                {
                                    stopwatch.Restart();

                                    // Opened in append mode with FileShare.None and a one-byte
                                    // FileStream buffer, so StreamWriter's own buffer decides when
                                    // bytes reach the file. An existing current_ file is appended
                                    // to.
                                    streamWriter = new StreamWriter(new FileStream(tempLogFilePathName, FileMode.Append, FileAccess.Write, FileShare.None, 1, FileOptions.SequentialScan), Encoding.UTF8);
                                }

                                // Counts from 1 and stops when it equals m_maxEventsPerBatch, so
                                // one wake writes at most that many lines (100000 by default in
                                // this mode).
                                int batch = 1;
                                while (true)
                                {

                                    streamWriter.Write("TimeStamp=");
                                    // Timestamp in round-trip ("o") ISO 8601 form, after
                                    // conversion to UTC.
                                    streamWriter.Write(splunkTrace.Time.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
                                    // Each line has markers and X-prefixed fields in this order:
                                    // TimeStamp, XSource, XSourceType, XHost, an optional XIndex,
                                    // then XEvent with a JSON object, then the end marker.
                                    streamWriter.Write(" %#Metadataitem#%XSource=");
                                    streamWriter.Write(splunkTrace.Source ?? "Unspecified");
                                    streamWriter.Write(" XSourceType=");
                                    streamWriter.Write(splunkTrace.SourceType ?? m_sourceType ?? SplunkSender.DefaultSourceType);
                                    streamWriter.Write(" XHost=");
                                    streamWriter.Write(Environment.MachineName);
                                    if (m_splunkIndex != null)
                                    {
                                        streamWriter.Write(" XIndex=");
                                        streamWriter.Write(m_splunkIndex);
                                    }
                                    // Each value's closing quote is left for whatever follows it.
                                    // So Version "1.0" with one pair a=b and no message yields
                                    // {"Version":"1.0","a":"b"}.
                                    streamWriter.Write(" XEvent={\"Version\":\"");
                                    streamWriter.Write(splunkTrace.Version ?? m_version ?? SplunkSender.DefaultVersion);

                                    TC tc = splunkTrace.TraceContext;
                                    if (tc != null)
                                    {
                                        foreach (KeyValuePair<string, string> kv in tc)
                                        {
                                            if (kv.Key == "EdgeServerId" || kv.Key == "CustomerId")
                                                continue;   // ignore edge-server-id and customer-id

                                            string key;
                                            switch (kv.Key)
                                            {
                                                case "✹Method": key = "MethodName"; break;
                                                case "✹File": key = "SourceFile"; break;
                                                case "✹Line": key = "LineNumber"; break;
                                                default:
                                                    switch (kv.Key.ToUpperInvariant())
                                                    {
                                                        case "VERSION":
                                                        case "MESSAGE":
                                                            key = kv.Key + "(Field)"; // avoid std Splunk Event field collisions
                                                            break;
                                                        default:
                                                            key = kv.Key;
                                                            break;
                                                    }
                                                    break;
                                            }

                                            streamWriter.Write("\",\"");
                                            streamWriter.Write(HttpUtility.JavaScriptStringEncode(key));
                                            streamWriter.Write("\":\"");
                                            // An empty value leaves "k":" open; the next separator
                                            // or the final quote closes it, giving "k":"".
                                            if (!string.IsNullOrEmpty(kv.Value))
                                            {
                                                streamWriter.Write(HttpUtility.JavaScriptStringEncode(kv.Value));
                                            }
                                        }
                                    }

                                    if (!string.IsNullOrEmpty(splunkTrace.Message))
                                    {
                                        streamWriter.Write("\",\"Message\":\"");
                                        streamWriter.Write(HttpUtility.JavaScriptStringEncode(splunkTrace.Message));
                                        streamWriter.Write("\"");
                                    }
                                    else
                                    {
                                        streamWriter.Write("\"");
                                    }

                                    // WriteLine ends the event's line, so each file line holds
                                    // exactly one event.
                                    streamWriter.WriteLine("}%#End#%");

                                    if (batch == m_maxEventsPerBatch)
                                        break;

                                    batch++;

                                    if (!m_queue.TryDequeue(out splunkTrace))
                                        break;
                                }
                            }

                            // Rotation is checked only when the worker wakes, so a file is closed
                            // at the first wake after it has been open for at least
                            // AutoFlushInterval.
                            if (streamWriter != null && stopwatch.Elapsed >= this.AutoFlushInterval)
                            {
                                try
                                {
                                    streamWriter.Dispose();
                                }
                                finally
                                {
                                    streamWriter = null;
                                }

                                Task.Delay(990, this.m_cancellationTokenSource.Token).ConfigureAwait(false).GetAwaiter().GetResult();    // needed to avoid same time stamp

                                // The rotated name is the base name, then a dot-separated local
                                // date and time to the second, then the extension.
                                File.Move(tempLogFilePathName, Path.Combine(folder, nameWithoutExt + DateTime.Now.ToString(".yyyy-MM-dd.HH.mm.ss", CultureInfo.InvariantCulture) + ext));
                            }
                        }
                        catch (TaskCanceledException)
                        {
                            // Cancellation comes only from StopWorkerThread, so it ends the loop.
                            break;
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                m_traceModule.TraceError(new TC(), "SplunkSender.WorkerThreadCC - Error: {0}", ex);
                                InMemoryTracing.Flush();
                            }
                            catch { }
                        }
                    } while (m_thread != null);
                }
                finally
                {
                    // Closes any open file on every exit path from the loop before the final
                    // rename is attempted.
                    if (streamWriter != null)
                    {
                        streamWriter.Dispose();

                        Task.Delay(1000, this.m_cancellationTokenSource.Token).ConfigureAwait(false).GetAwaiter().GetResult();    // needed to avoid same time stamp

                        File.Move(tempLogFilePathName, Path.Combine(folder, nameWithoutExt + DateTime.Now.ToString(".yyyy-MM-dd.HH.mm.ss", CultureInfo.InvariantCulture) + ext));
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    m_traceModule.TraceError(new TC(), "SplunkSender.WorkerThreadCC - Error: {0}", ex);
                    InMemoryTracing.Flush();
                }
                catch { }
            }
            finally
            {
                try { m_traceModule.TraceExit(new TC(), "SplunkSender.WorkerThreadCC"); }
                catch { }
            }
        }

        /// <summary>
        /// Deletes every *.SplunkBacklog file anywhere under the temp folder, including subfolders
        /// and files written by other senders, whose last write is more than 60 days old. Failures
        /// for single files and for the whole scan are swallowed.
        /// </summary>
        private void DeleteOldSplunkBacklogFiles()
        {
            try
            {
                DateTime utcNow = DateTime.UtcNow;
                TimeSpan oldestBacklog = TimeSpan.FromDays(60);

                foreach (string filePath in Directory.EnumerateFiles(Path.GetTempPath(), "*.SplunkBacklog", SearchOption.AllDirectories))
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    if ((utcNow - fileInfo.LastWriteTimeUtc) > oldestBacklog)
                    {
                        try { m_traceModule.TraceInformation(new TC(), "SplunkSender.WorkerThreadCC - Delete: \"{0}\"", filePath); }
                        catch { }
                        try { fileInfo.Delete(); }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Called once from each constructor. The event is created before the thread starts because
        /// both workers wait on it.
        /// </summary>
        private void StartWorkerThread(ThreadStart threadStart)
        {
            m_event = new AutoResetEvent(false);

            m_thread = new Thread(threadStart);
            m_thread.Name = "WorkerThread";
            m_thread.IsBackground = true;    // All SplunkSender threads are background threads and therefore don't prevent the process from terminating once the main thread is ended.
            // StopWorkerThread raises the priority to Normal before joining.
            m_thread.Priority = ThreadPriority.Lowest;
            m_thread.Start();
        }

        /// <summary>
        /// Shutdown order: clear m_thread so the loops stop, cancel pending requests and delays,
        /// wake the worker, wait up to 10 seconds, then dispose the event.
        /// </summary>
        private void StopWorkerThread()
        {
            if (m_thread == null)
                return;

            try
            {
                // Atomically takes the thread reference and publishes null, which both workers and
                // UploadBacklog check before continuing.
                Thread thread = Interlocked.Exchange(ref m_thread, null);

                if (m_cancellationTokenSource != null)
                {
                    m_cancellationTokenSource.Cancel();
                }

                thread.Priority = ThreadPriority.Normal;
                m_event.Set();
                // The join is bounded: if the worker has not exited within 10 seconds, shutdown
                // continues and the event is disposed while the worker may still be running.
                thread.Join(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                try
                {
                    m_traceModule.TraceError(new TC(), "SplunkSender.StopWorkerThread - Error: {0}", ex);
                    InMemoryTracing.Flush();
                }
                catch { }
            }

            try
            {
                // m_event is cleared before it is disposed.
                AutoResetEvent event_ = m_event;
                m_event = null;
                event_.Dispose();
            }
            catch (Exception ex)
            {
                try
                {
                    m_traceModule.TraceError(new TC(), "SplunkSender.StopWorkerThread - Error: {0}", ex);
                    InMemoryTracing.Flush();
                }
                catch { }
            }
        }

        private string GetBacklogFileGuid()
        {
            // Builds the backlog base name from the entry assembly's path, the index, SourceType
            // and the collector URI. CreateBacklogFile and EnumerateBacklogFiles both call this,
            // so if any of these values changes between a failure and the replay, the replay looks
            // for different files.
            return Rfc4122.GenerateGuidFromName(Assembly.GetEntryAssembly()?.Location + ":" + m_splunkIndex + ":" + this.SourceType + ":" + m_httpEventCollectorUri).ToString();
        }

        private SplunkBacklogProvider CreateBacklogFile()
        {
            string baseName = GetBacklogFileGuid();
            // Backlog files live directly in the temp folder under the GUID name with the
            // .SplunkBacklog extension, which DeleteOldSplunkBacklogFiles also matches.
            string baseFileName = Path.Combine(Path.GetTempPath(), baseName + ".SplunkBacklog");

            try { m_traceModule.TraceInformation(new TC(), "SplunkSender.CreateBacklogFile - BaseFileName: \"{0}\"", baseFileName); }
            catch { }

            return SplunkBacklogProvider.Create(baseName, baseFileName, processSafe: false, sizeLimit: DefaultBacklogTrailCount, trailCount: BacklogTrailCount, appendMode: true);
        }

        private IEnumerable<string> EnumerateBacklogFiles()
        {
            // Matches only names with a date-and-time-shaped segment between the GUID and the
            // extension, not the bare base file, and only in the top folder.
            return Directory.EnumerateFiles(Path.GetTempPath(), GetBacklogFileGuid() + ".????-??-??.??.??.*.SplunkBacklog", SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Reads a backlog file one line, meaning one batch, at a time and records in the file how
        /// far it got, so a later reader on the same file can resume at the saved line.
        /// </summary>
        private sealed class BacklogReader : IDisposable
        {
            /// <summary>
            /// Marks the start and end of the saved byte position at the head of the file.
            /// </summary>
            private const string HeaderDelimiter = "✹";
            /// <summary>
            /// When no position is saved, reading starts right after the three-byte UTF-8 byte
            /// order mark.
            /// </summary>
            private const long DefaultStreamPos = BomLen;
            private const int BomLen = 3;

            private readonly string m_pathname;
            private FileStream m_stream;
            /// <summary>
            /// File offset just past the last line returned by ReadLine; WriteNextPos stores it.
            /// </summary>
            private long m_bytePos;
            /// <summary>
            /// A stateful decoder carries an incomplete multi-byte sequence from one read over to
            /// the next.
            /// </summary>
            private readonly Decoder m_decoder = Encoding.UTF8.GetDecoder();
            private readonly byte[] m_byteBuffer;
            private readonly char[] m_charBuffer;
            /// <summary>
            /// m_charPos up to m_charLen is the decoded part of m_charBuffer that has not been
            /// consumed yet.
            /// </summary>
            private int m_charPos;
            private int m_charLen;

            public BacklogReader(string pathname)
            {
                m_byteBuffer = new byte[16384];
#pragma warning disable SA1131 // Use readable conditions
                // Sized with GetMaxCharCount for a full 16384-byte buffer.
                m_charBuffer = new char[Encoding.UTF8.GetMaxCharCount(m_byteBuffer.Length)];
#pragma warning restore SA1131 // Use readable conditions
                m_pathname = pathname;

                // Opened read-write because WriteNextPos rewrites the head of the file, and with
                // FileShare.None so no other handle can open the file during the replay.
                m_stream = new FileStream(m_pathname, FileMode.Open, FileAccess.ReadWrite, FileShare.None, m_byteBuffer.Length, FileOptions.None);
                // Seeks to the saved position before the first ReadLine.
                ReadNextPos();
            }

            public string PathName => m_pathname;

            /// <summary>
            /// Reads a fixed 25-byte prefix after the BOM. If it begins with the delimiter and
            /// contains a second one, the digits between them are the offset to resume from, so a
            /// header holding 5000 resumes at byte 5000. Otherwise reading starts at byte 3.
            /// </summary>
            private void ReadNextPos()
            {
                long CurrentStreamPos = DefaultStreamPos;
                m_stream.Position = CurrentStreamPos;

                string header = string.Empty;
                byte[] headerData = new byte[16 + 2 + 3 + 4];
                m_stream.Read(headerData, 0, headerData.Length);
                header = Encoding.UTF8.GetString(headerData);

                if (header.StartsWith(HeaderDelimiter, StringComparison.Ordinal))    // pos in header?
                {
                    int posEnd = header.IndexOf(HeaderDelimiter, 1, StringComparison.Ordinal);
                    if (posEnd > 0)
                    {
                        CurrentStreamPos = Convert.ToInt64(header.Substring(1, posEnd - 1), CultureInfo.InvariantCulture);
                    }
                }

                m_stream.Position = CurrentStreamPos;
            }

            /// <summary>
            /// Writes the delimited m_bytePos over the bytes that follow the BOM, then restores the
            /// stream position so reading continues where it was. Called after each line is
            /// uploaded, and in recovery after a failed line is handed back.
            /// </summary>
            public void WriteNextPos()
            {
                long nextStreamPos = m_stream.Position;

                byte[] headerData = Encoding.UTF8.GetBytes(HeaderDelimiter + m_bytePos + HeaderDelimiter);
                m_stream.Position = DefaultStreamPos;
                m_stream.Write(headerData, 0, headerData.Length);
                m_stream.Position = nextStreamPos;
            }

            /// <summary>
            /// Returns the next line without its terminator, accepting carriage return, line feed
            /// or both together; returns null at end of file. A final line without a terminator is
            /// still returned.
            /// </summary>
            public string ReadLine()
            {
                if (m_charPos == m_charLen && ReadBuffer() == 0)
                    return null;

#pragma warning disable SA1131 // Use readable conditions
                StringBuilder sb = null;
#pragma warning restore SA1131 // Use readable conditions
                do
                {
                    int i = m_charPos;
                    do
                    {
                        char ch = m_charBuffer[i];
                        if (ch == '\r' || ch == '\n')
                        {
                            string s = sb != null ? (sb.Append(m_charBuffer, m_charPos, i - m_charPos).ToString()) : (new string(m_charBuffer, m_charPos, i - m_charPos));

                            // m_bytePos holds the offset where this buffer began plus the bytes
                            // already consumed from it; adding this line's byte length gives the
                            // offset of the terminator. For "ab" followed by carriage return and
                            // line feed at offset 3, this gives 5, and the two terminator bytes
                            // raise it to 7.
                            m_bytePos += Encoding.UTF8.GetByteCount(m_charBuffer, m_charPos, i - m_charPos); // encode stop pos.
                            m_charPos = i + 1;
                            // A carriage return followed by a line feed is consumed as one
                            // terminator; the check may read the next buffer to see the following
                            // character.
                            if (ch == '\r' && (m_charPos < m_charLen || ReadBuffer() > 0))
                            {
                                if (m_charBuffer[m_charPos] == '\n')
                                {
                                    m_bytePos++;
                                    m_charPos++;
                                }
                            }

                            m_bytePos++;

                            return s;
                        }

                        i++;
                    }
                    while (i < m_charLen);

                    // No terminator in the rest of this buffer, so the partial line is kept in sb
                    // and more is decoded; if the file ends, the partial line is returned as the
                    // last line.
                    i = m_charLen - m_charPos;
                    if (sb == null)
                        sb = new StringBuilder(i + 80);
                    sb.Append(m_charBuffer, m_charPos, i);
                }
                while (ReadBuffer() > 0);

                return sb.ToString();
            }

            /// <summary>
            /// Refills the char buffer from the current stream position and resets m_bytePos to
            /// that position; returns 0 only at end of file.
            /// </summary>
            private int ReadBuffer()
            {
                m_bytePos = m_stream.Position;
                int n = 0;
                m_charPos = m_charLen = 0;
                // Repeats while decoding produced no characters, which can happen when a read ends
                // inside a multi-byte sequence.
                do
                {
                    n = m_stream.Read(m_byteBuffer, 0, m_byteBuffer.Length);
                    if (n == 0)
                        return (0);

                    m_charLen += m_decoder.GetChars(m_byteBuffer, 0, n, m_charBuffer, m_charLen);
                }
                while (m_charLen == 0);
                return m_charLen;
            }

            public void Dispose()
            {
                if (m_stream != null)
                {
                    try
                    {
                        m_stream.Dispose();
                    }
                    finally
                    {
                        m_stream = null;
                    }
                }
            }
        }

        /// <summary>
        /// Wraps LogFileProvider for the worker's batch files, adding WriteBatch.
        /// </summary>
        private class SplunkBacklogProvider : LogFileProvider
        {
            public static SplunkBacklogProvider Create(string name, string baseFileName = null, bool? appendMode = default(bool?), int? sizeLimit = default(int?), int? trailCount = default(int?), bool? processSafe = default(bool?))
            {
                return Create<SplunkBacklogProvider>(() => new SplunkBacklogProvider(name), name, baseFileName, appendMode, sizeLimit, trailCount, processSafe);
            }

            public SplunkBacklogProvider(string name)
                : base(name)
            {
            }

            /// <summary>
            /// Appends a newline so each batch becomes one line, which is the unit BacklogReader
            /// reads and UploadBacklog posts. sb is cleared in finally, so after a failed write the
            /// batch is no longer in memory and only a warning records it.
            /// </summary>
            public void WriteBatch(StringBuilder sb, TraceModule traceModule)
            {
                try
                {
                    base.WriteFile(sb.AppendLine().ToString());
                }
                catch (Exception ex)
                {
                    try { traceModule.TraceWarning(new TC(), "SplunkBacklogProvider.WriteLine - Error: {0}", ex); }
                    catch { }
                }
                finally
                {
                    sb.Length = 0;
                }
            }

            protected internal override string DefaultFileExtension
            {
                // The same extension that DeleteOldSplunkBacklogFiles and EnumerateBacklogFiles
                // search for.
                get { return ".SplunkBacklog"; }
            }
        }

        public bool IsDisposed => m_isDisposed;

        /// <summary>
        /// Releases one reference. Only the call that brings the count to 0 removes the instance
        /// from the registry and stops the worker.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Decrement(ref m_refCount) == 0)
            {
                try
                {
                    lock (s_instances)
                    {
                        // Finds the registry entry that points to this instance; if none does, it
                        // falls back to a key rebuilt from the stored fields.
                        string key = s_instances.FirstOrDefault(kv => ReferenceEquals(kv.Value.Target, this)).Key ?? (m_outputFile != null ? (m_splunkIndex + ":" + m_outputFile) : (m_splunkIndex + ":" + m_httpEventCollectorUri));
                        s_instances.Remove(key);
                        // Stopping happens under the registry lock, so a concurrent GetInstance
                        // for the same key waits until this sender is gone and then creates a new
                        // one.
                        Dispose(isDisposing: true);
                    }
                }
                finally
                {
                    // The finalizer is suppressed only on the final release.
                    GC.SuppressFinalize(this);
                }
            }
        }

        ~SplunkSender()
        {
            // Dispose(false) returns at once, so finalization does not stop the thread or free the
            // client.
            Dispose(isDisposing: false);
        }

        /// <summary>
        /// Each step is wrapped separately so that a failure in one does not prevent the others.
        /// The worker is stopped first because it uses the HTTP client, the token source and the
        /// backlog reader.
        /// </summary>
        private void Dispose(bool isDisposing)
        {
            if (!isDisposing)
                return;

            try { StopWorkerThread(); }
            catch (Exception ex)
            {
                try
                {
                    m_traceModule.TraceError(new TC(), "SplunkSender.WorkerThread - Error: {0}", ex);
                    InMemoryTracing.Flush();
                }
                catch { }
            }
            try { DisposeHttpClient(); }
            catch (Exception ex)
            {
                try
                {
                    m_traceModule.TraceError(new TC(), "SplunkSender.WorkerThread - Error: {0}", ex);
                    InMemoryTracing.Flush();
                }
                catch { }
            }
            try { DisposeCancellationTokenSource(); }
            catch (Exception ex)
            {
                try
                {
                    m_traceModule.TraceError(new TC(), "SplunkSender.WorkerThread - Error: {0}", ex);
                    InMemoryTracing.Flush();
                }
                catch { }
            }
            try { DisposeBacklogReader(); }
            catch (Exception ex)
            {
                try
                {
                    m_traceModule.TraceError(new TC(), "SplunkSender.WorkerThread - Error: {0}", ex);
                    InMemoryTracing.Flush();
                }
                catch { }
            }
            // Set even if some of the steps above failed.
            m_isDisposed = true;
        }

        private void DisposeHttpClient()
        {
            if (m_httpClient != null)
            {
                try
                {
                    m_httpClient.Dispose();
                }
                finally
                {
                    m_httpClient = null;
                }
            }
        }

        private void DisposeCancellationTokenSource()
        {
            if (m_cancellationTokenSource != null)
            {
                try
                {
                    m_cancellationTokenSource.Dispose();
                }
                finally
                {
                    m_cancellationTokenSource = null;
                }
            }
        }

        private void DisposeBacklogReader()
        {
            if (m_backlogReader != null)
            {
                try
                {
                    m_backlogReader.Dispose();
                }
                finally
                {
                    m_backlogReader = null;
                }
            }
        }

        /// <summary>
        /// Replays backlog files through Post, one line per request. It opens the first matching
        /// file when none is open and deletes each file once it has been read to the end. It
        /// returns when the sender stops, when no files remain, after a failure, or as soon as
        /// events are queued; the reader stays open so a later call continues in the same file.
        /// </summary>
        private string UploadBacklog(bool isRecovery = false)
        {
            // m_thread is null only after StopWorkerThread, so shutdown interrupts the replay
            // between lines.
            while (m_thread != null)
            {
                if (m_backlogReader == null)
                {
                    // Takes only the first file the enumeration yields; the others are picked up
                    // after it is deleted.
                    foreach (string pathname in EnumerateBacklogFiles())
                    {
                        m_backlogReader = new BacklogReader(pathname);
                        break;
                    }

                    if (m_backlogReader == null)
                        return null;
                }

                string rowLine = m_backlogReader.ReadLine();
                if (rowLine == null)
                {
                    // At end of file, the reader is disposed before the delete because it holds
                    // the file open with FileShare.None; the loop then moves on to the next file.
                    string pathname = m_backlogReader.PathName;

                    // Close backlog file
                    try
                    {
                        DisposeBacklogReader();
                    }
                    catch (Exception ex)
                    {
                        try { m_traceModule.TraceError(new TC(), "SplunkSender.UploadBacklog - Closing backlog file: \"{0}\" to Splunk: {1}", pathname, ex); InMemoryTracing.Flush(); }
                        catch { }
                    }

                    // Delete backlog file
                    try
                    {
                        File.Delete(pathname);
                    }
                    catch (Exception ex)
                    {
                        try { m_traceModule.TraceError(new TC(), "SplunkSender.UploadBacklog - Deleting backlog file: \"{0}\" to Splunk: {1}", pathname, ex); InMemoryTracing.Flush(); }
                        catch { }
                    }

                    continue;
                }

                try
                {
                    // The response is disposed at once; a 400 counts as uploaded, so that line is
                    // passed over instead of retried.
                    using (Post(rowLine))
                    {
                    }

                    // The saved position advances only after a successful post, or in recovery
                    // after a failed line has been handed back.
                    m_backlogReader.WriteNextPos();
                }
                catch (TaskCanceledException)
                {
                    // Cancellation, whether from shutdown or an HTTP timeout, ends the replay
                    // without tracing; the reader stays open.
                    return null;
                }
                catch (Exception ex)
                {
                    try { m_traceModule.TraceError(new TC(), "SplunkSender.UploadBacklog - Error uploading backlog file: \"{0}\" to Splunk: {1}", m_backlogReader.PathName, ex); InMemoryTracing.Flush(); }
                    catch { }

                    // In recovery, WorkerThread has just posted successfully, so a failing line is
                    // marked done here and returned for the caller to resend with its next batch.
                    if (isRecovery)
                    {
                        m_backlogReader.WriteNextPos();
                        return rowLine;
                    }

                    // Outside recovery, the caller keeps its current state and calls again on a
                    // later pass.
                    return null;
                }

                // Live events take priority: the worker is signalled so its next wait returns at
                // once, and the replay resumes on a later call.
                if (m_queue.Count > 0)
                {
                    m_event.Set();
                    return null;
                }
            }

            return null;
        }

        private const string c_httpContentTypeMedia = "application/json";
        /// <summary>
        /// Its Kind is Unspecified; DateTime subtraction ignores Kind, and WorkerThread converts
        /// event times to UTC first.
        /// </summary>
        private static readonly DateTime s_epochOffset = new DateTime(1970, 1, 1);

        private readonly Uri m_httpEventCollectorUri;
        private readonly string m_splunkIndex;

        private readonly string m_outputFile;
        /// <summary>
        /// Null in file mode, and set to null on dispose.
        /// </summary>
        private HttpClient m_httpClient;
        /// <summary>
        /// Stays open across UploadBacklog calls so a partly replayed file continues at the next
        /// line; WorkerThread continues the replay on its own only while this is non-null.
        /// </summary>
        private BacklogReader m_backlogReader;
        /// <summary>
        /// Non-null while the worker should run; the workers and UploadBacklog check it.
        /// </summary>
        private Thread m_thread;
        private AutoResetEvent m_event;
        /// <summary>
        /// Every constructor path sets this before the worker starts; 0 is only the value before
        /// that.
        /// </summary>
        private int m_maxEventsPerBatch = 0;
        /// <summary>
        /// Drops since the last per-minute sample. Send and SendAndFlush increment it, and the
        /// worker exchanges it back to 0.
        /// </summary>
        private int m_skippedByThrottlingCount;
        /// <summary>
        /// The queue itself has no bound. The only limit comes from the throttling checks in Send
        /// and SendAndFlush, which compare a Count read before the enqueue.
        /// </summary>
        private readonly ConcurrentQueue<ISplunkTrace> m_queue = new ConcurrentQueue<ISplunkTrace>();
        private int m_throttlingThreshold = DefaultThrottlingThreshold;
        /// <summary>
        /// Holds up to 60 per-minute drop counts.
        /// </summary>
        private MovingAverage m_skippedByThrottling = new MovingAverage(60);
        private string m_propertiesWrapper;
        private string[] m_propertiesWrapperExclude;

        /// <summary>
        /// Fixed-size ring of int samples with a running total; Average divides the total by the
        /// number of samples held. As a struct, it is updated through the field directly, as
        /// WorkerThread does, so changes are not made on a copy.
        /// </summary>
        private struct MovingAverage
        {
            private readonly int[] m_data;
            private int m_tail;
            private int m_size;
            private int m_total;

            public MovingAverage(int maxSize)
            {
                m_data = new int[maxSize];
                // m_tail of -1 and m_size of 1 mean no sample yet, so Average returns 0 / 1 = 0.
                // The first Record leaves m_size at 1 and moves m_tail to 0; each later Record
                // adds 1 to m_size until it reaches the capacity.
                m_tail = -1;
                m_size = 1;
                m_total = 0;
            }

            public void Record(int value)
            {
                lock (m_data)
                {
                    // Growing phase: with capacity 60, after 60 records m_size is 60 and m_tail is
                    // 59.
                    if (m_size < m_data.Length)
                    {
                        if (m_tail >= 0)
                        {
                            m_size++;
                        }

                        m_tail++;
                    }
                    else
                    {
                        // Full: the tail wraps to the oldest slot, for example from 59 to 0, and
                        // that slot's value is taken out of the total before the new value
                        // replaces it.
                        m_tail = (m_tail + 1) % m_size;
                        m_total -= m_data[m_tail];
                    }

                    m_total += value;
                    m_data[m_tail] = value;
                }
            }

            public int Average
            {
                get
                {
                    lock (m_data)
                    {
                        // Integer division truncates, so samples 1, 0 and 0 give an average of 0.
                        return m_total / m_size;
                    }
                }
            }
        }

        /// <summary>
        /// Registry of live shared senders by key, compared case-insensitively; GetInstance and
        /// Dispose guard it by locking the dictionary itself.
        /// </summary>
        private static Dictionary<string, WeakReference> s_instances = new Dictionary<string, WeakReference>(StringComparer.OrdinalIgnoreCase);
        private bool m_isDisposed;
    }
}
