/*
 * Implements DeferredScheduler on the .NET thread pool instead of dedicated threads. Enqueue
 * queues PrioritizerLoop as a pool work item when the pending count rises from zero, and
 * InvokeWorkItem hands each ready callback straight to the pool. The invoker is a one-shot
 * registered wait on an AutoResetEvent. InvokerLoop re-registers it after every run, using the
 * timeout that InvokeDueItems returns, so WakeUpInvoker only has to set the event. Dispose nulls
 * the cached delegates, which also serves as the disposed flag and stops any further rescheduling.
 */
namespace Obrotro.Networking.WebSocket.Core
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    using Obrotro.Networking.WebSocket.Tracing;

    using TC = Obrotro.Diagnostics.Tracing.TC;

    public sealed class ThreadPoolDeferredScheduler : DeferredScheduler
    {
        private const string SourceFile = "H:\\work\\cfdacfd537280cac\\Library\\Core\\DeferredScheduler.cs";

        private int m_requestedCount;

        /// <summary>
        /// WakeUpInvoker signals this event to fire the registered wait before its timeout.
        /// </summary>
        private AutoResetEvent m_invokerEvent = new AutoResetEvent(false);

        /// <summary>
        /// The delegates are cached so each scheduling call reuses one instance. Dispose nulls
        /// them, and that is how IsDisposed and both loops detect shutdown.
        /// </summary>
        private WaitCallback m_prioritizerLoop;

        private WaitOrTimerCallback m_invokerLoop;

        private RegisteredWaitHandle m_registeredWaitHandle;

        public ThreadPoolDeferredScheduler()
        {
            this.m_prioritizerLoop = this.PrioritizerLoop;
            this.m_invokerLoop = this.InvokerLoop;
            // The first wait times out after MaxSleep unless WakeUpInvoker signals sooner; because
            // of executeOnlyOnce, InvokerLoop has to re-arm it after each firing.
            this.m_registeredWaitHandle = ThreadPool.UnsafeRegisterWaitForSingleObject(this.m_invokerEvent, this.m_invokerLoop, null, MaxSleep, executeOnlyOnce: true);
        }

        internal override sealed void Enqueue(WorkItem workItem)
        {
            this.InternalEnqueue(workItem);

            // Only the step from 0 to 1 queues a prioritizer; later requests are only counted, and
            // the running PrioritizerLoop handles them in its decrement loop.
            if (Interlocked.Increment(ref this.m_requestedCount) == 1)
            {
                var prioritizerCallBack = this.m_prioritizerLoop;
                // A null delegate means Dispose has run; copying the field first means the null
                // check and the queued delegate are the same value.
                if (prioritizerCallBack == null)
                {
                    throw new ObjectDisposedException(this.ToString());
                }

                ThreadPool.UnsafeQueueUserWorkItem(prioritizerCallBack, null);
            }
        }

        internal override sealed void WakeUpInvoker()
        {
            this.m_invokerEvent.Set();
        }

        internal override sealed void InvokeWorkItem(WorkItem workItem)
        {
            // The atomic take means an item is queued to the pool at most once.
            var callBack = Interlocked.Exchange(ref workItem.m_callBack, null);
            if (callBack != null)
            {
                ThreadPool.UnsafeQueueUserWorkItem(callBack, workItem.m_args);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Background thread")]
        private void PrioritizerLoop(object state)
        {
            try
            {
                // Handles one request per pass and repeats while the decremented count stays above
                // zero. When PrioritizeNextRequest reports the request not ready, the code spins
                // until it is ready, until Dispose clears the delegate, or until 100001 retries
                // fail and the TimeoutException is caught below.
                do
                {
                    if (!this.PrioritizeNextRequest())
                    {
                        var spinWait = new SpinWait();

                        const int TimeoutLimit = 100000;
                        var timeoutCount = TimeoutLimit;
                        while (this.m_prioritizerLoop != null)
                        {
                            spinWait.SpinOnce();

                            if (this.PrioritizeNextRequest())
                            {
                                break;
                            }

                            if (timeoutCount-- == 0)
                            {
                                throw new TimeoutException("UNEXPECTED!!!");
                            }
                        }
                    }
                }
                while (Interlocked.Decrement(ref this.m_requestedCount) > 0);
            }
            catch (Exception e)
            {
                // Exceptions after disposal are expected and are not logged.
                if (this.IsDisposed)
                {
                    return;
                }

                Log.Core.TraceError(new TC(732, "PrioritizerLoop", SourceFile), e.ToString());
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Background thread")]
        private void InvokerLoop(object state, bool timedOut)
        {
            try
            {
                // Holding m_sync stops Dispose from unregistering the wait and nulling fields
                // partway through a run.
                lock (this.m_sync)
                {
                    // The result becomes the timeout of the next registered wait, so the callback
                    // fires again when that time passes or when WakeUpInvoker sets the event.
                    var timeoutInMilliseconds = this.InvokeDueItems();

                    // After Dispose, the delegate is null and no new wait is registered, which
                    // ends the invoker cycle.
                    if (this.m_invokerLoop != null)
                    {
                        this.m_registeredWaitHandle = ThreadPool.UnsafeRegisterWaitForSingleObject(this.m_invokerEvent, this.m_invokerLoop, null, timeoutInMilliseconds, executeOnlyOnce: true);
                    }
                }
            }
            catch (Exception e)
            {
                if (this.IsDisposed)
                {
                    return;
                }

                Log.Core.TraceError(new TC(761, "InvokerLoop", SourceFile), e.ToString());
            }
        }

        public override bool IsDisposed
        {
            get
            {
                return this.m_prioritizerLoop == null;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Dispose should never throw")]
        protected sealed override void Dispose(bool disposing)
        {
            try
            {
                if (!disposing)
                {
                    return;
                }

                lock (this.m_sync)
                {
                    if (this.IsDisposed)
                    {
                        return;
                    }

                    if (this.m_registeredWaitHandle != null)
                    {
                        // Unregisters the pending wait so the callback does not fire again.
                        this.m_registeredWaitHandle.Unregister(this.m_invokerEvent);
                    }

                    this.m_prioritizerLoop = null;
                    this.m_invokerLoop = null;
                    // With the count at -1, the next Enqueue increments it to 0 rather than 1, so
                    // that call queues no prioritizer.
                    this.m_requestedCount = -1;

                    if (this.m_invokerEvent != null)
                    {
                        this.m_invokerEvent.Close();
                        this.m_invokerEvent = null;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Core.TraceError(new TC(815, "Dispose", SourceFile), e.ToString());
            }
        }
    }
}
