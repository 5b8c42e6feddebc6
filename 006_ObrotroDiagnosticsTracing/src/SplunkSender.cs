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
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Obrotro.Diagnostics.Tracing
{
	/// <summary>
	/// Sends batches of trace events to Splunk from an internal queue on a background worker thread.
	/// </summary>
	/// <remarks>
	/// SplunkSender is robust to temporary Splunk backend outages. In case Splunk should be temporarily unreachable, it will write batches that fail to be sent
	/// to a backlog file in %TEMP% and continously try to recover. When Splunk backend is restored, it will picks from the oldest backlog file and resumes sending on a first-in-first-out basis.
	/// 
	/// SplunkSender targets all platforms on which .NET Core is supported and can also operate in Client Cloud or Workspace Cloud environments, where the HttpClient can't be used.
	/// To distinguish between these use-cases, there are two kinds of static GetInstance factory methods available.
	/// </remarks>
	public sealed class SplunkSender : IDisposable
	{
		/// <summary>
		/// Base for the JSON "time" field: WorkerThread subtracts it from a UTC time and formats
		/// the seconds with "#.000", so a time 1.5 seconds after it becomes "1.500".
		/// </summary>
		private static readonly DateTime s_epochOffset = new DateTime(1970, 1, 1);

		public const ThreadPriority DefaultPriority = ThreadPriority.Normal;
		/// <summary>
		/// Events per pass for HTTP posts and for the folder file mode; the isWorkspaceCloud mode
		/// uses DefaultMaxEventsPerFile instead.
		/// </summary>
		public const int DefaultMaxEventsPerHttpRequest = 100;						// Default value: 100
		public const int DefaultMaxEventsPerFile = 100000;							// Default value: 100000
		public const int DefaultMaxBatchCharLength = 2000000;						// Default value: 2000000
		public const int DefaultMaxEventCharLength = 20000;							// Default value: 20000
		public const int DefaultMaxMessageCharLength = 6000;						// Default value: 6000
		/// <summary>
		/// Queue depth at which Send and SendAndFlush drop events; the constructors keep this value
		/// without passing it through the ThrottlingThreshold setter.
		/// </summary>
		public const int DefaultThrottlingThreshold = 50000;						// Default value: 50000
		public const string DefaultSourceType = "Obrotro.Diagnostics.Tracing";		// Default value: "Obrotro.Diagnostics.Tracing"
		public const bool DefaultEmbedJsonAlways = false;							// Default value: false
		public const int DefaultBacklogTrailCount = 10;								// Default value: 10

		private const string c_httpContentTypeMedia = "application/json";

		/// <summary>
		/// Receives the sender's own diagnostics; inside the worker most calls on it are wrapped in
		/// try/catch so a failing trace does not stop sending.
		/// </summary>
		private readonly TraceModule m_traceModule;

		private readonly Uri m_httpEventCollectorUri;
		private readonly string m_splunkIndex;
		/// <summary>
		/// Folder path without its trailing separator in the folder mode, the full file path in the
		/// isWorkspaceCloud mode, and null in the HTTP mode; WorkerThread tests it for null to
		/// choose between writing and posting.
		/// </summary>
		private readonly string m_outputFile;

		private string m_version = DefaultVersion;
		private string m_sourceType = DefaultSourceType;
		private int m_backlogTrailCount = DefaultBacklogTrailCount;
		/// <summary>
		/// Starts at 1 for the caller that created the instance; GetInstance adds one per further
		/// caller and Dispose removes one, the last removal stopping the worker.
		/// </summary>
		private int m_refCount = 1;
		/// <summary>
		/// The s_instances key this instance was stored under, so Dispose removes the same entry.
		/// </summary>
		private string m_registryKey;

		/// <summary>
		/// Process-wide registry read and changed only under lock(s_instances); keys compare
		/// ignoring case, so paths or URIs that differ only in letter case share one sender.
		/// </summary>
		private static readonly Dictionary<string, WeakReference> s_instances = new Dictionary<string, WeakReference>(StringComparer.OrdinalIgnoreCase);

		private HttpClient m_httpClient;
		/// <summary>
		/// Passed to every post so StopWorkerThread can cancel an in-flight request at shutdown.
		/// </summary>
		private CancellationTokenSource m_cancellationTokenSource = new CancellationTokenSource();
		/// <summary>
		/// Reader of the backlog file being replayed; it is kept between UploadBacklog calls so a
		/// replay resumes where it stopped, and while it is non-null WorkerThread keeps replaying
		/// during idle passes.
		/// </summary>
		private BacklogReader m_backlogReader;

		private Thread m_thread;
		/// <summary>
		/// Auto-reset signal that wakes the worker before its timeout; each wait consumes one
		/// signal, so several Set calls before a wait wake it only once.
		/// </summary>
		private AutoResetEvent m_event;

		/// <summary>
		/// Unbounded queue between producer threads and the single worker; only the throttling
		/// checks in Send and SendAndFlush bound its size.
		/// </summary>
		private readonly ConcurrentQueue<ISplunkTrace> m_queue = new ConcurrentQueue<ISplunkTrace>();

		private ThreadPriority m_priority = DefaultPriority;
		public ThreadPriority Priority
		{
			get
			{
				return m_priority;
			}
			set
			{
				// Also applies the new value to a running worker, since StartWorkerThread only
				// used the value current at construction.
				if (m_priority == value)
				{
					return;
				}

				m_priority = value;

				var thread = m_thread;
				if (thread != null)
				{
					if (thread.Priority != m_priority)
					{
						thread.Priority = m_priority;
					}
				}
			}
		}

		public static TimeSpan DefaultAutoFlushInterval	// Default value: 30 seconds
		{
			get
			{
				return TimeSpan.FromSeconds(30);
			}
		}

		/// <summary>
		/// Used by the file-mode constructor; the HTTP constructor uses DefaultAutoFlushInterval.
		/// </summary>
		public static TimeSpan DefaultAutoFlushIntervalCC	// Default value: 30 seconds
		{
			get
			{
				return TimeSpan.FromSeconds(30);
			}
		}

		/// <summary>
		/// WorkerThread reads this once when it starts, so a later change only affects
		/// WorkerThreadCC, which reads it on every wait.
		/// </summary>
		public TimeSpan AutoFlushInterval { get; set; }

		private int m_maxEventsPerBatch;
		public int MaxEventsPerBatch
		{
			get
			{
				return m_maxEventsPerBatch;
			}
			set
			{
				// At least 1, so every batch pass takes at least one event.
				m_maxEventsPerBatch = Math.Max(value, 1);
			}
		}

		private int m_maxBatchCharLength;
		public int MaxBatchCharLength
		{
			get
			{
				return m_maxBatchCharLength;
			}
			set
			{
				// Clamped to the MaxEventCharLength current at assignment so a batch can hold at
				// least one full-size event; e.g. with 20000 there, setting 5000 stores 20000. Set
				// MaxEventCharLength first, because raising it later does not recheck this value.
				m_maxBatchCharLength = Math.Max(value, m_maxEventCharLength);
			}
		}

		private int m_maxEventCharLength;
		public int MaxEventCharLength
		{
			get
			{
				return m_maxEventCharLength;
			}
			set
			{
				// At least 1000 characters per composed event.
				m_maxEventCharLength = Math.Max(value, 1000);
			}
		}

		private int m_maxMessageCharLength;
		public int MaxMessageCharLength
		{
			get
			{
				return m_maxMessageCharLength;
			}
			set
			{
				// At least 200 characters of message text per event.
				m_maxMessageCharLength = Math.Max(value, 200);
			}
		}

		private int m_throttlingThreshold = DefaultThrottlingThreshold;
		public int ThrottlingThreshold
		{
			get
			{
				return m_throttlingThreshold;
			}
			set
			{
				// At least the current batch size, e.g. with batches of 100 a value of 10 stores
				// 100; Send only tests the threshold once the queue holds a full batch, so a
				// smaller value would have no effect there.
				m_throttlingThreshold = Math.Max(value, m_maxEventsPerBatch);
			}
		}
		/// <summary>
		/// Average over the last 60 one-minute counts of dropped events; it is a mutable struct in
		/// a non-readonly field, so Record updates it in place instead of a copy.
		/// </summary>
		private MovingAverage m_skippedByThrottling = new MovingAverage(60);
		/// <summary>
		/// Incremented with Interlocked by producer threads and swapped to zero by the worker once
		/// a minute.
		/// </summary>
		private long m_skippedByThrottlingCount;

		public static string DefaultVersion
		{
			get
			{
				// Version of the assembly that contains this code, looked up on each read;
				// WorkerThread uses it when neither the trace nor Version supplies one.
				return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
			}
		}

		public Uri HttpEventCollectorUri
		{
			get
			{
				return m_httpEventCollectorUri;
			}
		}

		public string SplunkIndex
		{
			get
			{
				return m_splunkIndex;
			}
		}

		public string SplunkToken
		{
			get
			{
				// Read back from the Authorization header set by the HTTP constructor; null in the
				// file modes and after disposal clears m_httpClient.
				return m_httpClient?.DefaultRequestHeaders?.Authorization?.Parameter;
			}
		}

		public string OutputFile
		{
			get
			{
				return m_outputFile;
			}
		}

		public string Version
		{
			get
			{
				return m_version;
			}
			set
			{
				// Blank input is stored as null, which makes WorkerThread fall back to
				// DefaultVersion.
				m_version = string.IsNullOrWhiteSpace(value) ? null : value;
			}
		}

		public string SourceType
		{
			get
			{
				return m_sourceType;
			}
			set
			{
				// Blank input is stored as null; the writers then use the trace's own source type
				// or DefaultSourceType.
				m_sourceType = string.IsNullOrWhiteSpace(value) ? null : value;
			}
		}

		private string m_propertiesWrapper;
		public string PropertiesWrapper
		{
			get
			{
				return m_propertiesWrapper;
			}
			set
			{
				// When set, WorkerThread nests the trace context properties in a JSON object of
				// this name, except the names in PropertiesWrapperExclude.
				m_propertiesWrapper = string.IsNullOrWhiteSpace(value) ? null : value;
			}
		}

		private string[] m_propertiesWrapperExclude;
		public IEnumerable<string> PropertiesWrapperExclude
		{
			get
			{
				return m_propertiesWrapperExclude;
			}
			set
			{
				// Trimmed because WorkerThread matches these against property keys with exact,
				// case-sensitive equality; a null value throws from Select.
				m_propertiesWrapperExclude = value.Select(s=> s.Trim()).ToArray();
			}
		}

		private string[] m_excludedProperties;
		public IEnumerable<string> ExcludedProperties
		{
			get
			{
				return m_excludedProperties;
			}
			set
			{
				// Names listed here are left out of the JSON event; they are checked before
				// PropertiesWrapperExclude, so a name in both lists is dropped.
				m_excludedProperties = value.Select(s => s.Trim()).ToArray();
			}
		}
		/// <summary>
		/// When true, any property value that starts with "{" and ends with "}" is written as raw
		/// JSON, not only values the trace context flags as JSON.
		/// </summary>
		public bool EmbedJsonAlways { get; set; } = DefaultEmbedJsonAlways;

		public int BacklogTrailCount
		{
			get
			{
				return m_backlogTrailCount;
			}
			set
			{
				m_backlogTrailCount = Math.Max(1, value);
			}
		}

		public int RefCount
		{
			get
			{
				return m_refCount;
			}
		}

		/// <summary>
		/// When true, a stopping worker still makes one more pass over the queue and posts are not
		/// cancelled; that pass must still end within StopWorkerThread's 10-second join.
		/// </summary>
		public bool FlushOnShutdown { get; set; }

		/// <summary>
		/// Below one full batch the event is queued without waking the worker, so it normally goes
		/// out when AutoFlushInterval elapses. The throttle is only tested once the queue holds
		/// MaxEventsPerBatch events: with 100 and 50000, an event arriving while 50000 are queued
		/// is dropped and counted. Count and Enqueue are separate steps, so concurrent callers can
		/// pass either limit by a few events.
		/// </summary>
		public void Send(ISplunkTrace splunkTrace)
		{
			if (splunkTrace == null)
			{
				return;
			}

			if (m_queue.Count >= m_maxEventsPerBatch)
			{
				// Drop if we are building an exceptionally deep backlog, so that memory usage is bounded.
				if (m_queue.Count >= m_throttlingThreshold)
				{
					Interlocked.Increment(ref m_skippedByThrottlingCount);
					return;
				}

				// Queue, but poke the worker thread to send ASAP.
				m_queue.Enqueue(splunkTrace);
				m_event.Set();
			}
			else
			{
				// Queue
				m_queue.Enqueue(splunkTrace);
			}
		}

		/// <summary>
		/// Unlike Send, this always wakes the worker, and the throttle applies at any queue depth.
		/// </summary>
		public void SendAndFlush(ISplunkTrace splunkTrace)
		{
			if (splunkTrace == null)
			{
				return;
			}

			// Drop if we are building an exceptionally deep backlog
			if (m_queue.Count >= m_throttlingThreshold)
			{
				Interlocked.Increment(ref m_skippedByThrottlingCount);
				return;
			}

			// Queue and poke the worker thread to send ASAP.
			m_queue.Enqueue(splunkTrace);
			m_event.Set();
		}

		/// <summary>
		/// Only wakes the worker; it returns without waiting for anything to be sent.
		/// </summary>
		public void Flush()
		{
			m_event.Set();
		}

		/// <summary>
		/// Use this method to create a SplunkSender instance for a Splunk destination which is hosted and managed by Obrotro. It does not use the HttpClient API internally.
		/// </summary>
		public static SplunkSender GetInstance(string outputFile, bool isWorkspaceCloud, TraceModule traceModule = null)
		{
			return GetInstance(null, outputFile, isWorkspaceCloud, traceModule);
		}

		/// <summary>
		/// The key is index + ":" + path, so a null index gives ":" + path; it is built before the
		/// constructor turns a blank index into null, so null and whitespace indexes get separate
		/// instances. isWorkspaceCloud is not part of the key, so a later call gets the existing
		/// instance in whatever mode it was created. Each call needs a matching Dispose.
		/// </summary>
		public static SplunkSender GetInstance(string splunkIndex, string outputFile, bool isWorkspaceCloud, TraceModule traceModule = null)
		{
			if (outputFile == null)
			{
				throw new ArgumentNullException(nameof(outputFile));
			}

			if (traceModule == null)
			{
				traceModule = TraceModules.System;
			}

			var key = splunkIndex + ":" + outputFile;

			lock (s_instances)
			{
				SplunkSender instance;

				if (s_instances.TryGetValue(key, out WeakReference weakRef) && weakRef.IsAlive)
				{
					instance = (SplunkSender)weakRef.Target;
					// Reuse counts as a new reference, released by the caller's own Dispose.
					instance.AddRef();
				}
				else
				{
					instance = new SplunkSender(splunkIndex, outputFile, isWorkspaceCloud, traceModule);
					instance.m_registryKey = key;
					// Weak references let the registry hold an instance without keeping it alive
					// by itself.
					s_instances.Add(key, new WeakReference(instance, true));
				}
				return instance;
			}
		}

		/// <summary>
		/// Use this method to create a SplunkSender instance for directly communicating with Splunk's HTTP Event Collector. It uses the HttpClient API internally.
		/// </summary>
		public static SplunkSender GetInstance(string splunkToken, Uri httpEventCollectorUri, TraceModule traceModule = null)
		{
			return GetInstance(null, splunkToken, httpEventCollectorUri, traceModule);
		}

		/// <summary>
		/// The token is not part of the key, so a later call with the same index and URI gets the
		/// existing instance and its original token.
		/// </summary>
		public static SplunkSender GetInstance(string splunkIndex, string splunkToken, Uri httpEventCollectorUri, TraceModule traceModule = null)
		{
			if (splunkToken == null)
			{
				throw new ArgumentNullException(nameof(splunkToken));
			}

			if (httpEventCollectorUri == null)
			{
				throw new ArgumentNullException(nameof(httpEventCollectorUri));
			}

			if (traceModule == null)
			{
				traceModule = TraceModules.System;
			}

			var key = splunkIndex + ":" + httpEventCollectorUri;

			lock (s_instances)
			{
				SplunkSender instance;

				if (s_instances.TryGetValue(key, out WeakReference weakRef) && weakRef.IsAlive)
				{
					instance = (SplunkSender)weakRef.Target;
					instance.AddRef();
				}
				else
				{
					instance = new SplunkSender(splunkIndex, splunkToken, httpEventCollectorUri, traceModule);
					instance.m_registryKey = key;
					s_instances.Add(key, new WeakReference(instance, true));
				}
				return instance;
			}
		}

		/// <summary>
		/// Every AddRef needs a matching Dispose, or the worker thread keeps running.
		/// </summary>
		public void AddRef()
		{
			Interlocked.Increment(ref m_refCount);
		}

		#region CTOR's

		/// <remarks>
		/// Available on all platforms where .NET Core is supported. It directly communicates with Splunk's HTTP Event Collector using the HttpClient API.
		/// </remarks>
		private SplunkSender(string splunkIndex, string splunkToken, Uri httpEventCollectorUri, TraceModule traceModule)
		{
			// Unlike GetInstance, this also rejects empty and whitespace tokens.
			if (string.IsNullOrWhiteSpace(splunkToken))
			{
				throw new ArgumentException("Need an output folder or a token.", nameof(splunkToken));
			}

			if (httpEventCollectorUri == null)
			{
				throw new ArgumentNullException(nameof(httpEventCollectorUri));
			}

			if (traceModule == null)
			{
				throw new ArgumentNullException(nameof(traceModule));
			}

			m_traceModule = traceModule;

			AutoFlushInterval = DefaultAutoFlushInterval;

			// Fields are set directly, bypassing the property clamps; the defaults already meet
			// them.
			m_maxBatchCharLength = DefaultMaxBatchCharLength;
			m_maxEventCharLength = DefaultMaxEventCharLength;
			m_maxMessageCharLength = DefaultMaxMessageCharLength;
			m_maxEventsPerBatch = DefaultMaxEventsPerHttpRequest;

			m_httpEventCollectorUri = httpEventCollectorUri;

			if (string.IsNullOrWhiteSpace(splunkIndex))
			{
				splunkIndex = null;
			}
			m_splunkIndex = splunkIndex;

			// A request that runs longer than 60 seconds fails, and WorkerThread treats that like
			// any other failed post and backs off.
			m_httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(60) };
			// Every request carries the header "Authorization: Splunk <token>".
			m_httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Splunk", splunkToken);

			// Started last so the worker sees every field set above.
			StartWorkerThread(WorkerThread, m_priority);
		}

		/// <remarks>
		/// Available everywhere .NET Core is supported and in Client Cloud and Workspace Cloud environments. It does not use the HttpClient API.
		/// </remarks>
		private SplunkSender(string splunkIndex, string outputFile, bool isWorkspaceCloud, TraceModule traceModule)
		{
			if (string.IsNullOrWhiteSpace(outputFile))
			{
				throw new ArgumentException("Need an output folder or a token.", nameof(outputFile));
			}

			if (traceModule == null)
			{
				throw new ArgumentNullException(nameof(traceModule));
			}

			m_traceModule = traceModule;

			AutoFlushInterval = DefaultAutoFlushIntervalCC;

			m_maxBatchCharLength = DefaultMaxBatchCharLength;
			m_maxMessageCharLength = DefaultMaxMessageCharLength;
			m_maxEventCharLength = DefaultMaxEventCharLength;

			if (string.IsNullOrWhiteSpace(splunkIndex))
			{
				splunkIndex = null;
			}
			m_splunkIndex = splunkIndex;

			// In this mode outputFile names a file, batches hold up to DefaultMaxEventsPerFile
			// events and WorkerThreadCC does the writing.
			if (isWorkspaceCloud)
			{
				// In Workspace Cloud, write directly to the %OUTPUT_FILE% location, which has been provided by the Workspace Cloud host.
				// The Workspace Cloud host then rotates and deletes the file after the total captured file size hits an admin defined limit.
				// So no need to implement file rotation or implement any deletion nor limitation of the total bytes written to file,
				// since those are controlled externally of this process.
				if (outputFile.EndsWith($"{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
				{
					// A trailing separator would make outputFile a folder.
					throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Need a file name; it cannot end with \"{0}\".", Path.DirectorySeparatorChar), nameof(outputFile));
				}

				m_outputFile = outputFile;
				m_maxEventsPerBatch = DefaultMaxEventsPerFile;

				StartWorkerThread(WorkerThreadCC, m_priority);
			}
			else
			{
				// In Client Cloud, write to the folder specified by the %OUTPUT_FILE% given by the Client Cloud host.
				// And the written file will be picked up by the Client Cloud host using a "Splunk collector", which requires that the name of the file
				// has a name of the form Obrotro Global App Delivery and Security (GADS) recommendations:
				// "SA_{DELIVERER_TYPE}_{SERVICE_NAME}.log"
				if (!outputFile.EndsWith($"{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
				{
					// The folder mode needs a path ending in a separator.
					throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Need a folder ending with \"{0}\".", Path.DirectorySeparatorChar), nameof(outputFile));
				}

				// GetDirectoryName on a path that ends in a separator returns the path without it,
				// e.g. "/data/out/" becomes "/data/out"; WorkerThread writes its text log there.
				m_outputFile = Path.GetDirectoryName(outputFile);
				m_maxEventsPerBatch = DefaultMaxEventsPerHttpRequest;

				StartWorkerThread(WorkerThread, m_priority);
			}
		}

		#endregion CTOR's

		/// <summary>
		/// Worker for the HTTP and folder modes: composes each queued event as one JSON record,
		/// appends the records of a batch to one StringBuilder, and then writes the batch to the
		/// folder's text log, posts it, or during an outage stores it in a backlog file.
		/// </summary>
		private void WorkerThread()
		{
			// In the folder mode this is the permanent output log; in the HTTP mode it is null
			// while posts succeed and an open backlog file during an outage, and its null state is
			// how the loop tells the two apart.
			SplunkBacklogProvider backupBacklog = null;
			// Reused for every batch and cleared only after the batch was posted or written, so a
			// failed post leaves the batch here to be written to the backlog on a later pass.
			StringBuilder sb = new StringBuilder(4096);

			try
			{
				try { m_traceModule.TraceEntry("SplunkSender.WorkerThread"); } catch { }

				try
				{
					// Runs before the first wait so backlog left from a previous run goes out
					// before new events; failures are only traced.
					DeleteOldSplunkBacklogFiles();
					UploadBacklog(false);
				}
				catch (Exception ex)
				{
					try { m_traceModule.TraceWarning("SplunkSender.WorkerThread - Error: {0}", ex); } catch { }
				}

				if (m_outputFile != null)
				{
					Directory.CreateDirectory(m_outputFile);
					// The log is named after the index, so a null index gives a file named ".log".
					backupBacklog = SplunkBacklogProvider.Create("textLog", Path.Combine(m_outputFile, m_splunkIndex + ".log"), appendMode: true, DefaultBacklogTrailCount, trailCount: BacklogTrailCount, processSafe: false);
				}

				// WaitOne takes int milliseconds, so long intervals are clamped: 30 days is
				// 2,592,000,000 ms and becomes 2,147,483,647.
				int autoFlushTimeout = (int)Math.Min(AutoFlushInterval.TotalMilliseconds, Int32.MaxValue);
				// Shrinks to the backoff interval during an outage so the worker wakes in time to
				// retry, e.g. min(30000, 2000) = 2000 ms.
				int waitTimeout = autoFlushTimeout;

				// 0 means posts are succeeding; otherwise the milliseconds that must pass on
				// watch, restarted at each failure, before the next post is tried.
				int backoutInterval = 0;
				Stopwatch watch = Stopwatch.StartNew();

				TimeSpan skippedByThrottlingInterval = TimeSpan.FromMinutes(1);
				// Time of the next once-a-minute throttling report.
				DateTime skippedByThrottlingAt = DateTime.UtcNow + skippedByThrottlingInterval;

				// Text of one composed event that did not fit the previous batch; it becomes the
				// first event of the next batch.
				string overflow = null;

				while (m_thread != null)
				{
					try
					{
						m_event.WaitOne(waitTimeout);
						// Work around weird Thread.Abort behavior that blocked for up to 5 seconds on .NET Windows at times
						Thread.Sleep(1);

						// Without FlushOnShutdown a stopping worker leaves queued events unsent.
						if (m_thread == null && !FlushOnShutdown)
						{
							break;
						}

						// Events in sb; set to Int32.MaxValue after an overflow so the inner loop
						// runs again at once.
						int count;
						do
						{
							// Offset in sb where the event being composed starts: sb.Length -
							// overflowLength is that event's length so far, and on overflow
							// everything from there moves into overflow.
							int overflowLength;
							if (overflow != null)
							{
								sb.Append(overflow);
								overflow = null;

								overflowLength = sb.Length;
								count = 1;
							}
							else
							{
								overflowLength = 0;
								count = 0;
							}

							ISplunkTrace splunkTrace;
							if (m_queue.TryDequeue(out splunkTrace))
							{
								// sb can still hold a carried overflow event or a batch whose post
								// failed; with a file open it is written there first so the new
								// batch starts empty.
								if (backupBacklog != null && sb.Length > 0)
								{
									backupBacklog.WriteBatch(sb);
									sb.Length = 0;
								}

								do
								{
									#region Compose log output line

									DateTime time = splunkTrace.Time;
									if (time.Kind != DateTimeKind.Utc)
									{
										time = time.ToUniversalTime();
									}

									// Each value is left with an open quote that the next Append
									// closes, e.g. "Version":"v stays open until the first
									// property starts with "," or a single quote closes it.
									sb.Append("{\"time\":\"");
									// epoch time, https://en.wikipedia.org/wiki/Unix_time
									sb.Append((time - s_epochOffset).TotalSeconds.ToString("#.000", CultureInfo.InvariantCulture)); // -> "1473161595.000"

									sb.Append("\",\"source\":\"");
									sb.Append(splunkTrace.Source ?? "Unspecified");

									sb.Append("\",\"sourcetype\":\"");
									sb.Append(splunkTrace.SourceType ?? m_sourceType ?? DefaultSourceType);

									sb.Append("\",\"host\":\"");
									sb.Append(Environment.MachineName);

									// The index field is added only when an index was configured.
									if (m_splunkIndex != null)
									{
										sb.Append("\",\"index\":\"");
										sb.Append(m_splunkIndex);
									}

									sb.Append("\",\"event\":{\"Version\":\"");
									sb.Append(splunkTrace.Version ?? m_version ?? DefaultVersion);

									// Holds the properties named in PropertiesWrapperExclude; they
									// are written after the wrapper object closes.
									List<Tuple<string, string, bool>> properties = null;
									bool firstProperty = true;
									var traceContext = splunkTrace.TraceContext;
									if (traceContext != null)
									{
										foreach (var p in traceContext.ToMetadataListEx())
										{
											// Entries with the key "*Event" are not copied into
											// the JSON event.
											if ("*Event".Equals(p.Item1, StringComparison.OrdinalIgnoreCase))
											{
												continue;
											}
											if (m_excludedProperties != null)
											{
												for (int j = m_excludedProperties.Length - 1; j >= 0; j--)
												{
													if (m_excludedProperties[j] == p.Item1)
													{
														// Jumps to the label at the end of the loop body,
														// i.e. continues with the next property.
														goto serializedProperty;
													}
												}
											}
											if (m_propertiesWrapperExclude != null)
											{
												for (int j = m_propertiesWrapperExclude.Length - 1; j >= 0; j--)
												{
													if (m_propertiesWrapperExclude[j] == p.Item1)
													{
														if (properties == null)
														{
															properties = new List<Tuple<string, string, bool>>();
														}
														properties.Add(p);
														goto serializedProperty;
													}
												}
											}

											string itemKey;
											// The three ✹ keys get readable names; any other key
											// is used as it is.
											switch (p.Item1)
											{
												case "✹Method":
													itemKey = "MethodName";
													break;
												case "✹File":
													itemKey = "SourceFile";
													break;
												case "✹Line":
													itemKey = "LineNumber";
													break;
												default:
													itemKey = p.Item1;
													break;
											}

											// The first written property closes the Version string
											// and, with a wrapper, opens the wrapper object; later
											// properties only need a comma.
											if (firstProperty)
											{
												if (m_propertiesWrapper != null)
												{
													sb.Append("\",\"");
													sb.Append(m_propertiesWrapper);
													sb.Append("\":{\"");
												}
												else
												{
													sb.Append("\",\"");
												}

												firstProperty = false;
											}
											else
											{
												sb.Append(",\"");
											}
											AppendJsonEncodedString(sb, itemKey);

											if (string.IsNullOrEmpty(p.Item2))
											{
												sb.Append("\":\"\"");
											}
											else
											{
												// A value flagged as JSON, or any value under
												// EmbedJsonAlways, is embedded raw if it looks like
												// an object; otherwise it is escaped as a string.
												if (p.Item3 || EmbedJsonAlways)
												{
													if (p.Item2.StartsWith("{", StringComparison.Ordinal) && p.Item2.EndsWith("}", StringComparison.Ordinal))
													{
														sb.Append("\":");
														AppendJsonObject(sb, p.Item2);
														// Skips the closing quote, since the embedded object
														// is not a string.
														continue;
													}
												}

												sb.Append("\":\"");
												AppendJsonEncodedString(sb, p.Item2);
												sb.Append('"');
											}
										serializedProperty:;
										}

										// No property was written, so only the Version string
										// needs closing.
										if (firstProperty)
										{
											sb.Append('"');
										}
									}
									else
									{
										sb.Append('"');
									}
									// The wrapper object is closed only if the first property
									// opened it.
									if (m_propertiesWrapper != null && !firstProperty)
									{
										sb.Append('}');
									}
									// Example: wrapper "Props", PropertiesWrapperExclude of A,
									// properties A=1 and B=2 and message "m" give
									// {"Version":"v","Props":{"B":"2"},"A":"1","Message":"m"} as
									// the event object.
									if (properties != null)
									{
										foreach (var p in properties)
										{
											sb.Append(",\"");

											string itemKey;
											switch (p.Item1)
											{
												case "✹Method":
													itemKey = "MethodName";
													break;
												case "✹File":
													itemKey = "SourceFile";
													break;
												case "✹Line":
													itemKey = "LineNumber";
													break;
												default:
													itemKey = p.Item1;
													break;
											}
											AppendJsonEncodedString(sb, itemKey);

											if (string.IsNullOrEmpty(p.Item2))
											{
												sb.Append("\":\"\"");
											}
											else
											{
												if (p.Item3 || EmbedJsonAlways)
												{
													if (p.Item2.StartsWith("{", StringComparison.Ordinal) && p.Item2.EndsWith("}", StringComparison.Ordinal))
													{
														sb.Append("\":");
														AppendJsonObject(sb, p.Item2);
														continue;
													}
												}

												sb.Append("\":\"");
												AppendJsonEncodedString(sb, p.Item2);
												sb.Append('"');
											}
										}
									}

									if (!string.IsNullOrEmpty(splunkTrace.Message))
									{
										sb.Append(",\"Message\":\"");
										// Estimated from the unescaped message; escaping can only
										// add characters, so the result is checked again after
										// appending.
										int messageLength = (sb.Length - overflowLength) + splunkTrace.Message.Length + 3;  // 3 = room for closing "}}
										if (messageLength > m_maxEventCharLength)
										{
											// Need to truncate
											int truncationLength = messageLength - m_maxEventCharLength;
											// Example: event start 0, sb.Length 19000 here and a
											// 3000-char message give 22003, over 20000 by 2003, so
											// min(6000, 997) = 997 chars are appended and anything
											// past 19997 is cut.
											if (splunkTrace.Message.Length > truncationLength)
											{
												AppendJsonEncodedString(sb, splunkTrace.Message.Substring(0, Math.Min(m_maxMessageCharLength, splunkTrace.Message.Length - truncationLength)));

												// Limit measured from the start of this event,
												// keeping 3 characters for the closing quote and
												// braces.
												int limit = overflowLength + m_maxEventCharLength - 3;
												if (sb.Length > limit)
												{
													// Cuts at the limit or just before it, so no escape
													// sequence is split.
													sb.Length = GetSafeCutLength(sb, limit);
												}
											}
										}
										else if (splunkTrace.Message.Length > m_maxMessageCharLength)
										{
											// The event fits but the message is longer than
											// MaxMessageCharLength; it is cut before escaping, so
											// the escaped text can be longer than that limit.
											AppendJsonEncodedString(sb, splunkTrace.Message.Substring(0, m_maxMessageCharLength));
										}
										else
										{
											AppendJsonEncodedString(sb, splunkTrace.Message);
										}
										sb.Append('"');
									}
									// Closes the event object and the record.
									sb.Append("}}");

									#endregion Compose log output line

									// The whole event moves to overflow and sb keeps the earlier
									// events, which are then sent as this batch.
									if (sb.Length > m_maxBatchCharLength)
									{
										overflow = sb.ToString(overflowLength, sb.Length - overflowLength);
										sb.Length = overflowLength;
										count = Int32.MaxValue;
										break;
									}
									else
									{
										overflow = null;

										// A full batch leaves the dequeue loop with count equal to
										// the limit, which keeps the outer do-while sending.
										if (++count >= m_maxEventsPerBatch)
										{
											break;
										}

										// The next event starts here.
										overflowLength = sb.Length;
									}
								} while (m_queue.TryDequeue(out splunkTrace));
							}

							if (sb.Length == 0)
							{
								// Upon idle, check if we can clear out any backlog
								if (m_backlogReader == null)
								{
									// While idle, a replay continues only if a reader is already
									// open; new backlog files are picked up only at worker start
									// and after recovery.
									break;
								}

								try
								{
									UploadBacklog(false);
								}
								catch (Exception ex)
								{
									try { m_traceModule.TraceWarning("SplunkSender.WorkerThread - Error: {0}", ex); } catch { }
								}

								break;
							}

							if (m_outputFile != null)
							{
								try
								{
									try
									{
										// A failed write is traced and the batch discarded, since
										// the finally below clears sb.
										backupBacklog.WriteBatch(sb);
									}
									catch (Exception ex)
									{
										try { m_traceModule.TraceWarning("SplunkBacklogProvider.WorkerThread - Error: {0}", ex); } catch { }
									}
								}
								finally
								{
									sb.Length = 0;
								}

								// A partial batch means the queue was drained, so wait again; a
								// full one means more may be queued.
								if (count < m_maxEventsPerBatch)
								{
									break;
								}
							}
							else
							{
								HttpResponseMessage response = null;
								try
								{
									try
									{
										if (backupBacklog == null)
										{
											// Post throws for failed responses other than 400,
											// which leaves sb filled; a 400 returns normally, so
											// that batch is cleared and not retried.
											response = Post(sb.ToString());
											sb.Length = 0;

											// Continues a replay in progress between regular
											// batches.
											if (m_backlogReader != null)
											{
												try
												{
													UploadBacklog(false);
												}
												catch (Exception ex)
												{
													try { m_traceModule.TraceWarning("SplunkSender.WorkerThread - Error: {0}", ex); } catch { }
												}
											}
										}
										else
										{
											// Is Splunk connectivity down, or is this just normal operation?
											if (watch.ElapsedMilliseconds >= backoutInterval)
											{
												// First post attempt
												response = Post(sb.ToString());
												// Reached only when the probe post did not throw, so
												// the backend is treated as reachable again.
												sb.Length = 0;

												// If first post succeeded, then ..
												try { m_traceModule.TraceInformation("SplunkSender.WorkerThread - Splunk backend connectivity recovered"); } catch { }

												backoutInterval = 0;
												waitTimeout = autoFlushTimeout;

												try
												{
													// Recovery: spin up a new backlog provide to store any future failures - before uploading the current backlog
													// Rationale for this scheme:
													// (A) Do not allow uploading of backlog batches to occur in parallell with ongoing regular uploads
													// (B) After any number of failures in the past, uploading the backlog is still an attempt to upload historical events: it might fail
													try
													{
														// The outage backlog is closed first so
														// UploadBacklog(true) can replay without this file
														// open; a line that fails during the replay goes
														// into a fresh file.
														backupBacklog.Dispose();
													}
													catch { /* We must always create a new one, no matter what */ }
													finally
													{
														backupBacklog = null;
													}

													// Returns a line that failed during the replay,
													// already skipped in its file, so it is written to a
													// new backlog file.
													var overflowResult = UploadBacklog(true);
													if (overflowResult != null)
													{
														backupBacklog = CreateBacklogFile();
														backupBacklog.WriteBatch(overflowResult);
													}
												}
												catch (Exception ex)
												{
													try { m_traceModule.TraceWarning("SplunkSender.WorkerThread - Error: {0}", ex); } catch { }
												}
											}
											else
											{
												try
												{
													// Inside the backoff interval the batch goes to the
													// backlog without a post attempt.
													backupBacklog.WriteBatch(sb);
												}
												catch (Exception ex)
												{
													try { m_traceModule.TraceWarning("SplunkSender.WorkerThread - Error: {0}", ex); } catch { }
												}
												finally
												{
													sb.Length = 0;
												}
											}
										}
									}
									catch (TaskCanceledException) when (m_thread == null)
									{
										// Only the shutdown cancellation arrives here; an HttpClient
										// timeout is a failed post and backs off below.
										break;
									}
									catch (Exception ex)
									{
										// During shutdown a failure ends the pass instead of
										// starting a backoff.
										if (m_thread == null)
										{
											break;
										}

										// First failure since posts last succeeded: start the
										// backoff at 1 second and open a backlog file.
										if (backoutInterval == 0)
										{
											// First post attempt
											try { m_traceModule.TraceError("SplunkSender.WorkerThread - Failed sending to Splunk (uptime: {0}). Error: {1}", watch.Elapsed, ex); } catch { }

											try
											{
												watch.Restart();
												backoutInterval = 1 * 1000;
												waitTimeout = Math.Min(autoFlushTimeout, backoutInterval);
												try { m_traceModule.TraceInformation("SplunkSender.WorkerThread - backoutInterval = 1 second"); } catch { }

												// Later batches go to this file; if creating it
												// fails, backupBacklog stays null and batches are
												// posted directly, with failures taking the retry
												// branch below.
												backupBacklog = CreateBacklogFile();
											}
											catch (Exception backlogEx)
											{
												try { m_traceModule.TraceWarning("SplunkSender.WorkerThread - Error: {0}", backlogEx); } catch { }
											}
										}
										else
										{
											// Retry
											try { m_traceModule.TraceError("SplunkSender.WorkerThread - Failed sending to Splunk. Error: {0}", ex); } catch { }

											// Capped exponential backout: 2 seconds, 4 seconds, ..., up to 256 seconds
											// Note: aligned with Splunk's DDSS alerting threshold for "recent failures" (which is at least 5 minutes).
											if (backoutInterval < 256 * 1000)
											{
												// Doubling 1, 2, 4 ... 128, 256 seconds; from 256
												// seconds on, the else branch keeps the interval and
												// restarts watch at each failure.
												watch.Restart();
												backoutInterval *= 2;
												// Waits stay at or below AutoFlushInterval, so the
												// worker still wakes every 30 seconds by default to
												// move batches to the backlog.
												waitTimeout = Math.Min(autoFlushTimeout, backoutInterval);
											}
											else
											{
												// Retry again, but no backing off
												watch.Restart();
												waitTimeout = Math.Min(autoFlushTimeout, backoutInterval);
											}
											try { m_traceModule.TraceInformation("SplunkSender.WorkerThread - backoutInterval = {0} seconds", backoutInterval / 1000); } catch { }
										}
									}
								}
								finally
								{
									// The response is released whether the post succeeded or not.
									response?.Dispose();
								}
							}

							// The throttling report runs only on passes that had something to
							// write or post, because the empty case breaks out earlier.
							var now = DateTime.UtcNow;
							if (now >= skippedByThrottlingAt)
							{
								skippedByThrottlingAt += skippedByThrottlingInterval;
								// Minutes missed between passes are filled with the current
								// average, e.g. three minutes late records the average twice and
								// then the real count.
								while (now >= skippedByThrottlingAt)
								{
									m_skippedByThrottling.Record(m_skippedByThrottling.Average);
									skippedByThrottlingAt += skippedByThrottlingInterval;
								}

								// Reads and resets in one atomic step so drops counted meanwhile
								// are reported the next minute.
								long skippedCount = Interlocked.Exchange(ref m_skippedByThrottlingCount, 0);
								m_skippedByThrottling.Record(skippedCount);

								long skippedAverage = m_skippedByThrottling.Average;

								if (skippedCount > 0)
								{
									// Reported only for minutes that had drops, with the current
									// count and the moving average.
									m_traceModule.TraceInformation(new TC("*Event, EventName=SplunkThrottling")
											{
												{ "Current", skippedCount.ToString(CultureInfo.InvariantCulture) },
												{ "Average", skippedAverage.ToString(CultureInfo.InvariantCulture) }
											}, "Some Splunk destined records were skipped");
								}
							}
						} while (count >= m_maxEventsPerBatch);
					}
					catch (TaskCanceledException)
					{
						// A cancelled post ends the worker only when it is stopping.
						if (m_thread == null)
						{
							break;
						}
					}
					catch (Exception ex)
					{
						// Any other error is traced and the loop goes on after the next wait.
						try
						{
							m_traceModule.TraceError("SplunkSender.WorkerThread - Error: {0}", ex);
							InMemoryTracing.Flush();
						}
						catch { }
					}
				}
			}
			catch (Exception ex)
			{
				// Reached when a step outside the loop fails, for example creating the output
				// folder; the worker then ends.
				try
				{
					m_traceModule.TraceError("SplunkSender.WorkerThread - Error: {0}", ex);
					InMemoryTracing.Flush();
				}
				catch { }
			}
			finally
			{
				try { m_traceModule.TraceExit("SplunkSender.WorkerThread"); } catch { }
			}
		}

		/// <summary> Does NOT escape ASCII chars, cf. https://tools.ietf.org/html/rfc7159#section-7 </summary>
		private static void AppendJsonObject(StringBuilder sb, string json)
		{
			// Copies json while dropping each line break together with the whitespace before and
			// after it, copying unchanged runs in one Append. json must not be empty, which holds
			// because callers pass only values that start with "{" and end with "}". Example: "{",
			// a line break, two spaces, "a":1, a line break and "}" become {"a":1}.
			int startIndex = 0, copyLength = 0, index = 0;
			char c;
			do
			{
				c = json[index];
				if (c == '\r' || c == '\n')
				{
					// Found CR or LF, trim what we have and insert a blank space instead
					if (index > 0)
					{
						// Steps back over whitespace before the break so it is not copied.
						for (int i = index - 1; i >= 0; i--)
						{
							c = json[i];
							if (c != '\r' && c != '\n' && c != '\t' && c != ' ')
							{
								break;
							}
							copyLength--;
						}

						sb.Append(json, startIndex, copyLength);
					}

					// Skips whitespace after the break; if only whitespace remains, nothing more
					// is appended.
					for (index++; ; index++)
					{
						if (index == json.Length)
						{
							return;
						}

						c = json[index];
						if (c != '\r' && c != '\n' && c != '\t' && c != ' ')
						{
							copyLength = 1;
							startIndex = index;
							break;
						}
					}
				}
				else
				{
					copyLength++;
				}
			} while (++index != json.Length);

			// Appends the run after the last line break, or the whole text if there was none.
			sb.Append(json, startIndex, copyLength);
		}

		/// <summary> Returns length, or less so that a cut there does not split an escape sequence. </summary>
		private static int GetSafeCutLength(StringBuilder sb, int length)
		{
			// An escape sequence is at most 6 chars (\uXXXX), so only the last few chars can be split.
			for (int i = length - 1; i >= 0 && i > length - 6; i--)
			{
				if (sb[i] != '\\')
				{
					continue;
				}

				// Counts the consecutive backslashes ending at i: an odd count means sb[i] starts
				// an escape, an even count means it closes an escaped backslash.
				int run = 0;
				for (int j = i; j >= 0 && sb[j] == '\\'; j--)
				{
					run++;
				}

				if (run % 2 == 1)
				{
					// Example with length 100: a lone backslash at 97 followed by 'u' needs 97+6 =
					// 103, so the cut moves to 97; "\n" at 98 ends at 100 and the cut stays at
					// 100.
					int escapeLength = sb[i + 1] == 'u' ? 6 : 2;
					return i + escapeLength > length ? i : length;
				}
			}
			return length;
		}

		/// <summary> Escape C# string into a JSON compatible string, cf. https://tools.ietf.org/html/rfc7159#section-7 </summary>
		private static void AppendJsonEncodedString(StringBuilder sb, string value) 
		{
			// Spot-the-corner-case optimization
			if (string.IsNullOrEmpty(value))
			{
				// Nothing is appended for null or empty input.
				return;
			}

			// Unescaped characters are counted in a run and copied in one Append when an escape or
			// the end is reached.
			int copyStringStartIndex = 0;
			int copyStringLength = 0;
			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];

				bool shouldBeEscaped = c < ' ' || c == '"' || c == '\\' || c == '\'' || c == '<' || c == '>' || c == '&' || c == 0x0085 || c == 0x2028 || c == 0x2029;

				if (shouldBeEscaped)
				{
					if (copyStringLength > 0)
					{
						sb.Append(value, copyStringStartIndex, copyStringLength);
					}

					copyStringStartIndex = i + 1;
					copyStringLength = 0;
				}

				switch (c)
				{
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					case '\"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\b': sb.Append("\\b"); break;
					case '\f': sb.Append("\\f"); break;
					case (char)0x0085: // NEL
					case (char)0x2028: // LINE SEPARATOR
					case (char)0x2029: // PARAGRAPH SEPARATOR
						   			   // JavaScript also defines U+FEFF BYTE ORDER MARK (BOM) as a line terminator but JSON does not.
					default:
						if (shouldBeEscaped)
						{
							sb.Append("\\u");
							sb.Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
						}
						else
						{
							copyStringLength++;
						}
						break;
				}
			}

			// The start index is at least 1 after any escape, so 0 means nothing was escaped and
			// the original string is appended whole.
			if (copyStringStartIndex == 0)
			{
				sb.Append(value);
			}
			else
			{
				if (copyStringLength > 0)
				{
					sb.Append(value, copyStringStartIndex, copyStringLength);
				}
			}
		}

		#region Post

		/// <summary>
		/// Posts one batch synchronously and returns the response for the caller to dispose; any
		/// failed status other than 400 throws, which the callers treat as a failed send.
		/// </summary>
		private HttpResponseMessage Post(string content)
		{
			// The request content is disposed when the call returns; the response is not.
			using (HttpContent httpContent = new StringContent(content, Encoding.UTF8, c_httpContentTypeMedia))
			{
				// Blocks the calling thread until the request finishes; the token lets
				// StopWorkerThread abort it.
				var response = m_httpClient.PostAsync(m_httpEventCollectorUri, httpContent, m_cancellationTokenSource.Token).ConfigureAwait(false).GetAwaiter().GetResult();
				if (!response.IsSuccessStatusCode)
				{
					if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
					{
						// A 400 is only traced and returned, so callers treat the data as sent and
						// discard it.
						m_traceModule.TraceError("SplunkSender.Post - Error: [StatusCode={0}]", response.StatusCode);
					}
					else
					{
						throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "[StatusCode={0}]", response.StatusCode));
					}
				}
				return response;
			}
		}

		#endregion Post

		/// <summary>
		/// Worker for the isWorkspaceCloud mode: appends each event as one text line to a
		/// "current_" file and, once AutoFlushInterval has passed since the file was opened, closes
		/// it and renames it with a timestamp; there is no HTTP, backlog replay or throttling
		/// report here.
		/// </summary>
		private void WorkerThreadCC()
		{
			DeleteOldSplunkBacklogFiles();

			try
			{
				try { m_traceModule.TraceEntry("SplunkSender.WorkerThreadCC"); } catch { }

				// Example: a path ending in "svc.log" gives "current_svc.log" while writing and
				// then "svc" + ".yyyy-MM-dd.HH.mm.ss" + ".log" in local time; a path without an
				// extension gets ".log".
				string baseFileNameNoExt = Path.GetFileNameWithoutExtension(m_outputFile);

				string ext = Path.GetExtension(m_outputFile);
				if (string.IsNullOrWhiteSpace(ext))
				{
					ext = ".log";
				}

				// Example GADS standard: SA_{DELIVERER_TYPE}_{SERVICE_NAME}.log
				// Rotation: SA_{DELIVERER_TYPE}_{SERVICE_NAME}.2020-08-18.12.35.24.358.log
				var folder = Path.GetDirectoryName(m_outputFile);
				Directory.CreateDirectory(folder);

				string currentFile = Path.Combine(folder, "current_" + baseFileNameNoExt + ext);

				Stopwatch watch = Stopwatch.StartNew();

				StreamWriter writer = null;
				try
				{
					do
					{
						try
						{
							// Waits the whole interval unless signalled.
							m_event.WaitOne(AutoFlushInterval);
							// Work around weird Thread.Abort behavior that blocked for up to 5 seconds on .NET Windows at times
							Thread.Sleep(1);

							if (m_thread == null && !FlushOnShutdown)
							{
								break;
							}

							ISplunkTrace splunkTrace;
							if (m_queue.TryDequeue(out splunkTrace))
							{
								// The file is opened on the first event after a rotation, and the
								// rotation timer starts then.
								if (writer == null)
								{
									watch.Restart();
									// FileShare.None keeps other processes out while writing, and
									// a FileStream buffer of 1 leaves buffering to the
									// StreamWriter.
									writer = new StreamWriter(new FileStream(currentFile, FileMode.Append, FileAccess.Write, FileShare.None, 1, FileOptions.SequentialScan), Encoding.UTF8);
								}

								int count = 1;
								do
								{
									#region Compose log output line

									// Each record is one line: a UTC ISO 8601 "TimeStamp=", the
									// literal markers, space-separated X fields, and XEvent
									// holding a JSON object, ending with "}%#End#%".
									writer.Write("TimeStamp=");
									// ToUniversalTime treats an Unspecified time as local.
									writer.Write(splunkTrace.Time.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));

									writer.Write(" %#Metadataitem#%XSource=");
									writer.Write(splunkTrace.Source ?? "Unspecified");

									writer.Write(" XSourceType=");
									writer.Write(splunkTrace.SourceType ?? m_sourceType ?? DefaultSourceType);

									writer.Write(" XHost=");
									writer.Write(Environment.MachineName);

									if (m_splunkIndex != null)
									{
										writer.Write(" XIndex=");
										writer.Write(m_splunkIndex);
									}

									writer.Write(" XEvent={\"Version\":\"");
									writer.Write(splunkTrace.Version ?? m_version ?? DefaultVersion);

									var traceContext = splunkTrace.TraceContext;
									if (traceContext != null)
									{
										foreach (KeyValuePair<string, string> kvp in traceContext)
										{
											// These two keys are not written in this mode.
											if (kvp.Key == "EdgeServerId" || kvp.Key == "CustomerId")
											{
												continue;
											}

											string itemKey;
											switch (kvp.Key)
											{
												case "✹Method":
													itemKey = "MethodName";
													break;
												case "✹File":
													itemKey = "SourceFile";
													break;
												case "✹Line":
													itemKey = "LineNumber";
													break;
												default:
													itemKey = kvp.Key;
													break;
											}

											// Same open-quote scheme as WorkerThread: this prefix
											// closes the previous value; an empty value writes
											// nothing, so its string stays empty until the next
											// write closes it.
											writer.Write("\",\"");
											writer.Write(HttpUtility.JavaScriptStringEncode(itemKey));
											writer.Write("\":\"");
											if (!string.IsNullOrEmpty(kvp.Value))
											{
												writer.Write(HttpUtility.JavaScriptStringEncode(kvp.Value));
											}
										}
									}

									if (!string.IsNullOrEmpty(splunkTrace.Message))
									{
										writer.Write("\",\"Message\":\"");
										// The message is written in full; this mode has no length
										// limits.
										writer.Write(HttpUtility.JavaScriptStringEncode(splunkTrace.Message));
										writer.Write("\"");
									}
									else
									{
										writer.Write("\"");
									}
									writer.WriteLine("}%#End#%");

									#endregion Compose log output line

									// At most m_maxEventsPerBatch events per wake; the rest stay
									// queued for the next wake.
									if (count == m_maxEventsPerBatch)
									{
										break;
									}
									++count;
								} while (m_queue.TryDequeue(out splunkTrace));
							}

							if (writer != null)
							{
								// Rotation is checked only after a wake, so a file can stay open
								// somewhat longer than AutoFlushInterval.
								if (watch.Elapsed >= AutoFlushInterval)
								{
									try
									{
										writer.Dispose();
									}
									finally
									{
										writer = null;
									}

									// About one second between closing and renaming; if the sender
									// stops during it, the loop ends and the closed file keeps its
									// "current_" name, to be appended to by the next run.
									if (Delay(999))
									{
										break;
									}

									File.Move(currentFile, Path.Combine(folder, baseFileNameNoExt + DateTime.Now.ToString(".yyyy-MM-dd.HH.mm.ss", CultureInfo.InvariantCulture) + ext));
								}
							}
						}
						catch (TaskCanceledException)
						{
							if (m_thread == null)
							{
								break;
							}
						}
						catch (Exception ex)
						{
							try
							{
								m_traceModule.TraceError("SplunkSender.WorkerThreadCC - Error: {0}", ex);
								InMemoryTracing.Flush();
							}
							catch { }
						}
					} while (m_thread != null);
				}
				finally
				{
					// On exit an open file is closed and, after a one-second pause, renamed like a
					// normal rotation.
					if (writer != null)
					{
						writer.Dispose();

						Delay(1 * 1000);
						File.Move(currentFile, Path.Combine(folder, baseFileNameNoExt + DateTime.Now.ToString(".yyyy-MM-dd.HH.mm.ss", CultureInfo.InvariantCulture) + ext));
					}
				}
			}
			catch (TaskCanceledException)
			{
			}
			catch (Exception ex)
			{
				try
				{
					m_traceModule.TraceError("SplunkSender.WorkerThreadCC - Error: {0}", ex);
					InMemoryTracing.Flush();
				}
				catch { }
			}
			finally
			{
				try { m_traceModule.TraceExit("SplunkSender.WorkerThreadCC"); } catch { }
			}
		}

		/// <summary>
		/// Sleeps msToWait milliseconds in steps of msIncrement and returns true when the sender is
		/// stopping, checked before and after sleeping; e.g. Delay(999) sleeps 1, then nine steps
		/// of 100, then 98.
		/// </summary>
		private bool Delay(int msToWait, int msIncrement = DefaultMaxEventsPerHttpRequest)
		{
			if (msToWait < 1) return (m_thread == null);

			// Work around weird Thread.Abort behavior that blocked for up to 5 seconds on .NET Windows at times
			Thread.Sleep(1);

			if (m_thread == null)
			{
				return true;
			}

			int remaining = msToWait - 1;

			for (;;)
			{
				if (remaining <= msIncrement)
				{
					Thread.Sleep(remaining);
					return (m_thread == null);
				}

				Thread.Sleep(msIncrement);
				remaining -= msIncrement;
			}
		}

		/// <summary>
		/// Deletes backlog files in the temp folder whose last write is more than 60 days old;
		/// every error is swallowed.
		/// </summary>
		private void DeleteOldSplunkBacklogFiles()
		{
			try
			{
				DateTime now = DateTime.UtcNow;
				TimeSpan maxAge = TimeSpan.FromDays(60);

				// The pattern matches every .SplunkBacklog file in the temp folder, whatever
				// sender wrote it.
				foreach (var pathName in Directory.EnumerateFiles(Path.GetTempPath(), "*.SplunkBacklog", SearchOption.TopDirectoryOnly))
				{
					var fi = new FileInfo(pathName);

					if (now - fi.LastWriteTimeUtc > maxAge)
					{
						try
						{
							try { m_traceModule.TraceInformation("SplunkSender.WorkerThreadCC - Delete: \"{0}\"", pathName); } catch { }
						}
						catch { }

						try
						{
							fi.Delete();
						}
						catch { }
					}
				}
			}
			catch { }
		}

		private void StartWorkerThread(ThreadStart threadStart, ThreadPriority priority)
		{
			// The event exists before the thread starts so the worker can wait on it at once.
			m_event = new AutoResetEvent(false);

			m_thread = new Thread(threadStart);
			m_thread.Name = "WorkerThread";
			// A background thread does not keep the process alive.
			m_thread.IsBackground = true;
			m_thread.Priority = priority;
			m_thread.Start();
		}

		/// <summary>
		/// Stops the worker: clears m_thread, wakes the worker and waits up to 10 seconds for it to
		/// exit.
		/// </summary>
		private void StopWorkerThread()
		{
			if (m_thread == null)
			{
				return;
			}

			try
			{
				// Clearing m_thread is the stop signal that the worker loops, Delay and
				// UploadBacklog poll.
				var thread = Interlocked.Exchange(ref m_thread, null);

				// Restores a lowered priority so the worker gets CPU time to exit within the join.
				thread.Priority = ThreadPriority.Normal;

				if (!FlushOnShutdown && m_cancellationTokenSource != null)
				{
					// Without FlushOnShutdown an in-flight post is cancelled 5 seconds from now,
					// within the 10-second join.
					m_cancellationTokenSource.CancelAfter(5000);
				}

				m_event.Set();
				thread.Join(TimeSpan.FromSeconds(10));
			}
			catch (Exception ex)
			{
				try
				{
					m_traceModule.TraceError("SplunkSender.StopWorkerThread - Error: {0}", ex);
					InMemoryTracing.Flush();
				}
				catch { }
			}

			try
			{
				// The event is released after the join attempt and m_event left null.
				var autoResetEvent = m_event;
				m_event = null;
				autoResetEvent.Dispose();
			}
			catch (Exception ex)
			{
				try
				{
					m_traceModule.TraceError("SplunkSender.StopWorkerThread - Error: {0}", ex);
					InMemoryTracing.Flush();
				}
				catch { }
			}
		}

		#region Splunk Backlog Support

		private string GetBacklogFileGuid()
		{
			// A GUID is an allowed filename per https://docs.splunk.com/Documentation/Splunk/8.0.5/Data/Inputsconf
			var entryAssembly = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetCallingAssembly();
			// CreateBacklogFile and EnumerateBacklogFiles both call this, so backlog files are
			// found only while the entry assembly location, index, SourceType and URI stay the
			// same.
			var text = entryAssembly?.Location + ":" + m_splunkIndex + ":" + SourceType + ":" + m_httpEventCollectorUri?.ToString();
			var guid = Rfc4122.GenerateGuidFromName(text);
			return guid.ToString();
		}

		private SplunkBacklogProvider CreateBacklogFile()
		{
			string fileName = GetBacklogFileGuid();

			string pathName = Path.Combine(Path.GetTempPath(), fileName + ".SplunkBacklog");
			try { m_traceModule.TraceInformation("SplunkSender.CreateBacklogFile - BaseFileName: \"{0}\"", pathName); } catch { }

			// The name prefix and temp path both come from GetBacklogFileGuid, and the file is
			// opened in append mode.
			return SplunkBacklogProvider.Create(fileName, pathName, true, DefaultBacklogTrailCount, trailCount: BacklogTrailCount, processSafe: false);
		}

		private IEnumerable<string> EnumerateBacklogFiles()
		{
			// Each ? matches one character, so this finds files whose names carry the prefix
			// followed by a date-and-time style part.
			return Directory.EnumerateFiles(
				Path.GetTempPath(),
				GetBacklogFileGuid() + ".????-??-??.??.??.*.SplunkBacklog",
				SearchOption.TopDirectoryOnly
				);
		}

		/// <summary>
		/// Replays backlog files line by line, each line being one posted batch, and deletes each
		/// file once read to the end. It stops on shutdown, on cancellation, on a failed post, or
		/// when new events are queued. With isRecovery a failed line is skipped and returned so the
		/// caller can store it; otherwise it returns null and the line is retried on the next call.
		/// </summary>
		private string UploadBacklog(bool isRecovery = false)
		{
			while (m_thread != null)
			{
				if (m_backlogReader == null)
				{
					// Takes whichever matching file the enumeration yields first.
					foreach (var filename in EnumerateBacklogFiles())
					{
						m_backlogReader = new BacklogReader(filename);
						break;
					}

					if (m_backlogReader == null)
					{
						break;
					}
				}

				string message = m_backlogReader.ReadLine();
				if (message == null)
				{
					string pathName = m_backlogReader.PathName;

					// Note: Dispose the reader before deleting the file, since the reader has it open (and no sharing privileges)
					try
					{
						// The reader holds the file open without sharing, so it must be closed
						// before the delete.
						DisposeBacklogReader();
					}
					catch (Exception ex)
					{
						try
						{
							m_traceModule.TraceError("SplunkSender.UploadBacklog - Closing backlog file: \"{0}\" to Splunk: {1}", pathName, ex);
							InMemoryTracing.Flush();
						}
						catch { }
					}

					try
					{
						File.Delete(pathName);
					}
					catch (Exception ex)
					{
						try
						{
							m_traceModule.TraceError("SplunkSender.UploadBacklog - Deleting backlog file: \"{0}\" to Splunk: {1}", pathName, ex);
							InMemoryTracing.Flush();
						}
						catch { }
					}

					// Goes on with the next backlog file.
					continue;
				}

				try
				{
					using (this.Post(message))
					{
					}

					// Records the position after this line only once it was sent, so a replay cut
					// off after this point resumes at the next line.
					m_backlogReader.WriteNextPos();
				}
				catch (TaskCanceledException)
				{
					// Node is either in shutdown or the Splunk worker thread is being recycled after an AAR case, abort
					return null;
				}
				catch (Exception ex)
				{
					try
					{
						m_traceModule.TraceError(
							"SplunkSender.UploadBacklog - Error uploading backlog file: \"{0}\" to Splunk: {1}",
							m_backlogReader.PathName,
							ex);
						InMemoryTracing.Flush();
					}
					catch { }

					if (isRecovery)
					{
						// Protection against loops: in recoveries, once started, we want it to progress as fast as possible and drain the backlog
						m_backlogReader.WriteNextPos();

						return message;
					}

					return null;
				}

				// Queued events go first: wake the worker and resume this replay on a later call.
				if (!m_queue.IsEmpty)
				{
					// New data in the Splunk sender, jump out and resume uploading those in favor of the backlog
					m_event.Set();
					return null;
				}
			}

			return null;
		}

		/// <summary>
		/// Reads a backlog file one line at a time and keeps, in a header after the byte order
		/// mark, the byte offset of the next unread line so a replay can resume across runs.
		/// </summary>
		private sealed class BacklogReader : IDisposable
		{
			private const string HeaderDelimiter = "✹";

			/// <summary>
			/// The file is expected to start with a 3-byte UTF-8 byte order mark, and the header is
			/// read and written right after it.
			/// </summary>
			private const int BomLen = 3;

			private readonly string m_pathname;

			private FileStream m_stream;

			private int m_charPos;
			private int m_charLen;

			private readonly Decoder m_decoder = Encoding.UTF8.GetDecoder();
			private readonly byte[] m_byteBuffer;
			private readonly char[] m_charBuffer;

			/// <summary>
			/// Byte offset just past the last line ReadLine returned; WriteNextPos stores it.
			/// </summary>
			private long m_bytePos;

			public string PathName
			{
				get
				{
					return m_pathname;
				}
			}

			public BacklogReader(string pathname)
			{
				m_byteBuffer = new byte[16 * 1024];
				// Sized so one full 16 KB byte buffer always decodes into it.
				m_charBuffer = new char[Encoding.UTF8.GetMaxCharCount(16 * 1024)];

				m_pathname = pathname;
				// Read and write access, since WriteNextPos updates the header while reading.
				m_stream = new FileStream(m_pathname, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 16 * 1024, FileOptions.None);

				ReadNextPos();
			}

			private void ReadNextPos()
			{
				// Without a valid header, reading starts just after the byte order mark.
				long nextPos = BomLen;
				m_stream.Position = nextPos;

				// 25 bytes hold two 3-byte ✹ delimiters and up to 19 digits, enough for any long.
				var utf8strBytes = new byte[25];
				m_stream.Read(utf8strBytes, 0, utf8strBytes.Length);

				string utf8Str = Encoding.UTF8.GetString(utf8strBytes);
				if (utf8Str.StartsWith(HeaderDelimiter, StringComparison.Ordinal))
				{
					int delim2 = utf8Str.IndexOf(HeaderDelimiter, 1, StringComparison.Ordinal);
					if (delim2 > 0)
					{
						// ✹ is one UTF-16 char, so the digits lie between index 1 and the second
						// delimiter; e.g. "✹1234✹" resumes at byte 1234.
						nextPos = Convert.ToInt64(utf8Str.Substring(1, delim2 - 1), CultureInfo.InvariantCulture);
					}
				}

				m_stream.Position = nextPos;
			}

			public void WriteNextPos()
			{
				long pos = m_stream.Position;

				// The header is written over the bytes right after the byte order mark, and the
				// stream position is restored afterwards so reading continues where it was.
				byte[] hdr = Encoding.UTF8.GetBytes(HeaderDelimiter + m_bytePos.ToString() + HeaderDelimiter);

				m_stream.Position = BomLen;
				m_stream.Write(hdr, 0, hdr.Length);

				m_stream.Position = pos;
			}

			/// <summary> Read a UTF8 encoded line. Lines are delineated by '\r', '\n' or '\r' followed by '\n' </summary>
			public string ReadLine()
			{
				// An empty buffer that cannot be refilled means end of file.
				if (m_charPos == m_charLen && ReadBuffer() == 0)
				{
					// EOF
					return null;
				}

				StringBuilder sb = null;
				do
				{
					int i = m_charPos;
					do
					{
						char ch = m_charBuffer[i];
						// Note: CR or LF technically allowed within a property value, but ignore it - nobody should ever do that :)
						if (ch == '\r' || ch == '\n')
						{
							string s = sb != null ? sb.Append(m_charBuffer, m_charPos, i - m_charPos).ToString() : new string(m_charBuffer, m_charPos, i - m_charPos);
							// Advances the byte offset by the encoded size of the line, then by
							// one for the line break below.
							m_bytePos += Encoding.UTF8.GetByteCount(m_charBuffer, m_charPos, i - m_charPos);

							m_charPos = i + 1;
							// A CR directly followed by LF counts as one line break; the buffer is
							// refilled if the CR was its last char.
							if (ch == '\r' && (m_charPos < m_charLen || ReadBuffer() > 0) && m_charBuffer[m_charPos] == '\n')
							{
								// Handle CR LF
								m_bytePos++;
								m_charPos++;
							}

							m_bytePos++;

							return s;
						}
						i++;
					} while (i < m_charLen);

					// The line runs past the buffer end: keep what was read and refill.
					i = m_charLen - m_charPos;
					if (sb == null) sb = new StringBuilder(i + 80);
					sb.Append(m_charBuffer, m_charPos, i);
				} while (ReadBuffer() > 0);

				// At end of file a last line without a line break is returned as is.
				return sb.ToString();
			}

			private int ReadBuffer()
			{
				// Records the byte offset where the new buffer starts; ReadLine adds the size of
				// each line consumed from it.
				m_bytePos = m_stream.Position;

				m_charPos = m_charLen = 0;

				int byteLen;
				do
				{
					byteLen = m_stream.Read(m_byteBuffer, 0, m_byteBuffer.Length);
					if (byteLen == 0) return 0;  // EOF

					// The decoder carries an incomplete multi-byte sequence over to the next read,
					// and the loop reads again if a read gave no whole char.
					m_charLen += m_decoder.GetChars(m_byteBuffer, 0, byteLen, m_charBuffer, m_charLen);
				} while (m_charLen == 0);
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
		/// Log file writer used both for the folder mode's text log and for backlog files, with
		/// ".SplunkBacklog" as its extension; each WriteBatch call writes one line.
		/// </summary>
		private class SplunkBacklogProvider : LogFileProvider
		{
			public static SplunkBacklogProvider Create(string name, string baseFileName = null, bool? appendMode = null, int? sizeLimit = null, int? trailCount = null, bool? processSafe = null)
			{
				return Create(
					() => new SplunkBacklogProvider(name),
					name, baseFileName, appendMode, sizeLimit, trailCount, processSafe
				);
			}

			public SplunkBacklogProvider(string name)
				: base(name)
			{
			}

			public void WriteBatch(StringBuilder sb)
			{
				// Appends the line break to the caller's builder before writing; callers clear it
				// afterwards.
				base.WriteFile(sb.AppendLine().ToString());
			}

			public void WriteBatch(string line)
			{
				base.WriteFile(line + "\n");
			}

			protected internal override string DefaultFileExtension
			{
				get
				{
					return ".SplunkBacklog";
				}
			}
		}

		/// <summary>
		/// Fixed-size ring of recent values with a running total.
		/// </summary>
		private struct MovingAverage
		{
			private readonly long[] m_data;
			private int m_tail;
			private int m_size;
			private long m_total;

			public MovingAverage(int maxSize)
			{
				m_data = new long[maxSize];
				m_tail = -1;
				// Size starts at 1, so Average is 0 before any Record and never divides by zero.
				m_size = 1;
				m_total = 0;
			}

			public void Record(long value)
			{
				// Until the ring is full the first Record keeps size 1 at slot 0 and later ones
				// grow it; e.g. recording 3 and then 5 gives total 8, size 2 and average 4.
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
					// When full, the tail wraps and the oldest value leaves the total, e.g. with
					// 60 slots tail 59 moves to 0.
					m_tail = (m_tail + 1) % m_size;
					m_total -= m_data[m_tail];
				}

				m_total += value;
				m_data[m_tail] = value;
			}

			public long Average
			{
				get
				{
					// Integer division, so the average rounds toward zero.
					return m_total / m_size;
				}
			}
		}

		#endregion Splunk Backlog Support

		#region IDisposable

		public bool IsDisposed
		{
			get
			{
				return m_isDisposed;
			}
		}

		private bool m_isDisposed;

		/// <summary>
		/// Mechanism to enable using SplunkSender instance from "using(...){...}" blocks
		/// </summary>
		public void Dispose()
		{
			lock (s_instances)
			{
				// Decremented under the registry lock so GetInstance cannot hand out this instance
				// between the count reaching zero and its removal from s_instances.
				if (Interlocked.Decrement(ref m_refCount) == 0)
				{
					try
					{
						var key = m_registryKey;
						s_instances.Remove(key);
						Dispose(true);
					}
					finally
					{
						GC.SuppressFinalize(this);
					}
				}
			}
		}

		/// <summary>
		/// Insurance against client cloud or workspace cloud multitenant use-cases, to ensure the tempfiles which
		/// any SplunkSender instance might have opened in the past will be closed easily.
		/// </summary>
		~SplunkSender()
		{
			// Calls Dispose(false), which returns without doing any work.
			Dispose(false);
		}

		private void Dispose(bool disposing)
		{
			// With disposing false this returns at once, so the worker stops and resources are
			// released only through Dispose().
			if (!disposing)
			{
				return;
			}

			try
			{
				// The worker is stopped first so it no longer posts or reads the backlog while the
				// client, token source and reader are released; each step has its own try so one
				// failure does not skip the rest.
				StopWorkerThread();
			}
			catch (Exception ex)
			{
				try
				{
					m_traceModule.TraceError("SplunkSender.WorkerThread - Error: {0}", ex);
					InMemoryTracing.Flush();
				}
				catch { }
			}

			try
			{
				DisposeHttpClient();
			}
			catch (Exception ex)
			{
				try
				{
					m_traceModule.TraceError("SplunkSender.WorkerThread - Error: {0}", ex);
					InMemoryTracing.Flush();
				}
				catch { }
			}

			try
			{
				DisposeCancellationTokenSource();
			}
			catch (Exception ex)
			{
				try
				{
					m_traceModule.TraceError("SplunkSender.WorkerThread - Error: {0}", ex);
					InMemoryTracing.Flush();
				}
				catch { }
			}

			try
			{
				DisposeBacklogReader();
			}
			catch (Exception ex)
			{
				try
				{
					m_traceModule.TraceError("SplunkSender.WorkerThread - Error: {0}", ex);
					InMemoryTracing.Flush();
				}
				catch { }
			}

			// Set even if a step above failed, since each failure was only traced.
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

		#endregion IDisposable
	}
}
