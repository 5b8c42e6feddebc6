/*
 * Holds every registered counter in one set guarded by a single lock and, from a thread started in
 * the constructor, logs all their readings every 30 seconds. Each pass builds one line of
 * "category name value, " entries by calling NextValue on each counter under the lock, then writes
 * it after releasing the lock. close signals the event that ends the thread at its next wait.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter
{
    /// <summary>
    /// Collection of Performance Counters used across Broker Shell
    /// </summary>
    public class PerformanceCounters
    {
        /// <summary>
        /// Wait between log passes in milliseconds, passed to WaitOne, so 30000 is 30 s.
        /// </summary>
        private static int LOG_INTERVAL = 30000;
        private static PerformanceCounters INSTANCE = new PerformanceCounters();
        /// <summary>
        /// PerformanceCounter does not override Equals, so the set holds such counters by reference
        /// and adding the same object twice keeps one entry.
        /// </summary>
        private HashSet<IPerformanceCounter> counters;
        private object m_PerformanceCountersLock = new object();
        private ManualResetEvent m_TerminatePerformanceCountersThreadEvent;

        /// <summary>
        /// Private constructor only accessible via static methods.
        /// </summary>
        private PerformanceCounters()
        {
            counters = new HashSet<IPerformanceCounter>();
            m_TerminatePerformanceCountersThreadEvent = new ManualResetEvent(false);
            // The thread is not marked as a background thread, so it keeps the process alive until
            // close is called.
            Thread PerformanceCountersThread = new Thread(new ThreadStart(this.PrintCounters));
            PerformanceCountersThread.Start();
            
        }

        /// <summary>
        /// Static method that gets the singleton instance
        /// </summary>
        public static PerformanceCounters GetInstance()
        {
            return INSTANCE;
        }

        public void AddPerformanceCounter(IPerformanceCounter m_RegistrationCounter)
        {
            lock(m_PerformanceCountersLock)
            {
                counters.Add(m_RegistrationCounter);
            }
        }

        public void RemovePerformanceCounter(PerformanceCounter counter)
        {
            lock(m_PerformanceCountersLock)
            {
                counters.Remove(counter);
            }
        }

        public IPerformanceCounter FindPerformanceCounter(string categoryName, string counterName)
        {
           return FindPerformanceCounter(categoryName, counterName, "");
        }

        /// <summary>
        /// Category and counter names must match exactly, including case. Instance names are
        /// compared after ToLower, and a null instanceName matches counters whose instance is null
        /// or empty. The first match in the set's enumeration order is returned, or null if none
        /// matches.
        /// </summary>
        public IPerformanceCounter FindPerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            lock(m_PerformanceCountersLock)
            {
                foreach(IPerformanceCounter counter in counters)
                {
                    if (counter.CategoryName.Equals(categoryName) && counter.CounterName.Equals(counterName)
                        && ((instanceName!=null)?counter.InstanceName.ToLower().Equals(instanceName.ToLower()):string.IsNullOrEmpty(counter.InstanceName)))
                        {
                            return counter;
                        }
                }
            }

            return null;
        }

        private void PrintCounters() {
            // WaitOne returns true once close sets the event, ending the loop. A timeout returns
            // false and runs one logging pass.
            while (!m_TerminatePerformanceCountersThreadEvent.WaitOne(LOG_INTERVAL)) {
                StringBuilder str = new StringBuilder();
                lock(m_PerformanceCountersLock) {
                    // Skips logging when no counters exist. Leaving the lock block releases the
                    // lock before the next wait.
                    if (counters.Count == 0)
                        continue;

                    foreach (IPerformanceCounter counter in counters) {
                        str.Append(counter.CategoryName);
                        str.Append(" ");
                        str.Append(counter.CounterName);
                        str.Append(" ");

                        // F4 with the invariant culture always uses a dot and four decimals, e.g.
                        // 12.5 becomes "12.5000". For rate counters the value reflects the time
                        // since each one's last write.
                        str.Append(string.Format("{0}", counter.NextValue().ToString("F4", CultureInfo.InvariantCulture)));
                        str.Append(", ");
                    }
                }
                Obrotro.Fenvavel.BrokerAgent.Log.PerfCounter.TraceInformation(str.ToString());
            }
        }
        /// <summary>
        /// Only signals the event. The thread exits after its current wait returns.
        /// </summary>
        public void close()
        {
            m_TerminatePerformanceCountersThreadEvent.Set();
        }
    }
}
