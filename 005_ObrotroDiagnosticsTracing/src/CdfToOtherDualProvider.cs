/*
 * A CdfProvider variant that tags each trace record with an array of ICdfProviderBackend replicas.
 * CdfDualModule picks this type when every usable replicate-to module's provider implements that
 * interface. Each trace call either builds a new TC or fills in the one the caller passes, setting
 * the current replica array, module name and category, and hands it to the inherited Enqueue. The
 * filled-in path also stamps the UTC time and thread id. The replica array is assigned from
 * outside through ReplicateTo after construction and cleared on Dispose, so records made before
 * and after those points carry different arrays.
 */
using System;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
    internal class CdfToOtherDualProvider : CdfProvider, ITraceProvider, ITraceProviderInfo
    {
        /// <summary>
        /// Null means no replicas; that is the value until ReplicateTo is set and again after
        /// Dispose. Every trace call reads it without a lock.
        /// </summary>
        private ICdfProviderBackend[] m_replicateTo = null;

        #region Ctor & Init

        /// <summary>
        /// Neither constructor touches replicas; all other setup is left to CdfProvider, which
        /// receives name in the second overload.
        /// </summary>
        public CdfToOtherDualProvider()
        {
        }

        public CdfToOtherDualProvider(string name)
            : base(name)
        {
        }
        #endregion

        #region Properties

        public ICdfProviderBackend[] ReplicateTo {
            get { return m_replicateTo; }
            set {
                // This compares references, so assigning a new array with the same elements still
                // replaces the field. Records built earlier keep the array reference they
                // captured, since only the field changes.
                if (m_replicateTo == value)
                {
                    return;
                }

                m_replicateTo = value;
            }
        }
        #endregion

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // SyncRoot serialises this against other code holding the same lock, and the
                // IsDisposed check means a repeat Dispose leaves the field alone. Trace calls do
                // not take this lock, so one racing with Dispose may still capture the old array.
                lock (SyncRoot)
                {
                    if (!IsDisposed)
                    {
                        ReplicateTo = null;
                    }
                }
            }
            // Runs on both the disposing and the non-disposing path; only the disposing path
            // touches the replica array.
            base.Dispose(disposing);
        }
        #endregion

        #region ITraceProvider Members

        public void TraceVerbose(string message)
        {
            // Builds a new TC on each call from the current replica array, module name, category
            // and message. Unlike the traceContext overloads, this method does not set a time or
            // thread id itself.
            Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Verbose, message));
        }

        public void TraceVerbose(string format, params object[] args)
        {
            // This method does no formatting itself; format and args go to the TC constructor as
            // given.
            Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Verbose, format, args));
        }

        public void TraceInformation(string message)
        {
            Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Information, message));
        }

        public void TraceInformation(string format, params object[] args)
        {
            Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Information, format, args));
        }

        public void TraceWarning(string message)
        {
            Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Warning, message));
        }

        public void TraceWarning(string format, params object[] args)
        {
            Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Warning, format, args));
        }

        public void TraceError(string message)
        {
            Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Error, message));
        }

        public void TraceError(string format, params object[] args)
        {
            Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Error, format, args));
        }

        public void TraceEntryExit(string message)
        {
            Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.EntryExit, message));
        }

        public void TraceEntryExit(string format, params object[] args)
        {
            Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.EntryExit, format, args));
        }

        public void TracePerformance(string message)
        {
            Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Performance, message));
        }

        public void TracePerformance(string format, params object[] args)
        {
            Enqueue(new TC(m_replicateTo, m_moduleName, TraceCategory.Performance, format, args));
        }

        /// <summary>
        /// These overloads reuse the caller's traceContext object instead of allocating one,
        /// writing its fields directly before enqueueing it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string message)
        {
            // Each call overwrites these fields, so an object passed twice holds only the latest
            // call's values. For example, a Verbose call followed by an Error call on the same
            // object leaves m_traceCategory as Error.
            traceContext.m_replicateTo = m_replicateTo;
            // The time is taken here, in UTC, at the moment of the trace call.
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Verbose;
            // The plain message is stored in the format field; this overload does not write
            // m_args.
            traceContext.m_format = message;
            // AppDomain.GetCurrentThreadId returns the operating-system thread id, not the managed
            // thread id.
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            // Every trace method in this class ends by handing its record to the inherited
            // Enqueue.
            Enqueue(traceContext);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Verbose;
            traceContext.m_format = format;
            // Only the format overloads write m_args, and the args array is stored by reference,
            // not copied.
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string message)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Information;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string format, params object[] args)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Information;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string message)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Warning;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string format, params object[] args)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Warning;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string message)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Error;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string format, params object[] args)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Error;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string message)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            // Same field sequence as the Verbose overloads, differing only in the category
            // written.
            traceContext.m_traceCategory = TraceCategory.EntryExit;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.EntryExit;
            traceContext.m_format = format;
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string message)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Performance;
            traceContext.m_format = message;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string format, params object[] args)
        {
            traceContext.m_replicateTo = m_replicateTo;
            traceContext.m_time = DateTime.UtcNow;
            traceContext.m_moduleName = m_moduleName;
            traceContext.m_traceCategory = TraceCategory.Performance;
            traceContext.m_format = format;
            // As with every format overload, the caller's args array reference is kept as is.
            traceContext.m_args = args;
            traceContext.m_threadId = AppDomain.GetCurrentThreadId();
            Enqueue(traceContext);
        }
        #endregion
    }
}
