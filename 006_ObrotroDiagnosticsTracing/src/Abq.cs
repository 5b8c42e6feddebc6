using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

// The tests reach the queue directly: nothing in the library derives from it yet.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Obrotro.Tests")]

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Multi-producer, single-consumer queue. Producers claim slots in the front buffer with an
    /// atomic increment. The consumer thread swaps the front and back buffers, then hands each
    /// stored item to OnItem in slot order.
    /// </summary>
    internal abstract class Abq<TItem> : IDisposable
        where TItem : class
    {
        private sealed class Buffer
        {
            public TItem[] m_vector;
            /// <summary>
            /// -1 means empty, so the first increment yields slot 0. A value above MaxSlot means
            /// the buffer is full and further items are dropped. Int32.MinValue marks a buffer the
            /// consumer has just drained.
            /// </summary>
            public int m_slot = -1;
        }

        /// <summary>
        /// Each buffer holds 65536 items, slots 0 to 65535.
        /// </summary>
        private const int MaxSlot = 65535;

        private Buffer m_buffer1;
        private Buffer m_buffer2;

        private ThreadPriority m_backgroundPriority = ThreadPriority.Normal;
        /// <summary>
        /// Starts at 1 for the creator. Each extra GetInstance caller adds one, and only the
        /// Dispose that brings it to zero stops the thread.
        /// </summary>
        private int m_refCount = 1;

        private AutoResetEvent m_event = new AutoResetEvent(false);
        /// <summary>
        /// Number of items claimed but not yet consumed. Only the transition from 0 to 1 signals
        /// the event, so the consumer must drain until this count reaches zero before waiting
        /// again.
        /// </summary>
        private int m_pending;
        private Thread m_thread;

        private bool m_autoFlush = true;

        protected abstract void OnItem(TItem item);

        #region Constructors

        protected Abq()
        {
            m_buffer1 = new Buffer
            {
                m_vector = new TItem[MaxSlot + 1]
            };

            m_buffer2 = new Buffer
            {
                m_vector = new TItem[MaxSlot + 1]
            };

            // It is not mandatory to use background thread here.
            // However, the thread has the same lifetime as the Abq.
            // So there is no need to use foreground thread since AppDomain and Process would be terminated anyway.
            // This is to avoid deadlock between Abq and AppDomain on AppDomain unloading and Process exiting
            m_thread = new Thread(ConsumerThread)
            {
                Priority = m_backgroundPriority,
                IsBackground = true,
                Name = "ABQ.ConsumerThread"
            };

            m_thread.Start();

            // These properties are read inside the constructor, so only their initial value (true)
            // takes effect here. Setting them after construction does not add or remove the
            // handlers.
            if (this.AutoExitOnDomainUnload)
            {
                AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
                {
                    try
                    {
                        this.Exit(1000);
                    }
                    catch (Exception ex)
                    {
                        TraceModules.System.TraceError(ex.ToString());
                    }
                };
            }

            if (this.AutoExitOnProcessExit)
            {
                AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
                {
                    try
                    {
                        this.Exit(1000);
                    }
                    catch (Exception ex)
                    {
                        TraceModules.System.TraceError(ex.ToString());
                    }
                };
            }
        }
        #endregion

        #region Properties
        public ThreadPriority BackgroundPriority
        {
            get
            {
                return m_backgroundPriority;
            }

            set
            {
                m_backgroundPriority = value;

                Thread t = m_thread;
                if (t != null)
                {
                    t.Priority = m_backgroundPriority;
                }
            }
        }

        public bool AutoFlush
        {
            get
            {
                return m_autoFlush;
            }

            set
            {
                m_autoFlush = value;
            }
        }

        public bool ThrowOnDisposed
        {
            get;
            set;
        }

        public bool AutoExitOnDomainUnload
        {
            get;
            set;
        } = true;

        public bool AutoExitOnProcessExit
        {
            get;
            set;
        } = true;
        #endregion

        #region Methods
        /// <summary>
        /// Only the first caller's newInstance runs. Every caller that finds the instance already
        /// created adds a reference, so each caller owns one Dispose.
        /// </summary>
        public static TAbq GetInstance<TAbq>(ref TAbq instanceHolder, Func<TAbq> newInstance) 
            where TAbq : Abq<TItem>
        {
            // Use double-checked locking pattern
            var instance = instanceHolder;

            if (instance == null)
            {
                lock (typeof(TAbq))
                {
                    instance = instanceHolder;

                    if (instance == null)
                    {
                        instance = newInstance();

                        // Be conscious with memory barrier here
                        Thread.MemoryBarrier();

                        instanceHolder = instance;
                    }
                    else
                    {
                        instance.AddRef();
                    }
                }
            }
            else
            {
                instance.AddRef();
            }

            return instance;
        }

        /// <summary>
        /// Waits up to millisecondsTimeout for pending items to drain, then stops the consumer. The
        /// same timeout is applied again to the final Join, so the total wait can reach about twice
        /// the timeout.
        /// </summary>
        public void Exit(int millisecondsTimeout)
        {
            Thread t = m_thread;

            if (t != null)
            {
                try
                {
                    t.Priority = ThreadPriority.Normal;
                }
                catch (ThreadStateException)
                { }

                // Wait until consumer thread finish all pending items
                // No lock here since new items are still comming in and the last “pending” item may reset after Exit()
                int delay = 1;
                var stopwatch = Stopwatch.StartNew();

                // Backs off 1, 2, 4 ms and so on, capped at 512 ms per Join. Interlocked.Add with
                // 0 is an atomic read of the counter.
                while (Interlocked.Add(ref m_pending, 0) > 0 && stopwatch.ElapsedMilliseconds < millisecondsTimeout)
                {
                    t.Join(delay);

                    if (delay < 512)
                    {
                        delay *= 2;
                    }
                }

                // The exchange makes the stop happen at most once, even if Exit races with Dispose
                // or another Exit.
                t = Interlocked.Exchange(ref m_thread, null);

                if (t != null)
                {
                    Stop(t, millisecondsTimeout);
                }
            }
        }

        /// <summary>
        /// Like Exit but keeps the consumer running. The priority is raised only while waiting and
        /// then restored.
        /// </summary>
        public void Wait(int millisecondsTimeout)
        {
            Thread t = m_thread;

            if (t != null)
            {
                var originalPriority = t.Priority;

                try
                {
                    t.Priority = ThreadPriority.Normal;
                }
                catch (ThreadStateException)
                { }

                try
                {
                    // Wait until consumer thread finish all pending items
                    // No lock here since new items are still comming in and the last “pending” item may reset after Exit()
                    int delay = 1;
                    var stopwatch = Stopwatch.StartNew();

                    while (Interlocked.Add(ref m_pending, 0) > 0 && stopwatch.ElapsedMilliseconds < millisecondsTimeout)
                    {
                        t.Join(delay);

                        if (delay < 512)
                        {
                            delay *= 2;
                        }
                    }
                }
                finally
                {
                    try
                    {
                        t.Priority = originalPriority;
                    }
                    catch (ThreadStateException)
                    { }
                }
            }
        }

        private void Stop(Thread t, int millisecondsTimeout)
        {
            // Setting the event after m_thread is already null lets the consumer wake up, finish
            // its drain loop and see the outer condition fail. WaitOne on the closed or null event
            // then throws, which ends the thread once nothing is pending.
            AutoResetEvent e = Interlocked.Exchange(ref m_event, null);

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
                t.Priority = ThreadPriority.Normal;
            }
            catch (ThreadStateException)
            { // The consumer thread may be stopped already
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

        internal void Enqueue(TItem traceContext)
        {
            // Drop incoming items once the ABQ has been stopped
            if (m_buffer1.m_slot > MaxSlot)
            {
                return;
            }

            Buffer buffer;
            int oldSlot, newSlot;

            // Repeats the claim if the consumer swapped or drained the buffer between the read and
            // the increment. An increment landing on a drained buffer (MinValue), or made after the
            // old value was already read as drained, gives a negative slot and forces a retry on the
            // new front buffer.
            do
            {
                buffer = m_buffer1;
                oldSlot = buffer.m_slot;
                newSlot = Interlocked.Increment(ref buffer.m_slot);
            }
            while (newSlot <= oldSlot || newSlot < 0);

            // Prepare ABQ for exiting
            if (newSlot > MaxSlot)
            {
                return;
            }

            // The store happens after the slot is claimed. The consumer may see a null here
            // briefly and spins for it.
            buffer.m_vector[newSlot] = traceContext;

            // Set event only if the consumer thread is suspended
            if (Interlocked.Increment(ref m_pending) == 1)
            {
                try
                {
                    m_event.Set();
                }
                catch (ObjectDisposedException e)
                {
                    if (this.ThrowOnDisposed)
                    {
                        throw new ObjectDisposedException("ABQ", e);
                    }
                }
                catch (NullReferenceException e)
                {
                    if (this.ThrowOnDisposed)
                    {
                        if (m_event == null)
                        {
                            throw new ObjectDisposedException("ABQ", e);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }

        private void ConsumerThread()
        {
            try
            {
                const int DrainedSlot = Int32.MinValue;

                do
                {
                    int newSlot = 0;

                    try
                    {
                        // After Stop closes or nulls the event this throws. The thread exits only
                        // if nothing is pending; otherwise it goes on draining.
                        m_event.WaitOne();
                    }
                    catch
                    {
                        if (Interlocked.Add(ref m_pending, 0) <= 0)
                        {
                            break;
                        }
                    }

                    // It is possible to receive multiple events if OnItem takes a long time
                    // Also the producer may add more items before last item has been processed. In this case the consumer will handled it
                    do
                    {
                        // Swap Buffer
                        m_buffer2 = Interlocked.Exchange(ref m_buffer1, m_buffer2);

                        // Drain slot to avoid producer lost item after m_buffer.m_slot set to -1
                        int oldSlot;

                        do
                        {
                            oldSlot = m_buffer2.m_slot;
                            newSlot = Interlocked.CompareExchange(ref m_buffer2.m_slot, DrainedSlot, oldSlot);
                        }
                        while (oldSlot != newSlot);

                        // Handle items
                        if (newSlot >= 0)
                        {
                            if (newSlot > MaxSlot)
                            {
                                newSlot = MaxSlot;
                            }

                            for (int i = 0; ; ++i)
                            {
                                var v = m_buffer2.m_vector[i];
                                
                                if (v == null)
                                {
                                    // A producer reserved a slot and is going to assign the value
                                    var sw = new SpinWait();

                                    // A writer that claimed a slot but has not stored its item yet
                                    // is given about 65 spins. If it is still null after that, the
                                    // slot is skipped and its late item would be lost.
                                    for (int j = 0; j <= 64; ++j)
                                    {
                                        sw.SpinOnce();

                                        v = m_buffer2.m_vector[i];

                                        if (v != null)
                                        {
                                            break;
                                        }
                                    }
                                }

                                // Ignore slot that will never get value assigned
                                if (v != null)
                                {
                                    m_buffer2.m_vector[i] = null;

                                    try
                                    {
                                        OnItem(v);
                                    }
                                    catch (Exception e)
                                    {
                                        TraceModules.System.TraceError(e.ToString());
                                        // A NullReferenceException from OnItem ends the consumer
                                        // thread. OnExit still runs through the finally block.
                                        if (e is NullReferenceException)
                                        {
                                            return;
                                        }
                                    }
                                }

                                if (i == newSlot)
                                {
                                    break;
                                }
                            }
                        }

                        Interlocked.Exchange(ref m_buffer2.m_slot, -1);
                    }
                    while (Interlocked.Add(ref m_pending, -(newSlot + 1)) > 0);

                    if (m_autoFlush)
                    {
                        OnFlush();
                    }
                }
                while (m_thread != null);
            }
            catch (Exception e)
            {
                // NOTE: Dispose(false) may set m_refCount to 0 before we got here due to GC
                if (m_refCount == 0)
                {
                    return;
                }

                TraceModules.System.TraceError(e.ToString());
            }
            finally
            {
                // The consumer thread may raise exception inside OnExit() but the producer thread may keep queuing new item.
                // So we may need to catch the exception and let the consumer thread keep retrying.
                // However, if we call OnExit() in Dispose(), we don't know if the consumer thread is still processing item, and OnExit() should only be executed after that.
                try
                {
                    // Runs only after the consumer loop has ended, so OnExit never overlaps with
                    // OnItem.
                    OnExit();
                }
                catch (Exception e)
                {
                    TraceModules.System.TraceError(e.ToString());
                }
            }
        }

        public void AddRef()
        {
            Interlocked.Increment(ref m_refCount);
        }

        protected virtual void OnFlush()
        {
        }

        protected virtual void OnExit()
        {
        }
        #endregion

        #region Overloads from IDisposable

        public void Dispose()
        {
            if (Interlocked.Decrement(ref m_refCount) == 0)
            {
                try
                {
                    Dispose(true);
                }
                catch (Exception e)
                {
                    TraceModules.System.TraceError(e.ToString());
                }
                finally
                {
                    GC.SuppressFinalize(this);
                }
            }
        }

        /// <summary>
        /// Reaching the finalizer implies the instance is unreachable. Dispose(false) does nothing,
        /// so the thread is not stopped from here.
        /// </summary>
        ~Abq()        
        {
            if (Interlocked.Decrement(ref m_refCount) == 0)
            {
                try
                {
                    Dispose(false);
                }
                catch (Exception e)
                {
                    TraceModules.System.TraceError(e.ToString());
                }
            }
        }

        /// <summary>
        /// Stops the consumer with a fixed 500 ms join. Unlike Exit, it does not first wait for
        /// pending items.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            // Execute the last item
            try
            {
                Thread t = Interlocked.Exchange(ref m_thread, null);
                if (t != null)
                {
                    Stop(t, 500);
                }
            }
            catch (Exception e)
            {
                TraceModules.System.TraceError(e.ToString());
            }
        }
        #endregion
    }
}
