/*
 * Runs deferred work and scheduled tasks on threads this class creates itself, not on the .NET
 * thread pool. Enqueue hands requests to a prioritizer thread, which an AutoResetEvent wakes when
 * the pending-request count rises from zero. An invoker thread sleeps on the shared m_sync monitor
 * between calls to InvokeDueItems. Work that is ready reaches InvokeWorkItem, which either queues
 * it for an idle worker or starts a new worker thread, up to MaxThreads; idle workers exit after
 * MaxThreadIdleTime. Start has to run before requests arrive, and Stop nulls and closes the event,
 * which the prioritizer and invoker loops read as their signal to exit.
 */
namespace Obrotro.Networking.WebSocket.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.Threading;
    using System.Threading.Tasks;

    using Obrotro.Networking.WebSocket.Tracing;

    using TC = Obrotro.Diagnostics.Tracing.TC;

    public sealed class IndependentDeferredScheduler : DeferredScheduler
    {
        public static readonly TimeSpan DefaultMaxWorkerThreadIdleTime = TimeSpan.FromSeconds(10);

        public static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(10);

        private const string SourceFile = "H:\\work\\cfdacfd537280cac\\Library\\Core\\DeferredScheduler.cs";

        private readonly Queue<WorkItem> m_pendingUserWorkItems = new Queue<WorkItem>();

        /// <summary>
        /// Every pool worker of this instance gets this name; IsInWorkerThread recognises workers
        /// by it, and the hash code suffix distinguishes one scheduler's workers from another's.
        /// </summary>
        private readonly string WorkerThreadName;

        private int m_maxThreads = DefaultMaxThreadPoolSize;

        private TimeSpan m_maxThreadIdleTime = DefaultMaxWorkerThreadIdleTime;

        /// <summary>
        /// Counts enqueued requests the prioritizer has not yet handled. Enqueue wakes the
        /// prioritizer only when this goes from 0 to 1, and the prioritizer keeps draining until
        /// its decrement brings it back to 0.
        /// </summary>
        private int m_requestedCount;

        /// <summary>
        /// Wakes the prioritizer and also serves as the disposed flag: it is null before Start and
        /// after Stop. Start also uses it once as a handshake with the invoker thread.
        /// </summary>
        private AutoResetEvent m_newRequestEvent;

        /// <summary>
        /// Worker threads started and not yet finished; changed only under the
        /// m_pendingUserWorkItems lock, and capped by m_maxThreads in InvokeWorkItem.
        /// </summary>
        private int m_totalThreads;

        /// <summary>
        /// Workers currently blocked in Monitor.Wait for queued items; changed only under the
        /// m_pendingUserWorkItems lock.
        /// </summary>
        private int m_availableThreads;

        private Thread m_invokerThread;

        private Thread m_prioritizerThread;

        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
        public IndependentDeferredScheduler(bool start = true)
        {
            this.WorkerThreadName = "IndependentDeferredScheduler.WorkerThread:" + this.GetHashCode();

            if (start)
            {
                this.Start();
            }
        }

        public static int DefaultMaxThreadPoolSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Example: a machine with 8 logical processors gets a default cap of 200 worker
                // threads.
                return Environment.ProcessorCount * 25;
            }
        }

        public int MaxThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.m_maxThreads;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Zero or negative input is raised to 1, so the pool can still start one worker.
                this.m_maxThreads = Math.Max(1, value);
            }
        }

        public TimeSpan MaxThreadIdleTime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.m_maxThreadIdleTime;
            }
        }

        public int TotalThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.m_totalThreads;
            }
        }

        public int AvailableThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.m_availableThreads;
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "m_newRequestEvent is closed in Dispose")]
        public bool Start()
        {
            // Calling Start again on a running scheduler returns false without starting more
            // threads.
            if (this.m_newRequestEvent != null)
            {
                return false;
            }

            var newRequestEvent = new AutoResetEvent(false);
            // Only the caller whose compare-exchange installs the event continues; a racing caller
            // that loses closes its own event and returns false.
            if (Interlocked.CompareExchange(ref this.m_newRequestEvent, newRequestEvent, null) != null)
            {
                newRequestEvent.Close();
                return false;
            }

            this.m_invokerThread = new Thread(this.InvokerLoop)
            {
                IsBackground = true,
                Name = "IndependentDeferredScheduler.InvokerLoop"
            };
            this.m_invokerThread.Start();
            // InvokerLoop sets the event while it holds m_sync. Waiting here consumes that signal,
            // so the prioritizer cannot mistake it for a request, and it ensures the invoker owns
            // m_sync before the prioritizer starts.
            this.m_newRequestEvent.WaitOne(); // InvokerLoop initialization

            this.m_prioritizerThread = new Thread(this.PrioritizerLoop)
            {
                IsBackground = true,
                Name = "IndependentDeferredScheduler.PrioritizerLoop"
            };
            this.m_prioritizerThread.Start();

            return true;
        }

        internal override sealed void Enqueue(WorkItem workItem)
        {
            this.InternalEnqueue(workItem);

            // Only the step from 0 to 1 signals. While the count is above zero, the prioritizer is
            // still draining and picks up the new request in its decrement loop.
            if (Interlocked.Increment(ref this.m_requestedCount) == 1)
            {
                try
                {
                    this.m_newRequestEvent.Set();
                }
                catch (Exception e)
                {
                    // A null or closed event means the scheduler is stopped or was never started,
                    // so the call raises ObjectDisposedException; other exceptions from Set are
                    // not rethrown.
                    if (e is ObjectDisposedException || (e is NullReferenceException && this.m_newRequestEvent == null))
                    {
                        throw new ObjectDisposedException(this.ToString());
                    }
                }
            }
        }

        internal override sealed void WakeUpInvoker()
        {
            // Monitor.Pulse requires the caller to hold m_sync. It wakes the invoker from its
            // timed wait so that InvokeDueItems runs early.
            Monitor.Pulse(this.m_sync);
        }

        internal override sealed void InvokeWorkItem(WorkItem workItem)
        {
            lock (this.m_pendingUserWorkItems)
            {
                // The item is queued when enough idle workers exist or the cap is reached.
                // Example: 2 idle workers and 1 queued item gives 2 > 1, so the item is queued; 0
                // idle, 0 queued and 3 threads under a cap of 200 starts a new thread.
                if (this.m_availableThreads > this.m_pendingUserWorkItems.Count || this.m_totalThreads >= this.m_maxThreads)
                {
                    this.m_pendingUserWorkItems.Enqueue(workItem);
                    // Wakes one waiting worker; if none is waiting, the item stays queued for the
                    // next worker that checks the queue.
                    Monitor.Pulse(this.m_pendingUserWorkItems);
                    return;
                }

                // Raising the count inside the lock stops concurrent callers from overshooting
                // m_maxThreads; the thread itself is started outside the lock.
                ++this.m_totalThreads;
            }

            // The new worker runs this item first, then serves the shared queue.
            new Thread(this.WorkerThread) { IsBackground = true, Name = this.WorkerThreadName }.Start(workItem);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Background thread")]
        private void PrioritizerLoop()
        {
            try
            {
                for (; ;)
                {
                    try
                    {
                        this.m_newRequestEvent.WaitOne();
                    }
                    catch (NullReferenceException)
                    {
                        // Stop nulls the field before closing the event, so a null reference here
                        // means shutdown and ends the loop; any other null reference propagates.
                        if (this.m_newRequestEvent == null)
                        {
                            break;
                        }

                        throw;
                    }
                    catch (ObjectDisposedException)
                    {
                        // A closed event also means Stop ran, so the loop ends.
                        break;
                    }

                    // Handles one request per pass and repeats while the decrement leaves requests
                    // outstanding. Example: three quick Enqueue calls raise the count to 3 with a
                    // single signal, and this loop makes three passes.
                    do
                    {
                        // A false result means the counted request is not ready yet, so the code
                        // spins and retries. It stops when the request is ready, when Stop clears
                        // the event, or after 100001 failed retries, when the TimeoutException
                        // ends this thread through the outer catch.
                        if (!this.PrioritizeNextRequest())
                        {
                            var spinWait = new SpinWait();

                            const int TimeoutLimit = 100000;
                            var timeoutCount = TimeoutLimit;
                            while (this.m_newRequestEvent != null)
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
            }
            catch (Exception e)
            {
                // Stop interrupts this thread and closes the event, so an exception after disposal
                // is the normal exit and is not logged.
                if (this.IsDisposed)
                {
                    return;
                }

                Log.Core.TraceError(new TC(301, "PrioritizerLoop", SourceFile), e.ToString());
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Background thread")]
        private void InvokerLoop()
        {
            try
            {
                lock (this.m_sync)
                {
                    // This thread holds m_sync except while inside Monitor.Wait, so a Pulse from
                    // WakeUpInvoker or Stop can only arrive while it is waiting.
                    this.m_newRequestEvent.Set();
                    Monitor.Wait(this.m_sync, MaxSleep);

                    while (this.m_newRequestEvent != null)
                    {
                        // InvokeDueItems runs with m_sync held, and its return value is the
                        // timeout for the next wait; a pulse cuts the wait short, and the loop
                        // ends once Stop clears the event.
                        Monitor.Wait(this.m_sync, this.InvokeDueItems());
                    }
                }
            }
            catch (Exception e)
            {
                if (this.IsDisposed)
                {
                    return;
                }

                Log.Core.TraceError(new TC(332, "InvokerLoop", SourceFile), e.ToString());
            }
        }

        protected override TaskScheduler CreateTaskScheduler()
        {
            // Tasks scheduled through the returned TaskScheduler run on threads created by this
            // scheduler.
            return new IndependentTaskScheduler(this);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Background thread")]
        private void WorkerThread(object obj)
        {
            var workItem = (WorkItem)obj;

            try
            {
                ExecuteWorkItem(workItem);
                // Drops the parameter's reference to the first item; from here on the thread
                // serves the shared queue.
                obj = null;
                for (; ;)
                {
                    lock (this.m_pendingUserWorkItems)
                    {
                        if (this.m_pendingUserWorkItems.Count == 0)
                        {
                            do
                            {
                                try
                                {
                                    // The thread counts as available while it waits, so
                                    // InvokeWorkItem queues work for it instead of starting
                                    // another thread.
                                    ++this.m_availableThreads;
                                    // The thread exits only when the wait times out and idle
                                    // workers outnumber queued items. Example: if this thread is
                                    // the only idle one (1) and one item was just queued (1), 1 >
                                    // 1 is false, so it stays and takes the item; with an empty
                                    // queue it returns.
                                    if (!Monitor.Wait(this.m_pendingUserWorkItems, this.m_maxThreadIdleTime)
                                        && this.m_availableThreads > this.m_pendingUserWorkItems.Count)
                                    {
                                        return;
                                    }
                                }
                                finally
                                {
                                    // Runs on every exit from the wait, including the return, so
                                    // the available count stays exact.
                                    --this.m_availableThreads;
                                }
                            }
                            while (this.m_pendingUserWorkItems.Count == 0);
                        }

                        workItem = this.m_pendingUserWorkItems.Dequeue();
                    }

                    ExecuteWorkItem(workItem);
                }
            }
            catch (Exception e)
            {
                // Callback exceptions are already logged inside ExecuteWorkItem, so this catches
                // failures of the loop itself; the finally still releases the thread's slot.
                Log.Core.TraceError(new TC(454, "WorkerThread", SourceFile), e.ToString());
            }
            finally
            {
                lock (this.m_pendingUserWorkItems)
                {
                    // Frees this thread's slot under the same lock InvokeWorkItem uses to check
                    // m_maxThreads, so a replacement can be started.
                    --this.m_totalThreads;
                }
            }
        }

        private static void ExecuteWorkItem(WorkItem workItem)
        {
            try
            {
                // The atomic exchange takes the callback, so an item reached by two paths runs at
                // most once; an item whose callback was already taken is skipped.
                var callBack = Interlocked.Exchange(ref workItem.m_callBack, null);
                if (callBack != null)
                {
                    callBack(workItem.m_args);
                }
            }
            catch (Exception e)
            {
                // Callback exceptions are logged and swallowed, so the worker goes on serving the
                // queue.
                Log.Core.TraceError(new TC(494, "ExecuteWorkItem", SourceFile), e.ToString());
            }
        }

        public override bool IsDisposed
        {
            get
            {
                return this.m_newRequestEvent == null;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Dispose should never throw")]
        protected sealed override void Dispose(bool disposing)
        {
            try
            {
                // With disposing false, nothing is torn down.
                if (!disposing)
                {
                    return;
                }

                if (this.IsDisposed)
                {
                    return;
                }

                // The whole shutdown gets a fixed ten-second budget.
                this.Stop(TimeSpan.FromSeconds(10));
            }
            catch (Exception e)
            {
                Log.Core.TraceError(new TC(534, "Dispose", SourceFile), e.ToString());
            }
        }

        public void Stop()
        {
            this.Stop(DefaultStopTimeout);
        }

        public void Stop(TimeSpan timeout)
        {
            // One tracker supplies the remaining time to every join and loop below, so all the
            // shutdown phases share the single timeout.
            var timeoutTracker = new TimeoutTracker(timeout);
            // Reads the current event and swaps in null only if it is unchanged, so just one
            // concurrent Stop gets the event and stops the threads; other calls go straight to
            // draining.
            var newRequestEvent = Interlocked.CompareExchange(ref this.m_newRequestEvent, null, this.m_newRequestEvent);
            if (newRequestEvent != null)
            {
                newRequestEvent.Close();

                // Wakes the prioritizer if it is blocked; its catch sees IsDisposed and returns
                // without logging.
                this.m_prioritizerThread.Interrupt();
                this.m_prioritizerThread.Join(timeoutTracker.TimeLeft);

                lock (this.m_sync)
                {
                    // The pulse wakes the invoker, which then sees the null event and leaves its
                    // loop.
                    Monitor.Pulse(this.m_sync);
                }

                this.m_invokerThread.Join(timeoutTracker.TimeLeft);
            }

            int availableThreadsOnStart;
            // A worker that waited for all workers to finish would be waiting for itself, so it
            // counts itself as the one thread allowed to remain and runs the queued items itself.
            if (this.IsInWorkerThread())
            {
                availableThreadsOnStart = 1;
                while (timeoutTracker.HaveTime)
                {
                    WorkItem workItem;
                    lock (this.m_pendingUserWorkItems)
                    {
                        if (this.m_pendingUserWorkItems.Count <= 0)
                        {
                            break;
                        }

                        workItem = this.m_pendingUserWorkItems.Dequeue();
                    }

                    ExecuteWorkItem(workItem);
                }
            }
            else
            {
                availableThreadsOnStart = 0;
                while (timeoutTracker.HaveTime)
                {
                    lock (this.m_pendingUserWorkItems)
                    {
                        if (this.m_pendingUserWorkItems.Count <= 0)
                        {
                            break;
                        }
                    }

                    // Other callers poll every 500 ms until workers have emptied the queue or the
                    // time budget runs out.
                    Thread.Sleep(500);
                }
            }

            // With a zero idle time, a woken worker's next Monitor.Wait times out at once and,
            // with an empty queue, the worker exits. PulseAll repeats until m_totalThreads falls
            // to the allowed count, for example 0 when Stop is called from outside the pool.
            this.m_maxThreadIdleTime = TimeSpan.Zero;
            while (timeoutTracker.HaveTime && this.m_totalThreads > availableThreadsOnStart)
            {
                lock (this.m_pendingUserWorkItems)
                {
                    Monitor.PulseAll(this.m_pendingUserWorkItems);
                }

                Thread.Sleep(500);
            }
        }

        internal bool IsInWorkerThread()
        {
            // Long-running task threads carry an extra name suffix, so they do not count as
            // workers here.
            return Thread.CurrentThread.Name == this.WorkerThreadName;
        }

        /// <summary>
        /// Adapts Task scheduling to the owning scheduler's worker pool.
        /// </summary>
        private sealed class IndependentTaskScheduler : TaskScheduler
        {
            private readonly WaitCallback ExecuteTask;

            private readonly IndependentDeferredScheduler m_threadPool;

            public IndependentTaskScheduler(IndependentDeferredScheduler threadPool)
            {
                this.m_threadPool = threadPool;
                // Cached once, so each QueueTask reuses one delegate instead of allocating a new
                // one.
                this.ExecuteTask = this.ExecuteTaskImpl;
            }

            [SecurityCritical]
            protected override void QueueTask(Task task)
            {
                if (task == null)
                {
                    throw new ArgumentNullException("task");
                }

                // LongRunning tasks get a dedicated thread outside m_totalThreads and MaxThreads,
                // so they never tie up a pool worker.
                if ((task.CreationOptions & TaskCreationOptions.LongRunning) != 0)
                {
                    new Thread(this.ExecuteTaskImpl) { IsBackground = true, Name = this.m_threadPool.WorkerThreadName + ":LongRunning" }.Start(task);
                    return;
                }

                var workItem = new WorkItem() { m_callBack = this.ExecuteTask, m_args = task };
                // Goes straight to InvokeWorkItem, bypassing Enqueue and the prioritizer.
                this.m_threadPool.InvokeWorkItem(workItem);
            }

            [SecurityCritical]
            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
            {
                // A queued task is left for the worker that will dequeue it; only tasks that were
                // never queued may run inline on the calling thread.
                if (taskWasPreviouslyQueued)
                {
                    return false;
                }

                return this.TryExecuteTask(task);
            }

            protected override IEnumerable<Task> GetScheduledTasks()
            {
                // Listing the queued tasks is not supported.
                throw new NotSupportedException();
            }

            [SecurityCritical]
            private void ExecuteTaskImpl(object state)
            {
                this.TryExecuteTask((Task)state);
            }
        }
    }
}
