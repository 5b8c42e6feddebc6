using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Obrotro.Diagnostics.Tracing
{
    public class CdfProvider : CtxTraceListener, ITraceProvider, ITraceProviderInfo, ICdfProviderBackend
    {
        // Name of the unit that handles persistence and logging:
        private const string BackendName = "CdfShared";

        // Size of each of the two inplace buffers:
        private static int s_maxSlot = 64 * 1024 - 1;

        // Priority of the consumer thread:
        private static ThreadPriority s_backgroundPriority = ThreadPriority.Normal;

        // AutoResetEvent Shared signalling between waiting and signalling threads:
        private static AutoResetEvent s_event = new AutoResetEvent(false);

        // reference counter for owners of the queue:
        private static int s_queueRef;

        // control whether the consumer thread flushes the log file after each batch:
        private static bool s_autoFlush = true;

        // buffers:
        private static Buffer s_buffer1;
        private static Buffer s_buffer2;
        // counter of the number of traces remaining to be processed from all buffers:
        private static int s_pending;

        // the consumer thread and its representation:
        private static Thread s_thread;

        // unit that handles persistence and logging:
        private static ICdfProviderBackend s_backend;
        private static readonly object s_backendLock = new object();

        // log file provider flushed by the consumer thread while AutoFlush is on:
        private static LogFileProvider s_logFileProvider;

        ///////////////////////////////////////////////////////////////////////
        //
        //  Public ICdfProviderBackend Interfaces
        //
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        ///   TraceVerbose implicitly creating <c>TC</c> context.
        /// </summary>
        /// <param name="message">Actual message.</param>
        public void TraceVerbose(string message)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Verbose, message));
        }

        /// <summary>
        ///   TraceVerbose implicitly creating <c>TC</c> context.
        /// </summary>
        /// <param name="format">
        ///   <c>String.Format()</c> format expression.
        /// </param>
        /// <param name="args">Arguments passed to format.</param>
        /// <remarks>
        ///   Please refer to StringBuilder.AppendFormat for <c>format</c>.
        /// </remarks>
        public void TraceVerbose(string format, params object[] args)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Verbose, format, args));
        }

        /// <summary>
        ///   <c>TraceInformation()</c> implicitly creating <c>TC</c> context.
        /// </summary>
        /// <param name="message">Actual message.</param>
        public void TraceInformation(string message)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Information, message));
        }

        /// <summary>
        ///   <c>TraceInformation()</c> implicitly creating <c>TC</c> context.
        /// </summary>
        /// <param name="format">
        ///   <c>String.Format()</c> format expression.
        /// </param>
        /// <param name="args">Arguments passed to format.</param>
        /// <remarks>
        ///   Please refer to StringBuilder.AppendFormat for <c>format</c>.
        /// </remarks>
        public void TraceInformation(string format, params object[] args)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Information, format, args));
        }

        /// <summary>
        ///   <c>TraceWarning()</c> implicitly creating <c>TC</c> context.
        /// </summary>
        /// <param name="message">Actual message.</param>
        public void TraceWarning(string message)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Warning, message));
        }

        /// <summary>
        ///   <c>TraceWarning()</c> implicitly creating <c>TC</c> context.
        /// </summary>
        /// <param name="format">
        ///   <c>String.Format()</c> format expression.
        /// </param>
        /// <param name="args">Arguments passed to format.</param>
        /// <remarks>
        ///   Please refer to StringBuilder.AppendFormat for <c>format</c>.
        /// </remarks>
        public void TraceWarning(string format, params object[] args)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Warning, format, args));
        }

        /// <summary>
        ///   <c>TraceError()</c> implicitly creating <c>TC</c> context.
        /// </summary>
        /// <param name="message">Actual message.</param>
        public void TraceError(string message)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Error, message));
        }

        /// <summary>
        ///   <c>TraceError()</c> implicitly creating <c>TC</c> context.
        /// </summary>
        /// <param name="format">
        ///   <c>String.Format()</c> format expression.
        /// </param>
        /// <param name="args">Arguments passed to format.</param>
        /// <remarks>
        ///   Please refer to StringBuilder.AppendFormat for <c>format</c>.
        /// </remarks>
        public void TraceError(string format, params object[] args)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Error, format, args));
        }

        /// <summary>
        ///   <c>TraceEntryExit()</c> implicitly creating <c>TC</c> context.
        /// </summary>
        /// <param name="message">Actual message.</param>
        public void TraceEntryExit(string message)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.EntryExit, message));
        }

        /// <summary>
        ///   <c>TraceEntryExit()</c> implicitly creating <c>TC</c> context.
        /// </summary>
        /// <param name="format">
        ///   <c>String.Format()</c> format expression.
        /// </param>
        /// <param name="args">Arguments passed to format.</param>
        /// <remarks>
        ///   Please refer to StringBuilder.AppendFormat for <c>format</c>.
        /// </remarks>
        public void TraceEntryExit(string format, params object[] args)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.EntryExit, format, args));
        }

        /// <summary>
        ///   <c>TracePerformance()</c> implicitly creating <c>TC</c> context.
        /// </summary>
        /// <param name="message">Actual message.</param>
        public void TracePerformance(string message)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Performance, message));
        }

        /// <summary>
        ///   <c>TracePerformance()</c> implicitly creating <c>TC</c> context.
        /// </summary>
        /// <param name="format">
        ///   <c>String.Format()</c> format expression.
        /// </param>
        /// <param name="args">Arguments passed to format.</param>
        /// <remarks>
        ///   Please refer to StringBuilder.AppendFormat for <c>format</c>.
        /// </remarks>
        public void TracePerformance(string format, params object[] args)
        {
            Enqueue(new TC(m_moduleName, TraceCategory.Performance, format, args));
        }

        /// <summary>
        ///   Similar to <c>TraceVerbose</c> without the need to create a temporary <c>TC</c>.
        /// </summary>
        /// <param name="traceContext"><c>TC</c> context with all members initialized
        ///   except: <c>m_time</c></param>
        /// <param name="message">Actual message.</param>
        /// <remarks>
        ///   provider is responsible to initialize properly all members in the <c>TC</c> object
        ///   (except for <c>m_time</c>).
        /// </remarks>
        /// <seealso cref="TC">TC</seealso>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string message)
        {
            // The caller's TC object itself is queued and stays referenced until the consumer
            // writes it. It should not be reused before then.
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Verbose;
            traceContext.m_format = message;
            // The thread id is taken here on the calling thread, because the write runs later on
            // the consumer thread.
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        ///   Similar to <c>TraceVerbose</c> without the need to create a temporary <c>TC</c>.
        /// </summary>
        /// <param name="traceContext"><c>TC</c> context with all members initialized
        ///   except: <c>m_time</c></param>
        /// <param name="format">
        ///   <c>String.Format()</c> format expression.
        /// </param>
        /// <param name="args">Arguments passed to format.</param>
        /// <remarks>
        ///   Please refer to StringBuilder.AppendFormat for <c>format</c>.
        /// </remarks>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Verbose;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        ///   Similar to <c>TraceInformation</c> without the need to create
        ///   a temporary <c>TC</c>.
        /// </summary>
        /// <param name="traceContext"><c>TC</c> context with all members initialized
        ///   except: <c>m_time</c></param>
        /// <param name="message">Actual message.</param>
        /// <remarks>
        ///   provider is responsible to make sure all <c>TC</c> members are populated
        ///   except for <c>m_time</c>.
        ///   provider is responsible to initialize the other members of the object
        ///   (except for m_time).
        /// </remarks>
        /// <seealso cref="TC">TC</seealso>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string message)
        {
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Information;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        ///   Similar to <c>TraceInformation</c> without the need to create a temporary <c>TC</c>.
        /// </summary>
        /// <param name="traceContext"><c>TC</c> context with all members initialized
        ///   except: <c>m_time</c></param>
        /// <param name="format">
        ///   <c>String.Format()</c> format expression.
        /// </param>
        /// <param name="args">Arguments passed to format.</param>
        /// <remarks>
        ///   Please refer to StringBuilder.AppendFormat for <c>format</c>.
        /// </remarks>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string format, params object[] args)
        {
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Information;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        ///   Similar to <c>TraceWarning</c> without the need to create a temporary <c>TC</c>.
        /// </summary>
        /// <param name="traceContext"><c>TC</c> context with all members initialized
        ///   except: <c>m_time</c></param>
        /// <param name="message">Actual message.</param>
        /// <remarks>
        ///   provider is responsible to initialize properly all members in the <c>TC</c> object
        ///   (except for <c>m_time</c>).
        /// </remarks>
        /// <seealso cref="TC">TC</seealso>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string message)
        {
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Warning;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        ///   Similar to <c>TraceWarning</c> without the need to create a temporary <c>TC</c>.
        /// </summary>
        /// <param name="traceContext"><c>TC</c> context with all members initialized
        ///   except: <c>m_time</c></param>
        /// <param name="format">
        ///   <c>String.Format()</c> format expression.
        /// </param>
        /// <param name="args">Arguments passed to format.</param>
        /// <remarks>
        ///   Please refer to StringBuilder.AppendFormat for <c>format</c>.
        /// </remarks>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string format, params object[] args)
        {
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Warning;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        ///   Similar to <c>TraceError</c> without the need to create a temporary <c>TC</c>.
        /// </summary>
        /// <param name="traceContext"><c>TC</c> context with all members initialized
        ///   except: <c>m_time</c></param>
        /// <param name="message">Actual message.</param>
        /// <remarks>
        ///   provider is responsible to initialize properly all members in the <c>TC</c> object
        ///   (except for <c>m_time</c>).
        /// </remarks>
        /// <seealso cref="TC">TC</seealso>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string message)
        {
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Error;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        ///   Similar to <c>TraceError</c> without the need to create a temporary <c>TC</c>.
        /// </summary>
        /// <param name="traceContext"><c>TC</c> context with all members initialized
        ///   except: <c>m_time</c></param>
        /// <param name="format">
        ///   <c>String.Format()</c> format expression.
        /// </param>
        /// <param name="args">Arguments passed to format.</param>
        /// <remarks>
        ///   Please refer to StringBuilder.AppendFormat for <c>format</c>.
        /// </remarks>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string format, params object[] args)
        {
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Error;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        ///   Similar to <c>TraceEntryExit</c> without the need to create a temporary <c>TC</c>.
        /// </summary>
        /// <param name="traceContext"><c>TC</c> context with all members initialized
        ///   except: <c>m_time</c></param>
        /// <param name="message">Actual message.</param>
        /// <remarks>
        ///   provider is responsible to initialize properly all members in the <c>TC</c> object
        ///   (except for <c>m_time</c>).
        /// </remarks>
        /// <seealso cref="TC">TC</seealso>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string message)
        {
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.EntryExit;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        ///   Similar to <c>TraceEntryExit</c> without the need to create a temporary <c>TC</c>.
        /// </summary>
        /// <param name="traceContext"><c>TC</c> context with all members initialized
        ///   except: <c>m_time</c></param>
        /// <param name="format">
        ///   <c>String.Format()</c> format expression.
        /// </param>
        /// <param name="args">Arguments passed to format.</param>
        /// <remarks>
        ///   Please refer to StringBuilder.AppendFormat for <c>format</c>.
        /// </remarks>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.EntryExit;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        ///   Similar to <c>TracePerformance</c> without the need to create
        ///   a temporary <c>TC</c>.
        /// </summary>
        /// <param name="traceContext"><c>TC</c> context with all members initialized
        ///   except: <c>m_time</c></param>
        /// <param name="message">Actual message.</param>
        /// <remarks>
        ///   provider is responsible to make sure all <c>TC</c> members are populated
        ///   except for <c>m_time</c>.
        ///   provider is responsible to initialize the other members of the object
        ///   (except for m_time).
        /// </remarks>
        /// <seealso cref="TC">TC</seealso>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string message)
        {
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Performance;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        ///   Similar to <c>TracePerformance</c> without the need to create a temporary <c>TC</c>.
        /// </summary>
        /// <param name="traceContext"><c>TC</c> context with all members initialized
        ///   except: <c>m_time</c></param>
        /// <param name="format">
        ///   <c>String.Format()</c> format expression.
        /// </param>
        /// <param name="args">Arguments passed to format.</param>
        /// <remarks>
        ///   Please refer to StringBuilder.AppendFormat for <c>format</c>.
        /// </remarks>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string format, params object[] args)
        {
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Performance;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        /// <summary>
        ///   <c>IsThreadSafe</c> indicates that the listner could be shared safely by
        /// multiple configurations.
        /// </summary>
        /// <remarks>
        /// <c>IsThreadSafe</c> returns: <c>true</c>
        /// </remarks>
        public override bool IsThreadSafe => true;

        public override void ListenerWrite(TraceEventCache eventCache, String source, TraceCategory traceCategory,
            String message)
        {
            // Listener output goes through the same queue as the direct trace calls.
            InitializeListenerIfNeeded();
            Enqueue(new TC(m_moduleName, traceCategory, message));
        }

        public void Write(TraceCategory traceCategory, String message)
        {
            Enqueue(new TC(m_moduleName, traceCategory, message));
        }

        public void Write(TraceCategory traceCategory, String format, Object[] args)
        {
            Enqueue(new TC(m_moduleName, traceCategory, format, args));
        }

        void ICdfProviderBackend.Write(TC traceContext, string message, string comment)
        {
            // always write to the backend
            s_backend.Write(traceContext, message, comment);
        }

        /// <summary>
        ///   The size of pre-allocated buffers used for trace queue.
        /// </summary>
        /// <remarks>
        ///   <c>BufferSize</c> set/get the buffer size: minimum of 1024 elements.
        /// </remarks>
        public static int BufferSize
        {
            // s_maxSlot is the last index, so the size is one more than it.
            get => s_maxSlot + 1;
            // Values below 1024 are raised to 1024. For example, setting 100 gives s_maxSlot =
            // 1023 and a size of 1024. The buffers are allocated by InitQueue, so a value set
            // while the queue runs is not taken.
            set
            {
                if (Interlocked.Add(ref s_queueRef, 0) == 0)
                    s_maxSlot = Math.Max(1024, value) - 1;
            }
        }

        public static bool AutoExitOnDomainUnload { get; set; } = true;

        public static bool AutoExitOnProcessExit { get; set; } = true;

        public static ThreadPriority BackgroundPriority
        {
            get => s_backgroundPriority;

            set
            {
                s_backgroundPriority = value;

                Thread thread = s_thread;

                // The thread only exists after the first InitQueue. Before that, the value is just
                // stored and used when the thread is created.
                if (thread != null)
                    thread.Priority = s_backgroundPriority;
            }
        }

        /// <summary>
        ///   Write log content to file right away.
        /// </summary>
        /// <remarks>
        /// <c>AutoFlush</c> if set to true the background thread writes the log to file right away.
        /// if set to false the background thread won't write to file; the debugger/caller is
        /// reponsible for calling CdfProvider::AutoFlush = true;
        /// </remarks>
        public static bool AutoFlush
        {
            // This reports whether a flush target is held, not the last value set. If the backend
            // is not a LogFileProvider, it stays false even after being set to true.
            get => s_logFileProvider != null;

            set
            {
                s_autoFlush = value;

                // s_autoFlush is kept so that InitializeProvider can reapply it once the backend
                // exists.
                if (value && s_logFileProvider == null)
                    Interlocked.Exchange(ref s_logFileProvider, s_backend as LogFileProvider);
                else if (!value && s_logFileProvider != null)
                    Interlocked.Exchange(ref s_logFileProvider, null);
            }
        }

        /// <summary>
        /// Exit processing thread
        /// </summary>
        /// <param name="millisecondsTimeout">
        ///       Specifies the time to block before the provider thread exits.
        ///       if the provider thread is still busy processing Trace Content when millisecondsTimeout expires,
        ///       the provider thread forcibly exits, otherwise, the provider thread exits right away.
        /// </param>
        /// <remarks>
        ///   When Exit is called, a final flush/reset is initiated, so if only when Exit returns
        /// it is guaranteed that all previous traces got processed and flushed.
        /// </remarks>
        public static void Exit(int millisecondsTimeout)
        {
            // Exit waits for pending traces with growing Join steps of 1, 2, 4 up to 512 ms. Ten
            // steps add up to about 1023 ms, after which each step is 512 ms until the timeout.
            Thread thread = s_thread; // thread #0

            if (thread != null)
            {
                try
                {
                    // Raise priority so the drain is not starved while Exit waits.
                    // ThreadStateException means the thread is already ending.
                    thread.Priority = ThreadPriority.Normal; // thread #0
                }
                catch (ThreadStateException)
                {
                    // provider thread is ending ...
                }
                int waitTime = 1; // msec

                Stopwatch sw = Stopwatch.StartNew();

                while (Interlocked.Add(ref s_pending, 0) > 0 && sw.ElapsedMilliseconds < millisecondsTimeout)
                {
                    thread.Join(waitTime); // thread #0

                    if (waitTime < 512)
                        waitTime *= 2;
                }

                // Taking s_thread out in one exchange means only one caller stops the thread, and
                // ConsumerThread sees null and leaves its loop.
                thread = Interlocked.Exchange(ref s_thread, null);

                if (thread != null)
                    Stop(thread, millisecondsTimeout);
            }
        }

        /// <summary>
        /// Wait until pending work gets completed, stop and flush the log stream
        /// </summary>
        /// <param name="millisecondsTimeout">
        ///       Specifies the time to block before the provider returns.
        ///       if the provider thread is still busy processing Trace Content when millisecondsTimeout expires,
        ///       the provider thread stops, flushes and returns even if some content is pending.
        /// </param>
        /// <remarks>
        ///   Since provider thread is running with background priority, it can be super slow from time
        ///   to time under CPU contention, so in case Exit is called with a low millisecondsTimeout the
        ///   final flush aren't gurainteed to be committed to file.
        ///   This method is to allow callers to wait until they know provider writer won't be updating
        ///   log file anymore.
        /// </remarks>
        public static void Wait(int millisecondsTimeout)
        {
            Thread thread = s_thread; // thread #0

            if (thread != null)
            {
                // The priority is saved so it can be restored in the finally block. Unlike Exit,
                // Wait leaves the thread running.
                ThreadPriority priority = thread.Priority;

                try
                {
                    thread.Priority = ThreadPriority.Normal; // thread #0
                }
                catch (ThreadStateException)
                {
                    // provider thread is ending ...
                }

                try
                {
                    int waitTime = 1; // msec

                    Stopwatch sw = Stopwatch.StartNew();

                    // Same backoff as Exit. The loop ends when s_pending reaches zero or the
                    // timeout passes, whichever comes first.
                    while (Interlocked.Add(ref s_pending, 0) > 0 && sw.ElapsedMilliseconds < millisecondsTimeout)
                    {
                        thread.Join(waitTime); // thread #0

                        if (waitTime < 512)
                            waitTime *= 2;
                    }
                }
                finally
                {
                    try
                    {
                        thread.Priority = priority; // thread #0
                    }
                    catch (ThreadStateException)
                    {
                        // provider thread is ending ...
                    }
                }
            }
        }

        public CdfProvider()
        {
        }

        public CdfProvider(string name) : base(name)
        {
        }
        protected override string[] GetSupportedAttributes()
        {
            return new[] { EnabledAttribute };
        }

        protected internal override CtxTraceListener InitializeProvider(SettingGetter settingGetter,
            bool isListener)
        {
            // Instansiate provider based on TraceProvider.CdfShared.Type
            if (s_backend == null)
                lock (s_backendLock)
                    if (s_backend == null)
                    {
                        Interlocked.Exchange(ref s_backend,
                            (ICdfProviderBackend)TraceProviderFactory.CreateProvider(BackendName,
                                moduleGuid: null,
                                initCategoryFilter: (category) => { },
                                changeCategoryFilter: (provider, category) => { },
                                settingGetter: (context, key) =>
                                {
                                    // The shared backend is never disposed by the factory. Its
                                    // file lives for the whole lifetime of the provider.
                                    if ("TraceProvider.CdfShared.DisposeOnExit" == key)
                                        return bool.FalseString; // log file is always persisted, full lifetime of provider

                                    string value = TraceProviderFactory.SettingGetter(context, key);

                                    // With no configured type, the backend is a CsvProvider.
                                    if ("TraceProvider.CdfShared.Type" == key)
                                        return value ?? typeof(CsvProvider).Name;

                                    // With no configured name, the file is named from the entry
                                    // assembly plus the backend's extension, or ".log" if the
                                    // backend is not a LogFileProvider.
                                    if ("TraceProvider.baseFilename".Equals(key, StringComparison.OrdinalIgnoreCase))
                                        return value ?? (Assembly.GetEntryAssembly().GetName().Name
                                                         + ((context.Provider as LogFileProvider)?.DefaultFileExtension ?? ".log"));

                                    return value;
                                }));
                        // Apply any AutoFlush value set before the backend existed, now that it
                        // can be cast to LogFileProvider.
                        AutoFlush = s_autoFlush;
                    }

            CtxTraceListener instance = base.InitializeProvider(settingGetter, isListener);

            InitQueue();

            return instance;
        }

        private static void InitQueue()
        {
            // Only the first owner creates the buffers and the thread. Buffer size is fixed at
            // this point, so BufferSize must be set before the first provider is initialized.
            if (Interlocked.Increment(ref s_queueRef) == 1)
            {
                // initialize shared bufferes use to exchange Traces between app threads and provider thread:
                s_buffer1 = new Buffer { m_vector = new TC[s_maxSlot + 1] };
                s_buffer2 = new Buffer { m_vector = new TC[s_maxSlot + 1] };

                // Stop takes the event away, so a queue that starts again needs a new one.
                if (s_event == null)
                    s_event = new AutoResetEvent(false);

                // create provider thread, set its priority and name, and start it:
                s_thread = new Thread(ConsumerThread)
                {
                    Priority = s_backgroundPriority,
                    IsBackground = true,
                    Name = "CdfProvider.ConsumerThread"
                }; // thread #0
                s_thread.Start();

                // post provider initialization:
                if (AutoExitOnDomainUnload)
                    AppDomain.CurrentDomain.DomainUnload += (object sender, EventArgs e) =>
                    {
                        try
                        {
                            Exit(millisecondsTimeout: 1000);
                        }
                        catch (Exception t)
                        {
                            TraceModules.System.TraceError(t.ToString());
                        }
                    };

                if (AutoExitOnProcessExit)
                    AppDomain.CurrentDomain.ProcessExit += (object sender, EventArgs e) =>
                    {
                        try
                        {
                            Exit(millisecondsTimeout: 1000);
                        }
                        catch (Exception t)
                        {
                            TraceModules.System.TraceError(t.ToString());
                        }
                    };
            }
        }

        private static void UninitQueue()
        {
            // The last owner stops the thread. Normally Exit has already done this, which is why
            // it is expected to be null here.
            if (Interlocked.Decrement(ref s_queueRef) == 0)
            {
                Thread thread = Interlocked.Exchange(ref s_thread, null);

                // Check if provider thread is still running (it shouldn't):
                if (thread != null)
                    Stop(thread, millisecondsTimeout: 500);
            }
        }

        private static void Stop(Thread t, int millisecondsTimeout)
        {
            // The event is taken out so later Enqueue calls see null and Stop can run only once
            // per event. It is set first to wake the consumer, then closed.
            AutoResetEvent wakeUpProvider = Interlocked.Exchange(ref s_event, null);

            // wake up the provide thread
            try
            {
                wakeUpProvider.Set();
            }
            catch (Exception ex)
            {
                TraceModules.System.TraceError(ex.ToString());
            }

            try
            {
                wakeUpProvider.Close();
            }
            catch (Exception ex)
            {
                TraceModules.System.TraceError(ex.ToString());
            }

            // set provider thread#0 to its normal priority level
            try
            {
                t.Priority = ThreadPriority.Normal;
            }
            catch (ThreadStateException)
            {
                // provider thread is ending ...
            }
            catch (Exception ex)
            {
                TraceModules.System.TraceError(ex.ToString());
            }

            // Give it a chance to end ...
            try
            {
                // Join is bounded, so a stalled consumer cannot block shutdown beyond
                // millisecondsTimeout.
                t.Join(millisecondsTimeout);
            }
            catch (Exception ex)
            {
                TraceModules.System.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// The writers' last claimed index. It is -1 when empty and int.MinValue while the consumer
        /// is draining it.
        /// </summary>
        private sealed class Buffer
        {
            public TC[] m_vector;
            public int m_slot = -1;
        }

        /// <summary>
        /// queues a trace for processing by provider thread
        /// </summary>
        /// <param name="traceContext"><c>TC</c> context with all members initialized
        /// except: m_time </param>
        /// <seealso cref="TC">TC</seealso>
        internal static void Enqueue(TC traceContext)
        {
            // A full buffer drops the trace here without claiming a slot, so m_slot is not pushed
            // further past the end while the buffer stays full.
            if (s_buffer1.m_slot > s_maxSlot)
                return;

            // claim tail slot
            Buffer buffer;
            int slot, slot2;

            // Retry when the buffer was swapped and closed between reading m_slot and incrementing
            // it. The consumer sets a closed buffer's m_slot to int.MinValue, so an increment that
            // lands after the close returns a value not above the one just read, and the loop
            // claims a slot again on the new s_buffer1.
            do
            {
                buffer = s_buffer1;
                slot = buffer.m_slot;
                slot2 = Interlocked.Increment(ref buffer.m_slot);
            } while (slot2 <= slot || slot2 < 0);

            // Slots past s_maxSlot are claimed but never stored, so the trace is dropped. The
            // consumer clamps its range to s_maxSlot to match.
            if (slot2 > s_maxSlot)
                return;

            // The slot is claimed before it is written. Until this store happens, the consumer
            // sees null in this slot and spins on it for a while.
            buffer.m_vector[slot2] = traceContext;

            // if queue is empty, wakeup background thread
            if (Interlocked.Increment(ref s_pending) == 1)
            {
                try
                {
                    s_event.Set();
                }
                catch (ObjectDisposedException t)
                {
                    if (ThrowOnDisposed)
                        throw new ObjectDisposedException("CdfProvider", t);
                }
                catch (NullReferenceException t)
                {
                    // A null s_event means the provider was stopped, so it is reported as
                    // disposed. Any other null reference is rethrown as it is.
                    if (ThrowOnDisposed)
                    {
                        if (s_event == null)
                            throw new ObjectDisposedException("CdfProvider", t);
                        else
                            throw;
                    }
                }
            }
        }

        /// <summary>
        ///   Background thread.
        /// </summary>
        private static void ConsumerThread()
        {
            try
            {
                // note: this looping statement is also used to finish processing remaining buffered traces when s_logProvider has been reset/nulled
                do
                {
                    int slot = 0;

                    try
                    {
                        s_event.WaitOne();
                    }
                    catch
                    {
                        // Normal signal used by Abandon.
                        if (Interlocked.Add(ref s_pending, 0) <= 0)
                            break;
                    }

                    do
                    {
                        // reset/swap buffer before to provide max time for application threads to
                        // populate buffer while the consumer thread is processing the old content:
                        s_buffer2 = Interlocked.Exchange(ref s_buffer1, s_buffer2);

                        int head;

                        // Close the old buffer by moving m_slot to int.MinValue in one
                        // compare-and-swap, keeping the last claimed index. If a writer increments
                        // in between, the swap fails and is retried with the new value.
                        do
                        {
                            head = s_buffer2.m_slot;
                            slot = Interlocked.CompareExchange(ref s_buffer2.m_slot, int.MinValue, head);
                        } while (head != slot);

                        // A negative slot means the buffer was empty (m_slot still -1). Nothing is
                        // read, and slot + 1 = 0 leaves s_pending as it is.
                        if (slot >= 0)
                        {
                            // Writers may push m_slot past the end while the buffer is full. Those
                            // extra claims stored nothing, so only indices 0..s_maxSlot are read.
                            if (slot > s_maxSlot)
                                slot = s_maxSlot;

                            TC[] vector = s_buffer2.m_vector;

                            for (int i = 0; ; i++)
                            {
                                TC tc = vector[i];

                                if (tc == null)
                                {
                                    // The writer has claimed this slot but not yet stored into it.
                                    // Up to 65 SpinOnce calls give it time before the slot is
                                    // given up.
                                    SpinWait sw = new SpinWait();

                                    for (int j = 0; j <= 64 && tc == null; j++)
                                    {
                                        sw.SpinOnce();

                                        tc = vector[i];
                                    }
                                }

                                // if the trace isn't stored in its slot after a long wait (almost not possible)
                                // assume writer stalled and skip that slot:
                                if (tc != null)
                                {
                                    // clear slot:
                                    vector[i] = null;

                                    // queue that Trace content:
                                    try
                                    {
                                        if (tc.m_replicateTo == null)
                                        {
                                            s_backend.Write(tc,
                                                tc.m_args == null
                                                    ? tc.m_format
                                                    : string.Format(CultureInfo.InvariantCulture, tc.m_format, tc.m_args),
                                                tc.ToMetadata());
                                        }
                                        else
                                        {
                                            // Format once and reuse the same message and metadata
                                            // for the shared backend and every replica.
                                            string message = tc.m_args == null
                                                ? tc.m_format
                                                : string.Format(CultureInfo.InvariantCulture, tc.m_format, tc.m_args);
                                            string comment = tc.ToMetadata();

                                            s_backend.Write(tc, message, comment);

                                            foreach (ICdfProviderBackend bk in tc.m_replicateTo)
                                            {
                                                // The same TC object is changed for each replica, so
                                                // each backend sees its own module name. After the
                                                // loop it keeps the last replica's name.
                                                tc.m_moduleName = bk.ModuleName;
                                                bk.Write(tc, message, comment);
                                            }
                                        }
                                    }
                                    catch (Exception t)
                                    {
                                        TraceModules.System.TraceError(t.ToString());

                                        // A null reference (for example a backend taken out by
                                        // shutdown) ends the consumer thread. The finally block
                                        // then disposes the backend.
                                        if (t is NullReferenceException)
                                            return;
                                    }
                                }

                                if (i == slot)
                                    break;
                            }
                        }

                        // Reopen the drained buffer for the next swap. Writers that get it back
                        // start again at slot 0.
                        Interlocked.Exchange(ref s_buffer2.m_slot, -1);
                    } while (Interlocked.Add(ref s_pending, -(slot + 1)) > 0);

                    // Flushing happens once per batch and only while AutoFlush holds a
                    // LogFileProvider.
                    if (s_logFileProvider != null)
                        s_logFileProvider.FlushFile();
                    // continue in case provider thread was just waken up by Abadon, in which case it is time to finish the loop
                } while (s_thread != null);
            }
            catch (Exception t)
            {
                // When no owner is left, an error during shutdown is not reported.
                if (s_queueRef == 0)
                    return;

                TraceModules.System.TraceError(t.ToString());
            }
            finally
            {
                if (s_backend != null)
                {
                    // nullify AutoFlush field to allow a new log file to be generated on a future
                    // watcher before to dispose the log provider..
                    Interlocked.Exchange(ref s_logFileProvider, null);

                    // The backend is taken out once, so it is disposed at most once even if this
                    // runs again.
                    if ((Interlocked.Exchange(ref s_backend, null) as IDisposable) is IDisposable disposable)
                    {
                        try
                        {
                            disposable.Dispose();
                        }
                        catch (Exception t)
                        {
                            TraceModules.System.TraceError(t.ToString());
                        }
                    }
                }
            }
        }

        public static bool ThrowOnDisposed { get; set; } = false;

        protected override void Dispose(bool disposing)
        {
            // Each disposed instance releases one reference on the shared queue.
            if (disposing)
                UninitQueue();

            base.Dispose(disposing);
        }
    }
}
