using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

#nullable enable

namespace Obrotro.Diagnostics.Tracing
{
    #region CdfProvider

    /// <summary>
    /// Provides TraceContext provider that supports CDF log file.
    /// </summary>
    /// <summary>
    /// Provides CDP provider for TraceVerbose, TraceWarning, TraceError, TracePerformance, TraceEntryExit.
    /// </summary>
    public class CdfProvider : CtxTraceListener, ITraceProvider, ITraceProviderInfo, ICdfProviderBackend
    {
        /// <summary>
        /// Default module name of the shared back-end provider.
        /// </summary>
        public const string DefaultBackendModuleName = "CdfShared";

        #region TraceXXX methods

        #region TraceXXX without TC

        /// <summary>
        /// Tracing verbose activities.
        /// </summary>
        /// <param name="message">The format message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string message)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Verbose, message));
        }

        /// <summary>
        /// Tracing verbose activities.
        /// </summary>
        /// <param name="format">The format message</param>
        /// <param name="args">Used to format message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string format, params Object[] args)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Verbose, format, args));
        }

        /// <summary>
        /// Tracing informational activities.
        /// </summary>
        /// <param name="message">The message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string message)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Information, message));
        }

        /// <summary>
        /// Tracing informational activities.
        /// </summary>
        /// <param name="format">The format message</param>
        /// <param name="args">Used to format message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string format, params Object[] args)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Information, format, args));
        }

        /// <summary>
        /// Tracing warning activities.
        /// </summary>
        /// <param name="message">The message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string message)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Warning, message));
        }

        /// <summary>
        /// Tracing warning activities.
        /// </summary>
        /// <param name="format">The format message</param>
        /// <param name="args">Used to format message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string format, params Object[] args)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Warning, format, args));
        }

        /// <summary>
        /// Tracing error activities.
        /// </summary>
        /// <param name="message">The message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string message)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Error, message));
        }

        /// <summary>
        /// Tracing error activities.
        /// </summary>
        /// <param name="format">The format message</param>
        /// <param name="args">Used to format message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string format, params Object[] args)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Error, format, args));
        }

        /// <summary>
        /// Tracing entry-exit activities.
        /// </summary>
        /// <param name="message">The message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit([CallerMemberName] string message = "")
        {
            Enqueue(new TC(m_moduleName, TraceCategory.EntryExit, message));
        }

        /// <summary>
        /// Tracing entry-exit activities.
        /// </summary>
        /// <param name="format">The format message</param>
        /// <param name="args">Used to format message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(string format, params Object[] args)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.EntryExit, format, args));
        }

        /// <summary>
        /// Tracing performance activities.
        /// </summary>
        /// <param name="message">The message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string message)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Performance, message));
        }

        /// <summary>
        /// Tracing performance activities.
        /// </summary>
        /// <param name="format">The format message</param>
        /// <param name="args">Used to format message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string format, params Object[] args)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Performance, format, args));
        }

        #endregion TraceXXX without TC

        #region TraceXXX with TC

        /// <summary>
        /// Tracing verbose activities.
        /// </summary>
        /// <param name="traceContext">The trace context that gets preserved for various sink and formatter</param>
        /// <param name="message">The format message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string message)
        {
            if (traceContext is null)
            {
                throw new ArgumentNullException(nameof(traceContext));
            }
            // The caller's context object is reused and overwritten. Its time, module, category
            // and thread id reflect this call, and it must not be modified again until the
            // consumer has written it.
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Verbose;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        /// Tracing verbose activities.
        /// </summary>
        /// <param name="traceContext">The trace context that gets preserved for various sink and formatter</param>
        /// <param name="format">The format message</param>
        /// <param name="args">Used to format message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string format, params Object[] args)
        {
            if (traceContext is null)
            {
                throw new ArgumentNullException(nameof(traceContext));
            }
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Verbose;
            traceContext.m_format = format;
            // Without this, a format string containing braces is written unformatted.
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        /// Tracing informational activities.
        /// </summary>
        /// <param name="traceContext">The trace context that gets preserved for various sink and formatter</param>
        /// <param name="message">The message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string message)
        {
            if (traceContext is null)
            {
                throw new ArgumentNullException(nameof(traceContext));
            }
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Information;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        /// Tracing informational activities.
        /// </summary>
        /// <param name="traceContext">The trace context that gets preserved for various sink and formatter</param>
        /// <param name="format">The format message</param>
        /// <param name="args">Used to format message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string format, params Object[] args)
        {
            if (traceContext is null)
            {
                throw new ArgumentNullException(nameof(traceContext));
            }
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Information;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        /// Tracing warning activities.
        /// </summary>
        /// <param name="traceContext">The trace context that gets preserved for various sink and formatter</param>
        /// <param name="message">The message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string message)
        {
            if (traceContext is null)
            {
                throw new ArgumentNullException(nameof(traceContext));
            }
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Warning;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        /// Tracing warning activities.
        /// </summary>
        /// <param name="traceContext">The trace context that gets preserved for various sink and formatter</param>
        /// <param name="format">The format message</param>
        /// <param name="args">Used to format message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string format, params Object[] args)
        {
            if (traceContext is null)
            {
                throw new ArgumentNullException(nameof(traceContext));
            }
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Warning;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        /// Tracing error activities.
        /// </summary>
        /// <param name="traceContext">The trace context that gets preserved for various sink and formatter</param>
        /// <param name="message">The message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string message)
        {
            if (traceContext is null)
            {
                throw new ArgumentNullException(nameof(traceContext));
            }
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Error;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        /// Tracing error activities.
        /// </summary>
        /// <param name="traceContext">The trace context that gets preserved for various sink and formatter</param>
        /// <param name="format">The format message</param>
        /// <param name="args">Used to format message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string format, params Object[] args)
        {
            if (traceContext is null)
            {
                throw new ArgumentNullException(nameof(traceContext));
            }
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Error;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        /// Tracing entry-exit activities.
        /// </summary>
        /// <param name="traceContext">The trace context that gets preserved for various sink and formatter</param>
        /// <param name="message">The message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string message = "")
        {
            if (traceContext is null)
            {
                throw new ArgumentNullException(nameof(traceContext));
            }
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.EntryExit;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        /// Tracing entry-exit activities.
        /// </summary>
        /// <param name="traceContext">The trace context that gets preserved for various sink and formatter</param>
        /// <param name="format">The format message</param>
        /// <param name="args">Used to format message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string format, params Object[] args)
        {
            if (traceContext is null)
            {
                throw new ArgumentNullException(nameof(traceContext));
            }
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.EntryExit;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        /// Tracing performance activities.
        /// </summary>
        /// <param name="traceContext">The trace context that gets preserved for various sink and formatter</param>
        /// <param name="message">The message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string message)
        {
            if (traceContext is null)
            {
                throw new ArgumentNullException(nameof(traceContext));
            }
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Performance;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        /// Tracing performance activities.
        /// </summary>
        /// <param name="traceContext">The trace context that gets preserved for various sink and formatter</param>
        /// <param name="format">The format message</param>
        /// <param name="args">Used to format message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string format, params Object[] args)
        {
            if (traceContext is null)
            {
                throw new ArgumentNullException(nameof(traceContext));
            }
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Performance;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        #endregion TraceXXX with TC

        #endregion TraceXXX methods

        #region TraceListener methods

        public override bool IsThreadSafe
        {
            get { return true; }
        }

        public override void ListenerWrite(TraceEventCache eventCache, string source, TraceCategory traceCategory, string message)
        {
            // The provider may be created as a TraceSource listener without explicit
            // initialization, and the queue must exist before Enqueue reads s_buffer1.
            InitializeListenerIfNeeded();
            Enqueue(new TC(m_moduleName, traceCategory, message));
        }

        #endregion TraceListener methods

        #region Write
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(TraceCategory traceCategory, string message)
        {
            Enqueue(new TC(m_moduleName, traceCategory, message));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(TraceCategory traceCategory, string format, Object[] args)
        {
            Enqueue(new TC(m_moduleName, traceCategory, format, args));
        }

        void ICdfProviderBackend.Write(TC traceContext, string message, string comment)
        {
            // Delegates to the shared backend, bypassing the queue, so the write is synchronous on
            // the caller's thread.
            s_backend!.Write(traceContext, message, comment);
        }
        #endregion Write

        #region DescendantsInterface
        #region Static members
        private static string s_backendModuleName = DefaultBackendModuleName;
        private static SettingGetter s_settingGetter = TraceProviderFactory.SettingGetter;
        private static ChangeCategoryFilter s_backendChangeCategoryFilter = DefaultBackendChangeCategoryFilter;

        public static string BackendModuleName
        {
            get { return s_backendModuleName; }
            set { s_backendModuleName = value ?? DefaultBackendModuleName; }
        }

        public new static SettingGetter BackendSettingGetter
        {
            get { return s_settingGetter; }
            set { s_settingGetter = value ?? TraceProviderFactory.SettingGetter; }
        }

        public new static ChangeCategoryFilter BackendChangeCategoryFilter
        {
            get { return s_backendChangeCategoryFilter; }
            set { s_backendChangeCategoryFilter = value ?? DefaultBackendChangeCategoryFilter; }
        }

        public static ChangeCategoryFilter DefaultBackendChangeCategoryFilter
        {
            // Returns a new no-op filter on each read, so the backend ignores category changes
            // unless a filter is supplied.
            get { return new ChangeCategoryFilter(static (provider, category) => { }); }
        }
        #endregion Static members
        #endregion DescendantsInterface

        #region QueueConsumer
        #region Construction

        // Do not alter the order of these properties because the static fields need to be initialized in the specific order!
        #region Autoexit

        /// <summary>
        /// If this property is set to <c>true</c> (the default) a handler will be installed in the registration process
        /// to stop the consumer thread when the <see cref="AppDomain.DomainUnload"/> event occurs. If you do not want
        /// this to happen, set this property to <c>false</c> before <see cref="InitQueue"/> is executed.
        /// </summary>
        public static bool AutoExitOnDomainUnload { get; set; } = true;

        /// <summary>
        /// If this property is set to <c>true</c> (the default) a handler will be installed in the registration process
        /// to stop the consumer thread when the <see cref="AppDomain.ProcessExit"/> event occurs. If you do not want
        /// this to happen, set this property to <c>false</c> before <see cref="InitQueue"/> is executed.
        /// </summary>
        public static bool AutoExitOnProcessExit { get; set; } = true;
        #endregion Autoexit

        #region ThrowOnDisposed
        /// <summary>
        /// This flag influences the way the occurrence of disposing the <see cref="CdfProvider"/> infrastructure is dealt with.
        /// The default value is <c>false</c> which means the exception is not propagated and the call that caused the
        /// occurrence is swallowed. If it is set to <c>true</c> then the <see cref="CdfProvider"/> exception is thrown.
        /// </summary>
        public static bool ThrowOnDisposed { get; set; } = false;
        #endregion ThrowOnDisposed

        #region ThreadingParameters
        /// <summary>
        /// Inits or changes the size of the circle buffers. The default circle buffer size is 65536. The minimum value is 1024.
        /// </summary>
        public static int BufferSize
        {
            get
            {
                return s_maxSlot + 1;
            }

            set
            {
                // The stored value is the highest index, so a value of 1024 gives 1024 slots.
                // Buffers are only allocated in InitQueue, so a change takes effect only if it is
                // made before the first provider is initialized.
                if (Interlocked.Add(ref s_queueRef, 0) == 0)
                {
                    s_maxSlot = Math.Max(1024, value) - 1;
                }
            }
        }

        /// <summary>
        /// Sets the background priority that will be used up on the queue consumer thread creation. The default value is <see cref="ThreadPriority.Normal"/>.
        /// </summary>
        public static ThreadPriority BackgroundPriority
        {
            get
            {
                return s_backgroundPriority;
            }

            set
            {
                s_backgroundPriority = value;

                // Reads s_thread once because it can be set to null concurrently during shutdown.
                var t = s_thread;
                if (t != null)
                {
                    t.Priority = s_backgroundPriority;
                }
            }
        }
        #endregion ThreadingParameters

        #region AutoFlush
        /// <summary>
        /// Gets or sets the automatic flushing parameter.
        /// </summary>
        public static bool AutoFlush
        {
            get
            {
                // The getter reports whether a flush target is actually set, which can differ from
                // the requested s_autoFlush, for example when the backend is not a
                // LogFileProvider.
                return s_logFileProvider != null;
            }

            set
            {
                s_autoFlush = value;
                if (value && s_logFileProvider == null)
                {
                    // The cast yields null when the backend is not a LogFileProvider, and in that
                    // case flushing stays off.
                    Interlocked.Exchange(ref s_logFileProvider, s_backend as LogFileProvider);
                }
                else if (!value && s_logFileProvider != null)
                {
                    Interlocked.Exchange(ref s_logFileProvider, null);
                }
            }
        }
        #endregion
        #region Exit
        /// <summary>
        /// Queue consumer thread stopping. Call this method from the overridden <see cref="Dispose"/> method.
        /// </summary>
        /// <param name="millisecondsTimeout">Timeout for performing all queued items in the queue.</param>
        public static void Exit(int millisecondsTimeout)
        {
            var t = s_thread;
            if (t != null)
            {
                try
                {
                    // Raises the consumer's priority so it drains promptly. Changing the priority
                    // of a thread that has already ended throws ThreadStateException, which is
                    // ignored.
                    t.Priority = ThreadPriority.Normal;
                }
                catch (ThreadStateException)
                {
                    // Ignored => event close
                }

                // Polls with exponential backoff of 1, 2, 4 and so on up to 512 ms until nothing
                // is pending or the timeout passes. Join returns early if the thread ends.
                var maximum_interval = 1;
                var stopwatch = Stopwatch.StartNew();

                while (Interlocked.Add(ref s_pending, 0) > 0 && stopwatch.ElapsedMilliseconds < millisecondsTimeout)
                {
                    t.Join(maximum_interval);
                    if (maximum_interval < 512)
                    {
                        maximum_interval *= 2;
                    }
                }

                // Only the caller that wins this exchange stops the thread, so concurrent Exit and
                // UninitQueue calls do not stop it twice.
                t = Interlocked.Exchange(ref s_thread, null);
                if (t != null)
                {
                    Stop(t, millisecondsTimeout);
                }
            }
        }

        /// <summary>
        /// Wait until all provided tracing messages handled.
        /// </summary>
        /// <param name="millisecondsTimeout"></param>
        public static void Wait(int millisecondsTimeout)
        {
            var t = s_thread;
            if (t != null)
            {
                // The original priority is saved and restored in the finally block, so Wait only
                // boosts the thread while it is waiting.
                var priority = t.Priority;
                try
                {
                    t.Priority = ThreadPriority.Normal;
                }
                catch (ThreadStateException)
                {
                    // Ignored
                }
                try
                {
                    var maximum_interval = 1;
                    var stopwatch = Stopwatch.StartNew();

                    while (Interlocked.Add(ref s_pending, 0) > 0 && stopwatch.ElapsedMilliseconds < millisecondsTimeout)
                    {
                        t.Join(maximum_interval);

                        if (maximum_interval < 512)
                        {
                            maximum_interval *= 2;
                        }
                    }
                }
                finally
                {
                    try
                    {
                        t.Priority = priority;
                    }
                    catch (ThreadStateException)
                    {
                        // Ignored
                    }
                }
            }
        }

        #endregion

        #region Private part

        /// <summary>
        /// Worst case limit int array index.
        /// </summary>
        private static int s_maxSlot = 65535;

        /// <summary>
        /// Queue reference counter.
        /// </summary>
        private static int s_queueRef = 0;

        /// <summary>
        /// Thread priority backing field.
        /// </summary>
        private static ThreadPriority s_backgroundPriority = ThreadPriority.Normal;

        /// <summary>
        /// First circle buffer.
        /// </summary>
        private static Buffer? s_buffer1;

        /// <summary>
        /// Second circle buffer.
        /// </summary>
        private static Buffer? s_buffer2;

        /// <summary>
        /// Queue serializer event.
        /// </summary>
        private static AutoResetEvent s_event = new AutoResetEvent(false);

        /// <summary>
        /// Requested automatic flushing setting.
        /// </summary>
        private static bool s_autoFlush = true;

        /// <summary>
        /// Number of pending requests in the write queue.
        /// </summary>
        private static int s_pending = 0;

        /// <summary>
        /// Consumer thread.
        /// </summary>
        private static Thread? s_thread;

        /// <summary>
        /// Back-end provider used to write the items.
        /// </summary>
        private static ICdfProviderBackend? s_backend;

        /// <summary>
        /// Log file provider flushed after each processed batch when automatic flushing is on.
        /// </summary>
        private static LogFileProvider? s_logFileProvider;

        /// <summary>
        /// Init queue if needed.
        /// </summary>
        private static void InitQueue()
        {
            // Only the first provider to initialize allocates the buffers and starts the consumer.
            // Later providers share them through the reference count.
            if (Interlocked.Increment(ref s_queueRef) == 1)
            {
                s_buffer1 = new Buffer {
                    m_vector = new TC[s_maxSlot + 1]
                };

                s_buffer2 = new Buffer {
                    m_vector = new TC[s_maxSlot + 1]
                };

                if (s_event == null)
                {
                    s_event = new AutoResetEvent(false);
                }

                s_thread = new Thread(ConsumerThread)
                {
                    Priority = s_backgroundPriority,
                    IsBackground = true,
                    Name = nameof(CdfProvider) + "." + nameof(ConsumerThread)
                };

                s_thread.Start();

                // These handlers run Exit with one second to drain pending messages before the
                // process or domain goes away. Errors are logged rather than thrown out of the
                // event.
                if ( AutoExitOnDomainUnload )
                {
                    AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
                    {
                        try
                        {
                            Exit(1000);
                        }
                        catch (Exception ex)
                        {
                            TraceModules.System.TraceError(ex.ToString());
                        }
                    };
                }

                if ( AutoExitOnProcessExit )
                {
                    AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
                    {
                        try
                        {
                            Exit(1000);
                        }
                        catch (Exception ex)
                        {
                            TraceModules.System.TraceError(ex.ToString());
                        }
                    };
                }
            }
        }

        /// <summary>
        /// Uninit queue if needed.
        /// </summary>
        private static void UninitQueue()
        {
            // The consumer is stopped only when the last provider is disposed, and it gets 500 ms
            // to finish.
            if (Interlocked.Decrement(ref s_queueRef) == 0)
            {
                var t = Interlocked.Exchange(ref s_thread, null);
                if (t != null)
                {
                    Stop(t, 500);
                }
            }
        }

        /// <summary>
        /// Stop
        /// </summary>
        /// <param name="t"></param>
        /// <param name="millisecondsTimeout"></param>
        private static void Stop(Thread t, int millisecondsTimeout)
        {
            // Setting s_event to null makes Enqueue treat further traces as disposal. Set wakes
            // the consumer so that its WaitOne either returns or throws once the event is closed,
            // and it can then see that s_thread is null.
            AutoResetEvent? e = Interlocked.Exchange(ref s_event, null);

            try
            {
                e.Set();
            }
            catch (Exception ex)
            {
                TraceModules.System.TraceError(ex.ToString());
            }

            try
            {
                e.Close();
            }
            catch (Exception ex)
            {
                TraceModules.System.TraceError(ex.ToString());
            }

            try
            {
                // Raises priority so the final drain is not starved while Join waits.
                t.Priority = ThreadPriority.Normal;
            }
            catch (ThreadStateException)
            {
                // Expected exception if the thread stopped inside consumer loop and ready to exit
            }
            catch (Exception ex)
            {
                TraceModules.System.TraceError(ex.ToString());
            }

            try
            {
                t.Join(millisecondsTimeout);
            }
            catch (Exception ex)
            {
                TraceModules.System.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Enqueue CDP message.
        /// </summary>
        /// <param name="traceContext"></param>
        internal static void Enqueue(TC traceContext)
        {
            // Fast rejection: once the active buffer's slot counter has passed s_maxSlot the
            // buffer is full and the message is dropped without blocking the caller. Messages are
            // lost, not queued, when the consumer falls behind by more than BufferSize entries.
            var vsb = s_buffer1!;
            if (vsb.m_slot > s_maxSlot)
            {
                return;
            }

            Buffer? vwb;
            int snapshot, newSnapshot;
            // Claims a slot by incrementing the counter of whichever buffer is currently active.
            // The loop retries when the increment did not move past the value read, which happens
            // when the consumer swapped buffers and reset the slot to int.MinValue between the
            // read and the increment.
            do
            {
                vwb = s_buffer1!;
                snapshot = vwb.m_slot;
                newSnapshot = Interlocked.Increment(ref vwb.m_slot);
            }
            while (newSnapshot <= snapshot || newSnapshot < 0);

            // The counter starts at -1, so the first writer gets index 0. With the default
            // s_maxSlot of 65535, indices 0..65535 are valid and the 65537th concurrent writer
            // gets 65536 and is dropped here.
            if (newSnapshot > s_maxSlot)
            {
                return;
            }

            // The slot is reserved before the element is stored, so the consumer may see the
            // counter advanced while this entry is still null. That is why the consumer spins on
            // null entries.
            vwb.m_vector![newSnapshot] = traceContext;

            // Only the transition of s_pending from 0 to 1 signals the consumer. Later writers
            // rely on the consumer looping while s_pending stays above zero, which keeps the
            // number of event signals low under load.
            if (Interlocked.Increment(ref s_pending) == 1)
            {
                // The event may already be closed or replaced by null by Stop during shutdown.
                // Both cases are swallowed by default and turned into ObjectDisposedException only
                // when ThrowOnDisposed is set.
                try
                {
                    s_event!.Set();
                }
                catch (ObjectDisposedException ex)
                {
                    if (ThrowOnDisposed)
                        throw new ObjectDisposedException(nameof(CdfProvider), ex);
                }
                catch (NullReferenceException ex)
                {
                    // A null s_event means Stop has run, so it is reported as disposal. Any other
                    // NullReferenceException is rethrown unchanged.
                    if (ThrowOnDisposed)
                    {
                        if (s_event == null)
                            throw new ObjectDisposedException(nameof(CdfProvider), ex);
                        else
                            throw;
                    }
                }
            }
        }

        /// <summary>
        /// Consumer thread function.
        /// </summary>
        private static void ConsumerThread()
        {
            try
            {
                do
                {
                    var slot = 0;

                    // Waiting event - sleeping cycle
                    try
                    {
                        s_event!.WaitOne();
                    }
                    catch
                    {
                        if (Interlocked.Add(ref s_pending, 0) <= 0)
                        {
                            break;
                        }
                    }

                    do
                    {
                        // Swap circle buffers
                        var sb = Interlocked.Exchange(ref s_buffer1, s_buffer2)!;
                        s_buffer2 = sb;

                        // Read snapshot atomically
                        int lastSlot;
                        // Atomically reads the final slot count and replaces it with int.MinValue.
                        // Late writers that still hold a reference to this buffer then get a
                        // negative or non-increasing value and retry on the new active buffer.
                        do
                        {
                            lastSlot = sb.m_slot;
                            slot = Interlocked.CompareExchange(ref sb.m_slot, int.MinValue, lastSlot);
                        } while (lastSlot != slot);

                        // Check something to trace
                        if (slot >= 0)
                        {
                            // Increments past s_maxSlot belong to dropped messages, so draining is
                            // capped at the last valid index.
                            if (slot > s_maxSlot)
                            {
                                slot = s_maxSlot;
                            }

                            var ta = sb.m_vector!;
                            for (var tai = 0; ; tai++)
                            {
                                var traceContext = ta[tai];
                                if (traceContext == null)
                                {
                                    // A writer may have reserved this index but not yet stored its
                                    // element. After about 65 spins the entry is skipped, and it
                                    // is left in the array, where it can be read on a later pass
                                    // over this buffer.
                                    var spinWait = new SpinWait();
                                    for (var spin = 0; spin <= 64 && traceContext == null; spin++)
                                    {
                                        spinWait.SpinOnce();
                                        traceContext = ta[tai];
                                    }
                                }

                                if (traceContext != null)
                                {
                                    // The entry is cleared before writing so that a stale element
                                    // is never mistaken for a new one the next time this buffer is
                                    // reused.
                                    ta[tai] = null;

                                    try
                                    {
                                        // Formatting uses the invariant culture and happens only
                                        // on the consumer thread, so callers never pay the
                                        // formatting cost. A message without args is written
                                        // exactly as given, and braces in it are not interpreted.
                                        if (traceContext.m_replicateTo == null)
                                        {
                                            s_backend!.Write(
                                                traceContext,
                                                 traceContext.m_args == null ? traceContext.m_format :
                                                 String.Format(CultureInfo.InvariantCulture, traceContext.m_format, traceContext.m_args),
                                                traceContext.ToMetadata());
                                        }
                                        else
                                        {
                                            var message = traceContext.m_args == null ? traceContext.m_format :
                                                 String.Format(CultureInfo.InvariantCulture, traceContext.m_format, traceContext.m_args);
                                            var comment = traceContext.ToMetadata();
                                            s_backend!.Write(traceContext, message, comment);
                                            // The same message and metadata are written to every
                                            // replica. m_moduleName is overwritten for each
                                            // target, so after the loop the context carries the
                                            // last replica's module name.
                                            foreach (var cp in traceContext.m_replicateTo)
                                            {
                                                traceContext.m_moduleName = cp.ModuleName;
                                                cp.Write(traceContext, message, comment);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        TraceModules.System.TraceError(ex.ToString());
                                        // Any other exception is logged and draining continues. A
                                        // NullReferenceException ends the consumer thread, and the
                                        // finally block below then disposes the backend.
                                        if (ex is NullReferenceException)
                                            return;
                                    }
                                }

                                // Stops after handling the last claimed index, whether that entry
                                // was written or skipped after spinning.
                                if (tai == slot)
                                {
                                    break;
                                }
                            }
                        }

                        // Resets the buffer to empty, so the first writer after the next swap gets
                        // index 0.
                        Interlocked.Exchange(ref sb.m_slot, -1);
                    }
                    while (Interlocked.Add(ref s_pending, -(slot + 1)) > 0);

                    // With AutoFlush on, the file is flushed once per drained batch rather than
                    // once per message.
                    if (s_logFileProvider != null)
                    {
                        s_logFileProvider.FlushFile();
                    }
                }
                while (s_thread != null);
            }
            catch (Exception ex)
            {
                // When no provider references remain, an exception during teardown is expected and
                // is not logged.
                if (s_queueRef == 0)
                {
                    return;
                }

                TraceModules.System.TraceError(ex.ToString());
            }
            finally
            {
                // The shared backend is disposed exactly once, by whichever path wins the
                // Interlocked.Exchange, and the flush target is cleared first so it is not flushed
                // after disposal.
                if (s_backend != null)
                {
                    Interlocked.Exchange(ref s_logFileProvider, null);

                    var disposable = Interlocked.Exchange(ref s_backend, null) as IDisposable;
                    if (disposable != null)
                    {
                        try
                        {
                            disposable.Dispose();
                        }
                        catch (Exception ex)
                        {
                            TraceModules.System.TraceError(ex.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the object.
        /// </summary>
        /// <param name="disposing"> true if the object is called from Dispose functions</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                UninitQueue();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Circle buffer holding queued trace contexts.
        /// </summary>
        private sealed class Buffer
        {
            public TC[]? m_vector;
            public int m_slot = -1;
        }
        #endregion Private part
        #endregion Construction

        public CdfProvider() : base()
        { }

        public CdfProvider(string name) : base(name)
        { }
        protected override string[] GetSupportedAttributes()
        {
            return new string[] { EnabledAttribute };
        }

        protected internal override CtxTraceListener InitializeProvider(SettingGetterContext context, bool isListener)
        {
            if (s_backend == null)
            {
                // Double-checked lock: the shared backend is created once for all providers.
                lock (SyncRoot)
                {
                    if (s_backend == null)
                    {
                        Interlocked.Exchange(ref s_backend, (ICdfProviderBackend)TraceProviderFactory.CreateProvider(s_backendModuleName, null, s_backendChangeCategoryFilter, (context, key) =>
                        {
                            // Forces the backend's DisposeOnExit setting to false, because the
                            // consumer thread's finally block disposes the backend itself.
                            if (("TraceProvider." + s_backendModuleName + ".DisposeOnExit").Equals(key))
                            {
                                return bool.FalseString;
                            }

                            // Configured settings take precedence. The backend type defaults to
                            // CsvProvider and the base file name defaults to the entry assembly
                            // name with the provider's extension.
                            var result = s_settingGetter(context, key);
                            if (result != null)
                            {
                                return result;
                            }

                            if (("TraceProvider." + s_backendModuleName + ".Type").Equals(key))
                            {
                                return nameof(CsvProvider);
                            }

                            if (StringComparer.OrdinalIgnoreCase.Equals("TraceProvider.baseFilename", key))
                            {
                                var lfp = context.Provider as LogFileProvider;
                                var extension = lfp != null ? lfp.DefaultFileExtension : ".log";
                                return (Assembly.GetEntryAssembly()?? Assembly.GetCallingAssembly()).GetName().Name + extension;
                            }

                            return null;
                        }, null));

                        // Applies a request made before the backend existed, since the setter can
                        // only attach a flush target once the backend is set.
                        AutoFlush = s_autoFlush;
                    }
                }
            }

            // The backend must exist before InitQueue starts the consumer, which writes through
            // s_backend.
            var result = base.InitializeProvider(context, isListener);
            InitQueue();
            return result;
        }
        #endregion QueueConsumer
    }
    #endregion CdfProvider
}
