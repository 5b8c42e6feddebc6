/*
 * Runs a background thread that, once per period, calls every subscribed callback with the current
 * UTC time until disposal tells it to stop. The constructor starts the thread at once, and
 * subscribers can be added or removed at any time. Dispose sets the terminate event, waits for the
 * thread to exit, then closes the event.
 */
using System;
using System.Threading;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class ReaperThread : IDisposable
    {
        private TimeSpan m_ReaperThreadPeriod;
        private readonly Thread m_ReaperThread;
        private readonly ManualResetEvent m_TerminateReaperThreadEvent;
        private bool m_Disposed;

        public void SubscribeForReaperNotifications(ReaperThreadNotification callersReaperMethod)
        {
            ReaperThreadEvent += callersReaperMethod;
        }
        
        public void UnSubscribeForReaperNotifications(ReaperThreadNotification callersReaperMethod)
        {
            ReaperThreadEvent -= callersReaperMethod;
        }

        private event ReaperThreadNotification ReaperThreadEvent;

        public ReaperThread(TimeSpan reaperThreadPeriod)
        {
            m_ReaperThreadPeriod = reaperThreadPeriod;
            m_TerminateReaperThreadEvent = new ManualResetEvent(false);
            m_ReaperThread = new Thread(ActualReaperThread)
            {
                Name = "Reaper Thread"
            };
            m_ReaperThread.Start();
        }

        public void ActualReaperThread()
        {
                while (true)
                {
                    // WaitOne returns true only when the event is set, so the loop ends at once on
                    // disposal instead of after a full sleep; a timeout means the period has
                    // passed, e.g. a 30-second period waits 30000 ms.
                    if (m_TerminateReaperThreadEvent.WaitOne((int)m_ReaperThreadPeriod.TotalMilliseconds)) // This is better than poll based sleep.
                    {
                        break;
                    }

                    try
                    {
                        // The delegate is copied first so that a concurrent unsubscribe cannot
                        // make it null between the check and the call.
                        ReaperThreadNotification localHandle = ReaperThreadEvent;
                        if (localHandle != null)
                        {
                            localHandle(DateTime.UtcNow);
                        }
                    }
                    catch (Exception)
                    {
                        // It is too drastic to bring the whole process down. We will try again with the next schedule period
                    }
                }
        }

        ~ReaperThread()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose path stops the thread, and the finalizer path does nothing
            // here; m_Disposed makes repeated calls return early.
            if (disposing)
            {
                if (m_Disposed)
                {
                    return;
                }

                m_Disposed = true;

                m_TerminateReaperThreadEvent.Set();
                m_ReaperThread.Join();
                m_TerminateReaperThreadEvent.Close();
            }
        }
    }
}
