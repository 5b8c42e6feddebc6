namespace Obrotro.Networking.WebSocket.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using Obrotro.Networking.WebSocket.Tracing;

    /// <summary>
    /// Implements a <see cref="IDispatchThreadPoolTarget"/> for dispatch from a <see cref="IDispatchThreadPool"/> given an <see cref="Action"/>
    /// </summary>
    public class DispatchThreadPoolTarget
        : IDispatchThreadPoolTarget
    {
        readonly Action m_action;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="action">the action to dispatch when a thread becomes available</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public
        DispatchThreadPoolTarget(Action action)
        {
            m_action = action;
        }

        /// <summary>
        /// Invokes the action
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void
        Dispatch()
        {
            // The action runs on whichever thread the pool uses to dispatch, and exceptions
            // propagate to that pool's handling.
            m_action.Invoke();
        }
    }

    /// <summary>
    /// A virtual <see cref="IDispatchThreadPool"/> that directly executes the work item on the calling thread
    /// </summary>
    public sealed class StaticNoDispatchThreadPool
        : IDispatchThreadPool
    {
        /// <summary>
        /// Singleton instance of the pool
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        public static readonly StaticNoDispatchThreadPool Instance = new StaticNoDispatchThreadPool();

        /// <summary>
        /// The private constructor leaves Instance as the only object of this type.
        /// </summary>
        private
        StaticNoDispatchThreadPool()
        {
        }

        /// <summary>
        /// returns 0 because this thread pool has no threads
        /// </summary>
        public int
        TotalThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// returns 0 because this thread pool has no threads
        /// </summary>
        public int
        AvailableThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// This implementation returns null
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string
        PrettyPrintThreads()
        {
            return null;
        }

        /// <summary>
        /// calls Dispatch() on the workItem since it has no threads
        /// </summary>
        /// <param name="workItem">the item to dispatch</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void
        Enqueue(IDispatchThreadPoolTarget workItem)
        {
            // The item runs synchronously on the caller, so any exception it throws reaches the
            // caller of Enqueue.
            workItem.Dispatch();
        }
    }

    /// <summary>
    /// the managed thread pool created implemented by CLR and FX.
    /// </summary>
    public sealed class StaticClrDispatchThreadPool
        : IDispatchThreadPool
    {
        /// <summary>
        /// Singleton instance of the Clr thread pool
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        public static readonly StaticClrDispatchThreadPool Instance = new StaticClrDispatchThreadPool();
        /// <summary>
        /// The delegate is created once and reused, so each Enqueue call does not allocate a new
        /// WaitCallback.
        /// </summary>
        private static readonly WaitCallback s_callBack = Callback;

        private
        StaticClrDispatchThreadPool()
        {
        }

        /// <summary>
        /// The maximum number of threads the pool can contain
        /// </summary>
        public int
        TotalThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                int worker;
                int io;
                // Only the worker-thread count is reported. The I/O completion count is discarded.
                ThreadPool.GetMaxThreads(out worker, out io);
                return worker;
            }
        }

        /// <summary>
        /// The number of available threads in the pool that are not executing a <see cref="IDispatchThreadPoolTarget"/>
        /// </summary>
        public int
        AvailableThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                int worker;
                int io;
                ThreadPool.GetAvailableThreads(out worker, out io);
                return worker;
            }
        }

        /// <summary>
        /// this implementation returns null because it uses .NET's managed thread pool.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string
        PrettyPrintThreads()
        {
            return null;
        }

        /// <summary>
        /// This function places a <see cref="IDispatchThreadPoolTarget"/> in the managed thread pool to be processed when a thread becomes available
        /// </summary>
        /// <param name="workItem">the item to dispatch</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void
        Enqueue(IDispatchThreadPoolTarget workItem)
        {
            // UnsafeQueueUserWorkItem does not capture or flow the caller's ExecutionContext, so
            // the work item runs without the enqueuing thread's ambient context.
            ThreadPool.UnsafeQueueUserWorkItem(s_callBack, workItem);
        }

        /// <summary>
        /// The state passed to the managed pool is always the work item given to Enqueue, so this
        /// cast holds for every callback this class queues.
        /// </summary>
        static void
        Callback(object state)
        {
            ((IDispatchThreadPoolTarget)state).Dispatch();
        }
    }

    /// <summary>
    /// A <see cref="IDispatchThreadPool"/> that is implemented on top of the <see cref="StaticClrDispatchThreadPool"/>.
    /// This implementation ensures calls to <see cref="IDispatchThreadPool.Enqueue"/> are serialized.
    /// </summary>
    public sealed class StaticSerialDispatchThreadPool
        : IDispatchThreadPool
    {
        /// <summary>
        /// Singleton instance of the serialized Clr thread pool
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        public static readonly StaticSerialDispatchThreadPool Instance = new StaticSerialDispatchThreadPool();
        readonly WaitCallback m_queueWorker;
        int m_queueCount;
        readonly ConcurrentQueue<IDispatchThreadPoolTarget> m_queue = new ConcurrentQueue<IDispatchThreadPoolTarget>();

        private
        StaticSerialDispatchThreadPool()
        {
            m_queueWorker = QueueWorker;
        }

        /// <summary>
        /// The maximum number of threads the pool can contain
        /// </summary>
        public int
        TotalThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                int worker;
                int io;
                ThreadPool.GetMaxThreads(out worker, out io);
                return worker;
            }
        }

        /// <summary>
        /// The number of available threads in the pool that are not executing a <see cref="IDispatchThreadPoolTarget"/>
        /// </summary>
        public int
        AvailableThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                int worker;
                int io;
                ThreadPool.GetAvailableThreads(out worker, out io);
                return worker;
            }
        }

        /// <summary>
        /// this implementation returns null because it uses .NET's managed thread pool.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string
        PrettyPrintThreads()
        {
            return null;
        }

        /// <summary>
        /// This function places a <see cref="IDispatchThreadPoolTarget"/> in the managed thread pool to be processed when a thread becomes available
        /// </summary>
        /// <param name="workItem">the item to dispatch</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void
        Enqueue(IDispatchThreadPoolTarget workItem)
        {
            // The item is placed in the queue before the counter is raised, so a worker that sees
            // the counter above zero can find the item.
            m_queue.Enqueue(workItem);
            // The counter tracks items enqueued but not yet drained. Only the caller that raises
            // it from 0 to 1 schedules a drain worker, so at most one worker runs at a time and
            // items are dispatched one after another in queue order.
            if (Interlocked.Increment(ref m_queueCount) == 1)
            {
                ThreadPool.UnsafeQueueUserWorkItem(m_queueWorker, null);
            }
        }

        void
        QueueWorker(object state)
        {
            IDispatchThreadPoolTarget item;
            if (m_queue.TryDequeue(out item))
            {
                int count = 0;

                try
                {
                    do
                    {
                        // Each dispatched item is recorded as a negative step. The finally block
                        // subtracts them all with one interlocked add instead of one atomic
                        // operation per item.
                        --count;
                        try
                        {
                            item.Dispatch();
                        }
                        catch (Exception e)
                        {
                            // A failing work item is logged and swallowed so the remaining queued
                            // items still run and the counter is still settled in the finally
                            // block.
                            try
                            {
                                Log.Core.TraceError("StaticSerialDispatchThreadPool.QueueWorker - Error: {0}", e);
                            }
                            catch
                            {
                            }
                        }
                    } while (m_queue.TryDequeue(out item));
                }
                finally
                {
                    // If items were counted while this drain ran, the counter stays above zero and
                    // this worker keeps draining. For example, with 3 items drained and 2 counted
                    // meanwhile, the counter goes from 5 to 2, so draining continues. With 3
                    // drained and none added, it goes from 3 to 0 and the worker ends. A new
                    // Enqueue then raises it to 1 and schedules a fresh worker.
                    if (Interlocked.Add(ref m_queueCount, count) > 0)
                    {
                        // The drain continues on a newly scheduled pool worker, so the one-at-a-time
                        // order is kept without growing this thread's stack.
                        ThreadPool.UnsafeQueueUserWorkItem(m_queueWorker, null);
                    }
                }
            }
            else
            {
                // The counter was raised but the matching item cannot be dequeued yet, because an
                // earlier drain loop already took it while its own count was still pending. This
                // worker yields briefly and reschedules itself, so the counted item is not lost.
                Thread.Sleep(1);
                ThreadPool.UnsafeQueueUserWorkItem(m_queueWorker, null);
            }
        }
    }

    /// <summary>
    /// Provides a static instance of a thread pool intended for use with short lived operations
    /// that can safely span unbounded number of request processing logic with low thread creation
    /// overhead.
    /// </summary>
    public static class DefaultUnbondedDispatchThreadPool
    {
        /// <summary>
        /// Singleton instance of the unbounded thread pool
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        public static readonly UnbondedDispatchThreadPool Instance = new UnbondedDispatchThreadPool();
    }

    /// <summary>
    /// An unbounded thread pool intended for use with short lived operations that can safely span
    /// unbounded number of request processing logic with low thread creation overhead.
    /// </summary>
    public sealed class UnbondedDispatchThreadPool
        : IDispatchThreadPool, IDisposable
    {
        int m_totalThreads;
        int m_busyThreads;
        private const string WorkerThreadName = "UnbondedDispatchThreadPool";
        readonly ConcurrentStack<DispatchWorker> m_dispatchWorkerPool = new ConcurrentStack<DispatchWorker>();
        TimeSpan m_maxThreadIdleTime = DefaultMaxThreadIdleTime;

        /// <summary>
        /// What's the max time that we let thread wait before shutting it down
        /// </summary>
        public TimeSpan
        MaxThreadIdleTime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_maxThreadIdleTime;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_maxThreadIdleTime = value;
            }
        }

        /// <summary>
        /// Default thread idle time (resulting in thread releasing)
        /// </summary>
        public static TimeSpan DefaultMaxThreadIdleTime
        {
            get { return TimeSpan.FromSeconds(60); }
        }

        /// <summary>
        /// The maximum number of threads the pool can contain
        /// </summary>
        public int
        TotalThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_totalThreads;
            }
        }

        /// <summary>
        /// The number of available threads in the pool that are not executing a <see cref="IDispatchThreadPoolTarget"/>
        /// </summary>
        public int
        AvailableThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_totalThreads - m_busyThreads;
            }
        }

        /// <summary>
        /// Pretty Print 'BusyThreads'/'TotalThreads'
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string
        PrettyPrintThreads()
        {
            // The values are read without synchronization, so the busy/total pair is a snapshot
            // and may be momentarily inconsistent.
            return m_busyThreads + "/" + m_totalThreads;
        }

        /// <summary>
        /// This function places a <see cref="IDispatchThreadPoolTarget"/> in the thread pool to be processed when a thread becomes available
        /// </summary>
        /// <param name="workItem">the item to dispatch.</param>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "Obrotro.Networking.WebSocket.Core.UnbondedDispatchThreadPool+DispatchWorker")]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void
        Enqueue(IDispatchThreadPoolTarget workItem)
        {
            DispatchWorker worker;
            // An idle worker parked on the stack is reused first. A new thread is created only
            // when no worker is idle, so the thread count grows with demand.
            if (m_dispatchWorkerPool.TryPop(out worker))
            {
                // Run stores the item before signalling the worker's event, so the woken thread
                // sees the new item.
                worker.Run(workItem);
            }
            else
            {
                // The DispatchWorker constructor starts the background thread, which
                // dispatches the work item and then puts the DispatchWorker on the
                // freelist, where it waits for a call to Run when
                // there's work dispatched to it
                new DispatchWorker(this, workItem);
            }
        }

        /// <summary>
        /// Default thread pool stop no matter what
        /// </summary>
        public void
        Stop()
        {
            Stop(DefaultStopTimeout);
        }

        /// <summary>
        /// The timeout waiting for unbounded thread pool to finish
        /// </summary>
        public static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Stop the thread pool - waits until work items have been dispatched
        /// </summary>
        public void
        Stop(TimeSpan timeout)
        {
            TimeoutTracker timer = new TimeoutTracker(timeout);

            // Wait for workItems to complete processing
            while (m_busyThreads > 0 && timer.HaveTime)
            {
                // if there is work in pool wait for 0.5 sec intervals
                Thread.Sleep(500);
            }

            // Now signal the workers to go away
            DispatchWorker worker;
            // Only workers idle on the stack at this point are popped and stopped.
            while (m_dispatchWorkerPool.TryPop(out worker))
            {
                worker.Stop();
            }
        }

        #region IDisposable Members
        /// <summary>
        /// Dispose the UnbondedDispatchThreadPool
        /// </summary>
        public void
        Dispose()
        {
            // Call Stop(), telling it to dispose of the worker wakeup events
            Stop();
        }
        #endregion

        [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
        sealed class DispatchWorker
        {
            IDispatchThreadPoolTarget WorkItem;

            AutoResetEvent m_wakeUpevent = new AutoResetEvent(false);

            /// <summary>
            /// The DispatchWorker constructor creates a background thread that
            /// dispatches the work item and then waits on an AutoResetEvent
            /// for further instructions
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public DispatchWorker(UnbondedDispatchThreadPool pool, IDispatchThreadPoolTarget workItem)
            {
                WorkItem = workItem;

                Thread thread = new Thread(WorkerThread)
                {
                    IsBackground = true,
                    Name = WorkerThreadName
                };
                thread.Start(pool);

            }

            /// <summary>
            /// Instructs the background thread to run the the work item
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void
            Run(IDispatchThreadPoolTarget workItem)
            {
                WorkItem = workItem;

                // Wake previously created thread
                m_wakeUpevent.Set();
            }

            /// <summary>
            /// This is background work thread that gets created by UnbondedDispatchThreadPool
            /// </summary>
            void
            WorkerThread(object args)
            {
                UnbondedDispatchThreadPool threadPool = (UnbondedDispatchThreadPool)args;

                try
                {
                    // Counted inside the thread, so TotalThreads rises only once the worker is
                    // running, and the finally block always decrements it on exit.
                    Interlocked.Increment(ref threadPool.m_totalThreads);

                    while (true)
                    {
                        try
                        {
                            try
                            {
                                // Busy is incremented before each dispatch and decremented in the
                                // finally block after it, so AvailableThreads is total minus busy
                                // at any moment. For example, 5 total and 2 busy gives 3
                                // available.
                                Interlocked.Increment(ref threadPool.m_busyThreads);

                                WorkItem.Dispatch();
                            }
                            catch (Exception e)
                            {
                                try
                                {
                                    // if m_wakeUpevent is null it means we've been
                                    // fully torn down, so we don't really care about the exception
                                    if (m_wakeUpevent != null)
                                    {
                                        Log.Core.TraceError("UnbondedDispatchThreadPool.DispatchWorker.WorkerThread - Error: {0}", e);
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                        finally
                        {
                            // push us back into the BackgroundWorker queue - we're now available
                            // since the work item is complete
                            threadPool.m_dispatchWorkerPool.Push(this);
                            Interlocked.Decrement(ref threadPool.m_busyThreads);
                        }

                        bool signalled = false;
                        do
                        {
                            // wait for more work items to be dispatched by waiting for the AutoresetEvent
                            // to do one of the following:
                            // 	  Signalled	-> proceed to process more work items, or
                            //    Terminated -> Cleanup and go away
                            // 	  Timedout  -> if we have > min thread availability, go away
                            if (!m_wakeUpevent.WaitOne(threadPool.m_maxThreadIdleTime))
                            {
                                // if we have > min thread availability, go away
                                DispatchWorker worker;
                                if (threadPool.m_dispatchWorkerPool.TryPop(out worker))
                                {
                                    worker.Stop();
                                }
                            }
                            else
                            {
                                // A wake-up with the event field already cleared comes from Stop,
                                // not Run, so the thread exits instead of dispatching.
                                if (m_wakeUpevent != null)
                                {
                                    signalled = true;
                                    break;
                                }
                                return;
                            }

                        } while (m_wakeUpevent != null);

                        if (!signalled)
                        {
                            return;
                        }
                    } // while (true)
                }
                catch (Exception e)
                {
                    try
                    {
                        // if m_wakeUpevent is null it means we've been
                        // fully torn down, so we don't really care about the exception
                        if (m_wakeUpevent != null)
                        {
                            Log.Core.TraceError("UnbondedDispatchThreadPool.DispatchWorker.WorkerThread - Error: {0}", e);
                        }
                    }
                    catch
                    {
                    }
                    return;
                }
                finally
                {
                    Interlocked.Decrement(ref threadPool.m_totalThreads);
                }
            }


            /// <summary>
            /// Sets the AutoReset event to active to allow next thread to be created and 
            /// cause this thread to terminate
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void
            Stop()
            {
                // Exchange makes Stop idempotent. Only the first caller gets the event, signals it
                // and disposes it. Later calls see null and do nothing.
                var wakeUpevent = Interlocked.Exchange(ref m_wakeUpevent, null);
                if (wakeUpevent != null)
                {
                    // Wake thread to idle timeout, now that it has been popped from the worker stack
                    wakeUpevent.Set();
                    wakeUpevent.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// the <see cref="BondedDispatchThreadPool"/> override to provide a static instance of the bonded dispatch thread pool.
    /// </summary>
    public static class DefaultBondedDispatchThreadPool
    {
        /// <summary>
        /// Singleton instance of the bonded thread pool
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        public static readonly BondedDispatchThreadPool Instance = new BondedDispatchThreadPool();
    }

    /// <summary>
    /// A <see cref="IDispatchThreadPool"/> that actively attempts to keep a balance of threads active or waiting for <see cref="IDispatchThreadPoolTarget"/>s to dispatch.
    /// Threads will go away if they are unused for the <see cref="MaxThreadIdleTime"/> and there are more available threads than queued <see cref="IDispatchThreadPoolTarget"/>s.
    /// </summary>
    public sealed class BondedDispatchThreadPool
        : IDispatchThreadPool, IDisposable
    {
        int m_totalThreads;
        int m_availableThreads;
        readonly string WorkerThreadName;

        /// <summary>
        /// the queue of <see cref="IDispatchThreadPoolTarget"/>s waiting for a thread
        /// </summary>
        readonly Queue<IDispatchThreadPoolTarget> m_workItems = new Queue<IDispatchThreadPoolTarget>();
        int m_maxThreads = DefaultMaxThreads;

        TimeSpan m_maxThreadIdleTime = DefaultMaxThreadIdleTime;

        /// <summary>
        /// Default constructor uses default parameters for configuration the constructed thread pool
        /// </summary>
        public
        BondedDispatchThreadPool()
        {
            // The hash code makes the thread name per-instance. Stop uses the name to tell whether
            // it is running on one of this pool's own workers.
            WorkerThreadName = "BondedDispatchThreadPool:" + GetHashCode();
        }

        /// <summary>
        /// Default maximum for max threads.  We allow the bonded thread pool to grow much larger in 64 bit mode, because
        /// we've done quite a bit of stress testing in that mode, and it gracefully degrades during a thread shortage.
        /// 32 bit mode stresses out quite quickly, so we keep the default limit much more conservative in that mode.
        /// </summary>
        public static int
        DefaultMaxThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (System.Environment.Is64BitProcess)
                {
                    return 50000;
                }

                return 1000;
            }
        }

        /// <summary>
        /// the maximum number of threads this thread pool will expand to 
        /// </summary>
        public int
        MaxThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_maxThreads;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // The value is clamped to between 1 and the platform default. For example, 0
                // becomes 1, and 100000 becomes 50000 in a 64-bit process or 1000 in a 32-bit one.
                m_maxThreads = Math.Min(Math.Max(1, value), System.Environment.Is64BitProcess ? 50000 : 1000);
            }
        }

        /// <summary>
        /// Default thread idle time (resulting in thread releasing)
        /// Must be less than TimeSpan.MaxValue because of the use of Monitor.Wait
        /// </summary>
        public static TimeSpan
        DefaultMaxThreadIdleTime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return TimeSpan.FromSeconds(60);
            }
        }

        /// <summary>
        /// What's the max time that we let thread wait before shutting it down if there is nothing to do
        /// </summary>
        public TimeSpan
        MaxThreadIdleTime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_maxThreadIdleTime;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                m_maxThreadIdleTime = value;
            }
        }

        /// <summary>
        /// The number of threads currently being managed by the pool
        /// </summary>
        public int
        TotalThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_totalThreads;
            }
        }

        /// <summary>
        /// The number of threads currently waiting for a <see cref="IDispatchThreadPoolTarget"/> to arrive
        /// </summary>
        public int
        AvailableThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_availableThreads;
            }
        }

        /// <summary>
        /// Pretty Print 'BusyThreads'/'TotalThreads'
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string
        PrettyPrintThreads()
        {
            // Busy threads are derived as total minus waiting. For example, 10 total and 4 waiting
            // prints "6/10".
            return (m_totalThreads - m_availableThreads) + "/" + m_totalThreads;
        }

        /// <summary>
        /// This function places a <see cref="IDispatchThreadPoolTarget"/> in the thread pool's queue to be processed when a thread becomes available
        /// </summary>
        /// <param name="workItem">the item to dispatch.</param>
        public void
        Enqueue(IDispatchThreadPoolTarget workItem)
        {
            lock (m_workItems)
            {
                // if we have threads that are available, or if we've exceeded our max threads then we want to queue this work item
                if (m_availableThreads > m_workItems.Count || m_totalThreads >= m_maxThreads)
                {
                    m_workItems.Enqueue(workItem);

                    // notify any currently waiting threads that there's a new work item to process
                    Monitor.Pulse(m_workItems);
                    return;
                }

                // account for the new thread
                ++m_totalThreads;
            }

            // spawn a new thread
            Thread thread = new Thread(WorkerThread)
            {
                IsBackground = true,
                Name = WorkerThreadName
            };
            // The first item goes straight to the new thread as its start argument and never
            // enters the queue.
            thread.Start(workItem);
        }

        /// <summary>
        /// This is background work thread that gets created by BondedDispatchThreadPool as needed
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Background thread")]
        void
        WorkerThread(object obj)
        {
            IDispatchThreadPoolTarget workItem = (IDispatchThreadPoolTarget)obj;

            try
            {
                // Dispatch the item provided at thread creation
                workItem.Dispatch();

                // Dispose of memory so it can be garbage collected while we wait for more tasks that will
                // invalidate the local workITem variable later on
                obj = null;

                // loop forever processing items until workItems is signalled to cleanup
                while (true)
                {
                    // wait for more work items to be dispatched by waiting on the queue monitor to either:
                    // Signalled	-> proceed to process more work items
                    // Timedout  	-> if we have > min thread availability, go away
                    lock (m_workItems)
                    {
                        if (m_workItems.Count == 0)
                        {
                            try
                            {
                                // This thread is counted as available only while it waits. The
                                // finally block removes it from the count on every path: when it
                                // takes an item, when it times out and returns, or when an
                                // exception is thrown.
                                ++m_availableThreads;

                                while (m_workItems.Count == 0)
                                {
                                    // Monitor.Wait releases the lock while waiting, so Enqueue can
                                    // add items. It returns false only on timeout.
                                    if (!Monitor.Wait(m_workItems, m_maxThreadIdleTime))
                                    {
                                        // if we have > min thread availability, go away, otherwise wait again
                                        if (m_availableThreads > m_workItems.Count)
                                        {
                                            return;
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                --m_availableThreads;
                            }
                        }

                        // dequeue the item while we hold the lock
                        workItem = m_workItems.Dequeue();
                    }

                    // process the work item WITHOUT the lock held to increase extraction speed
                    workItem.Dispatch();
                }
            }
            catch (Exception e)
            {
                try
                {
                    Log.Core.TraceError("BondedDispatchThreadPool.WorkerThread - Error: {0}", e);
                }
                catch
                {
                }
            }
            finally
            {
                // now we're terminating the thread
                lock (m_workItems)
                {
                    // Decremented under the same lock that Enqueue uses for its check, so the cap
                    // comparison sees a consistent count.
                    --m_totalThreads;
                }
            }
        }

        /// <summary>
        /// overload that stops the thread pool with the default timeout
        /// </summary>
        public void
        Stop()
        {
            Stop(DefaultStopTimeout);
        }

        /// <summary>
        /// The default timeout for the BondedDispatchThreadPool.Stop()
        /// </summary>
        public static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Stops the thread pool, waiting for queued work items to be processed and
        /// for the worker threads to terminate
        /// </summary>
        /// <param name="timeout">The time to wait for dispatch threads to finish running work items</param>
        public void
        Stop(TimeSpan timeout)
        {
            TimeoutTracker timer = new TimeoutTracker(timeout);

            int stopCount;
            // When Stop is called from one of this pool's workers, that worker cannot exit while
            // it is inside Stop. It therefore counts as one remaining thread, and it drains the
            // queue itself.
            if (Thread.CurrentThread.Name == WorkerThreadName)
            {
                // we're on a worker thread - so we're using one of our source threads, so the minimum thread
                // count will be 1 - because we're using that one that called Stop
                stopCount = 1;

                // and because we are one of the worker threads, we can continue to process items because we
                // know there's at least one more thread available -- ourselves.
                while (timer.HaveTime)
                {
                    IDispatchThreadPoolTarget workItem;
                    lock (m_workItems)
                    {
                        if (m_workItems.Count <= 0)
                        {
                            break;
                        }

                        workItem = m_workItems.Dequeue();
                    }

                    // The item is dispatched outside the lock, the same as on worker threads.
                    workItem.Dispatch();
                }
            }
            else
            {
                // we're not on a worker thread - so don't count ourselves in the count of minimum threads
                stopCount = 0;

                // and because we're not a worker thread, we wait until all worker items are processed first
                while (timer.HaveTime)
                {
                    // Wait for workItems to complete processing - signal workers when there aren't any to process
                    lock (m_workItems)
                    {
                        if (m_workItems.Count <= 0)
                        {
                            break;
                        }
                    }

                    // if there is work in pool wait for 0.5 sec intervals
                    Thread.Sleep(500);
                }
            }

            // A zero idle time makes every waiting worker time out at once. Each then exits when
            // idle threads outnumber queued items, which holds once the queue is empty.
            m_maxThreadIdleTime = TimeSpan.Zero;

            // wait for threads to die off until we hit the thread timeout
            while (timer.HaveTime && m_totalThreads > stopCount)
            {
                // Tell worker they've been left out to dry because of pending Stop event, if we don't currently
                // have work being processed
                lock (m_workItems)
                {
                    // PulseAll wakes every waiting worker so it rechecks the queue with the zero
                    // idle time.
                    Monitor.PulseAll(m_workItems);
                }

                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Calls Stop with the default timeout to clean up the pool
        /// </summary>
        public void
        Dispose()
        {
            Stop();
        }
    }
}
