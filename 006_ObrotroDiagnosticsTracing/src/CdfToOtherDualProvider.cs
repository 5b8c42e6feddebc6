using System;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// backend to CDF only
    /// dual frontend to CDF and the second backend
    /// </summary>
    internal class CdfToOtherDualProvider : CdfProvider, ITraceProvider, ITraceProviderInfo
    {
        #region Private Fields

        /// <summary>
        /// Each trace entry captures this array reference when it is enqueued. Replacing the array
        /// later does not change entries already queued. Null means no replication.
        /// </summary>
        private ICdfProviderBackend[] m_replicateTo;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="CdfToOtherDualProvider"/> class.
        /// </summary>
        public CdfToOtherDualProvider()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CdfToOtherDualProvider"/> class.
        /// </summary>
        /// <param name="name">The name of the provider.</param>
        public CdfToOtherDualProvider(string name)
            :base(name)
        {

        }

        #region Public Properties

        public ICdfProviderBackend[] ReplicateTo
        {
            get { return m_replicateTo; }
            set
            {
                // This compares references only. Assigning a new array with the same contents
                // still replaces the field.
                if (m_replicateTo == value)
                    return;

                m_replicateTo = value;
            }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // SyncRoot and the IsDisposed check make sure the targets are cleared under the
                // lock only while the instance is not yet disposed. Base disposal runs afterwards.
                lock (SyncRoot)
                {
                    if (!IsDisposed)
                    {
                        // After this, newly enqueued entries carry no targets. Entries already
                        // queued keep the array they captured.
                        ReplicateTo = null;
                    }
                }
            }

            base.Dispose(disposing);
        }

        #region ITraceProvider Members

        /// <summary>
        /// Write verbose message to trace - producer thread
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceVerbose(string message)
        {
            // These methods hide CdfProvider's with new rather than override them. A call through
            // a reference typed as CdfProvider reaches the base method without replication. The
            // class lists ITraceProvider again, so calls through that interface reach this method.
            CdfProvider.Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Verbose, message));
        }

        /// <summary>
        /// Write verbose message to trace - producer thread, using composite structured string format
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceVerbose(string format, params object[] args)
        {
            // The args array is stored, not formatted, so formatting happens when the entry is
            // processed. Objects changed in between show their later state.
            CdfProvider.Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Verbose, format, args));
        }

        /// <summary>
        /// Write an information message to trace - producer thread
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceInformation(string message)
        {
            CdfProvider.Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Information, message));
        }

        /// <summary>
        /// Write an information message to trace - producer thread, using composite structured string format
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceInformation(string format, params object[] args)
        {
            CdfProvider.Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Information, format, args));            
        }

        /// <summary>
        /// Write a warning message to trace - producer thread
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceWarning(string message)
        {
            CdfProvider.Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Warning, message));
        }

        /// <summary>
        /// Format and write a warning message to trace - producer thread
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceWarning(string format, params object[] args)
        {
            CdfProvider.Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Warning, format, args));
        }

        /// <summary>
        /// Write an error message to trace - producer thread
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceError(string message)
        {
            CdfProvider.Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Error, message));
        }

        /// <summary>
        /// Format and write an error message to trace - producer thread
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceError(string format, params object[] args)
        {
            CdfProvider.Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Error, format, args));
        }

        /// <summary>
        /// Write an entry/exit message to trace - producer thread
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceEntryExit([System.Runtime.CompilerServices.CallerMemberName] string message = "")
        {
            // CallerMemberName fills in the calling method's name when no message is given, which
            // gives the entry/exit trace its text.
            CdfProvider.Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.EntryExit, message));
        }

        /// <summary>
        /// Format and write an entry/exit message to trace - producer thread
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceEntryExit(string format, params  object[] args)
        {
            CdfProvider.Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.EntryExit, format, args));
        }

        /// <summary>
        /// Write a performance measurement to trace - producer thread
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TracePerformance(string message)
        {
            CdfProvider.Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Performance, message));
        }

        /// <summary>
        /// Format and write a performance measurement to trace - producer thread
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TracePerformance(string format, params object[] args)
        {
            CdfProvider.Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Performance, format, args));
        }

        #endregion

        #region ITraceProviderInfo Members

        /// <summary>
        /// Write verbose message to trace - producer thread, with caller context already initialized
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceVerbose(TC traceContext, string message)
        {
            // The caller's context object is filled in and enqueued as is, so it must not be
            // reused until it has been processed. The time and thread id come from the producer
            // thread at this call.
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Verbose;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            CdfProvider.Enqueue(traceContext);
        }

        /// <summary>
        /// Write verbose message to trace - producer thread, with caller context already initialized, using composite structured string format
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            // Unlike the message-only overload, this one also sets m_args, so the context carries
            // the format and arguments together.
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Verbose;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            CdfProvider.Enqueue(traceContext);
        }

        /// <summary>
        /// Write an information message to trace - producer thread, with caller context already initialized
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceInformation(TC traceContext, string message)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Information;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            CdfProvider.Enqueue(traceContext);
        }

        /// <summary>
        /// Write an information message to trace - producer thread, with caller context already initialized, using composite structured string format
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceInformation(TC traceContext, string format, params object[] args)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Information;
            traceContext.m_format = format;
            // The args array is stored by reference, so changing it before the entry is processed
            // changes the output.
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            CdfProvider.Enqueue(traceContext);
        }

        /// <summary>
        /// Write a warning message to trace - producer thread, with caller context already initialized
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceWarning(TC traceContext, string message)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Warning;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            CdfProvider.Enqueue(traceContext);
        }

        /// <summary>
        /// Write a warning message to trace - producer thread, with caller context already initialized, using composite structured string format
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceWarning(TC traceContext, string format, params object[] args)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Warning;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            CdfProvider.Enqueue(traceContext);
        }

        /// <summary>
        /// Write an error message to trace - producer thread, with caller context already initialized
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceError(TC traceContext, string message)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Error;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            CdfProvider.Enqueue(traceContext);
        }

        /// <summary>
        /// Write an error message to trace - producer thread, with caller context already initialized, using composite structured string format
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceError(TC traceContext, string format, params object[] args)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Error;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            CdfProvider.Enqueue(traceContext);
        }

        /// <summary>
        /// Write an entry/exit message to trace - producer thread, with caller context already initialized
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceEntryExit(TC traceContext, string message = "")
        {
            // The message defaults to an empty string here. The overload without a context gets
            // the caller's member name through CallerMemberName instead.
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.EntryExit;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            CdfProvider.Enqueue(traceContext);
        }

        /// <summary>
        /// Write an entry/exit message to trace - producer thread, with caller context already initialized, using composite structured string format
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TraceEntryExit(TC traceContext, string format, params  object[] args)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.EntryExit;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            CdfProvider.Enqueue(traceContext);
        }

        /// <summary>
        /// Write a performance measurement to trace - producer thread, with caller context already initialized
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TracePerformance(TC traceContext, string message)
        {
            // Performance entries go through the same queue as the other categories and differ
            // only in the category set here.
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Performance;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            CdfProvider.Enqueue(traceContext);
        }

        /// <summary>
        /// Write a performance measurement to trace - producer thread, with caller context already initialized, using composite structured string format
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new void TracePerformance(TC traceContext, string format, params object[] args)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Performance;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            CdfProvider.Enqueue(traceContext);
        }

        #endregion
    }
}
