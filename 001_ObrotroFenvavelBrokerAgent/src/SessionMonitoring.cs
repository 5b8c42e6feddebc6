/*
 * Tracks how long each session on this machine has gone without user input and reports sessions
 * that cross a ten-minute idle threshold. When collection is started, a one-shot timer fires after
 * one second and then every five minutes. Each tick reads last-input times through native WTS
 * calls, keeping only non-console Active or Disconnected sessions that the stack manager lists,
 * and merges them into the static IdleSessionDictionary through FindSessionsWithIdleTime.
 * QueryIdleSessionStateTransitions reads that dictionary against per-instance last-reported flags,
 * and Dispose stops the timer under the same lock the sampler holds.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Timers;

    using Obrotro.Fenvavel.BrokerAgent.Utilities;

    using Microsoft.Win32;

    /// <summary>
    /// Managing session Monitoring.
    /// </summary>
    public class SessionMonitoring : ISessionMonitoring, IDisposable
    {
        /// <summary>
        /// The Sampling interval in miliseconds.
        /// </summary>
        private const int SamplingInterval = 300 * 1000;

        /// <summary>
        /// One-shot timer (AutoReset is false) that DoSample re-arms in its finally block, so a new
        /// tick is only scheduled after the previous sample has finished.
        /// </summary>
        private Timer m_SampleTimer = new Timer();

        /// <summary>
        /// Dictionary contains the last reported Idle state.
        /// </summary>
        private Dictionary<Guid, bool> m_lastReportedIdle;

        /// <summary>
        /// The object used for performing thread-safe (lock) operations.
        /// </summary>
        private readonly object m_Lock = new object();

        /// <summary>
        /// The StackManager associated with this instance.
        /// </summary>
        private IStackManager m_StackManager;

        /// <summary>
        /// Gets IdleSessionDictionary, used in the idle monitoring.
        /// </summary>
        public static Dictionary<Guid, DateTime> IdleSessionDictionary { get; private set; }

        /// <summary>
        /// Constructor of SessionMonitoring.
        /// </summary>
        /// <param name="stackManager">
        /// Stackmanager.
        /// </param>
        /// <param name="startIdleTimeCollection">
        /// start poller or not.
        /// </param>
        public SessionMonitoring(IStackManager stackManager, bool startIdleTimeCollection)
        {
            Log.SessionMonitoring.TraceEntry("Sessionmonitor constructor called");

            // When collection is not started, m_lastReportedIdle stays null, so
            // QueryIdleSessionStateTransitions ends in its catch block and returns an empty
            // dictionary.
            if (startIdleTimeCollection)
            {
                // Only Restart the session idle monitoring if it has not been initialized
                if (IdleSessionDictionary == null)
                {
                    // The dictionary is static and shared by every instance, so a second instance
                    // keeps the data an earlier one collected.
                    IdleSessionDictionary = new Dictionary<Guid, DateTime>();
                }

                m_lastReportedIdle = new Dictionary<Guid, bool>();

                m_SampleTimer.Elapsed += this.DoSample;
                m_SampleTimer.AutoReset = false;
                // The first sample runs one second after construction; DoSample then switches the
                // interval to SamplingInterval (300 000 ms).
                m_SampleTimer.Interval = 1000;
                m_SampleTimer.Enabled = true;
            }

            this.m_StackManager = stackManager;

            Log.SessionMonitoring.TraceExit("Sessionmonitor constructor called");
        }

        /// <summary>
        /// Return a dictonary of transitions of sessions that idled.
        /// </summary>
        /// <returns>Dictionary{Guid,int} containing SessionKey and seconds idle.</returns>
        public IDictionary<Guid, int> QueryIdleSessionStateTransitions(bool firstPing)
        {
            var transitions = new Dictionary<Guid, int>();
            try
            {
                foreach (var kvp in IdleSessionDictionary)
                {
                    if (transitions != null)
                    {
                        bool idle;
                        // A session is reported regardless of state on the first ping or when it
                        // has never been reported before.
                        var forceIt = firstPing;
                        bool prevIdle = true;
                        if (!m_lastReportedIdle.TryGetValue(kvp.Key, out prevIdle))
                        {
                            forceIt = true;
                        }

                        // The value is in seconds despite the name, so the 600 threshold is ten
                        // minutes: input 12 minutes ago gives 720 and counts as idle, while 5
                        // minutes ago gives 300, counts as active and is reported as 0.
                        var inMinutes = (int)(DateTime.UtcNow - kvp.Value).TotalSeconds;
                        if (inMinutes < 60 * 10)
                        {
                            m_lastReportedIdle[kvp.Key] = idle = false;
                            inMinutes = 0;
                        }
                        else
                        {
                            m_lastReportedIdle[kvp.Key] = idle = true;
                        }

                        // Only forced entries and sessions whose idle flag flipped since the last
                        // report are returned.
                        if (forceIt || idle != prevIdle)
                        {
                            transitions.Add(kvp.Key, inMinutes);
                        }
                    }
                }

                // Clean up while we are at it
                var sessions = this.m_StackManager.EnumerateSessionKeys();
                // ToArray takes a snapshot of the keys, because removing entries while enumerating
                // Keys directly would throw; entries for sessions the stack manager no longer
                // lists are dropped.
                foreach (var gone in m_lastReportedIdle.Keys.Except(sessions).ToArray())
                {
                    m_lastReportedIdle.Remove(gone);
                }
            }
            catch
            {
                // Ignored
            }

            return transitions;
        }

        /// <summary>
        /// Run the query session idle time and update session dictionary.
        /// </summary>
        /// <param name="sender">
        /// Not used.
        /// </param>
        /// <param name="e">
        /// Not used.
        /// </param>
        private void DoSample(object sender, ElapsedEventArgs e)
        {
            Log.SessionMonitoring.TraceEntry("SessionMonitoring:DoSample");

            // The same lock guards QuerySessionIdleTime (re-entrant on this thread) and Dispose,
            // so a sample cannot run while the timer is being released.
            lock (m_Lock)
            {
                try
                {
                    var dic = this.QuerySessionIdleTime();
                    if (dic != null)
                    {
                        // The static reference is replaced with a new dictionary instead of being
                        // changed in place.
                        IdleSessionDictionary = FindSessionsWithIdleTime(IdleSessionDictionary, dic);
                    }
                }
                catch (Exception ex)
                {
                    Log.SessionMonitoring.TraceError(
                        string.Format(
                            System.Globalization.CultureInfo.CurrentCulture,
                            "Exception caught={0} \n{1}",
                            ex.Message,
                            ex.StackTrace));
                }
                finally
                {
                    // Runs in finally so the timer is re-armed for the next five-minute sample
                    // even when sampling throws.
                    m_SampleTimer.Interval = SamplingInterval;
                    m_SampleTimer.Enabled = true;
                }
            }

            Log.SessionMonitoring.TraceExit("SessionMonitoring:DoSample");
        }

         /// <summary>
        /// Compare the old and current idle time dictionaries, returns a new dictionary which contains all
        /// the sessions with different idle time. For sessions missing in old dictionary, e.g. new sessions, will
        /// be including as well.
        /// </summary>
        /// <param name="old">
        /// Old session dictionary
        /// </param>
        /// <param name="current">
        /// Current session dictionary
        /// </param>
        /// <returns>
        /// The dictionary of sessions to keep.
        /// </returns>
        public static Dictionary<Guid, DateTime> FindSessionsWithIdleTime(Dictionary<Guid, DateTime> old, Dictionary<Guid, DateTime> current)
        {
            // Return current if old is null
            if (old == null || old.Count == 0)
            {
                // On the first sample every current session is kept, including active ones; later
                // samples apply the filters below.
                return current;
            }

            var retDictionary = new Dictionary<Guid, DateTime>();
            
            foreach (var kvp in current)
            {
                if (old.ContainsKey(kvp.Key))
                {
                    var currentIdleInMinutes = (DateTime.UtcNow - kvp.Value).TotalMinutes;
                    var oldIdleInMinutes = (DateTime.UtcNow - old[kvp.Key]).TotalMinutes;

                    // Keeps sessions idle over ten minutes now, plus sessions that were idle over
                    // ten minutes before and are now under ten, so the return to activity is seen:
                    // old 15 and current 2 is kept, old 3 and current 4 is dropped, and exactly 10
                    // fails both tests.
                    if (currentIdleInMinutes > 10 || (currentIdleInMinutes < 10 && oldIdleInMinutes > 10))
                    {
                        retDictionary.Add(kvp.Key, kvp.Value);
                    }
                }
                else
                {
                    var currentIdleInMinutes = (DateTime.UtcNow - kvp.Value).TotalMinutes;
                    // A session absent from the previous sample is only added once it has been
                    // idle for more than ten minutes.
                    if (currentIdleInMinutes > 10)
                    {
                        retDictionary.Add(kvp.Key, kvp.Value);
                    }
                }
            }

            // Sessions present in old but missing from current do not carry over.
            return retDictionary;
        }

        /// <summary>
        /// Query session last input time.
        /// </summary>
        /// <returns>
        /// The Dictionary of sessionid and lastinput (datetime) time.
        /// </returns>
        public Dictionary<Guid, DateTime> QuerySessionIdleTime()
        {
            Dictionary<Guid, DateTime> dic = null;
            lock (m_Lock)
            {
                dic = new Dictionary<Guid, DateTime>();

                IntPtr ppSessionInfo = IntPtr.Zero;
                int count = 0;

                try
                {
                    // A non-zero return means success; ppSessionInfo then points to an array of
                    // count WTS_SESSION_INFO entries that is freed in the outer finally.
                    int returnCode = WtsNativeMethods.WTSEnumerateSessions(WtsNativeMethods.WTS_CURRENT_SERVER_HANDLE, 0, 1, ref ppSessionInfo, ref count);
                    if (returnCode != 0)
                    {
                        int dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                        // The buffer address is held as a 64-bit integer so it can step dataSize
                        // bytes to each array entry.
                        Int64 arrayElement = (long)ppSessionInfo;

                        // The stack manager's session keys are fetched once per sample and used to
                        // filter every entry.
                        var sessions = m_StackManager.EnumerateSessionKeys();

                        for (int i = 0; i < count; i++)
                        {
                            WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)arrayElement, typeof(WTS_SESSION_INFO));

                            // Session 0 is skipped.
                            if (si.SessionID != 0)
                            {
                                // do not care about console session.
                                if (si.State == WTS_CONNECTSTATE_CLASS.WTSActive || si.State == WTS_CONNECTSTATE_CLASS.WTSDisconnected)
                                {
                                    IntPtr data = IntPtr.Zero;
                                    int length = 0;

                                    try
                                    {
                                        returnCode = WtsNativeMethods.WTSQuerySessionInformation(
                                            WtsNativeMethods.WTS_CURRENT_SERVER_HANDLE, 
                                            (int)si.SessionID, 
                                            WTS_INFO_CLASS.WTSSessionInfo, 
                                            ref data, 
                                            ref length);
                                        if (returnCode != 0)
                                        {
                                            var info = (WTSINFO)Marshal.PtrToStructure(data, typeof(WTSINFO));
                                            // The returned record is used only if it belongs to
                                            // the session that was asked for.
                                            if (info.SessionId == si.SessionID)
                                            {
                                                Guid key = InformationManager.g_SessionIdKeyConversion.SessionIdToSessionKey((int)info.SessionId);
                                                // The first entry for a key wins, and sessions the
                                                // stack manager does not list are ignored.
                                                if (!dic.ContainsKey(key) && sessions.Contains(key))
                                                {
                                                    // LastInputTime holds a Windows file time, converted
                                                    // here to a UTC DateTime.
                                                    dic.Add(key, DateTime.FromFileTimeUtc(info.LastInputTime.QuadPart));
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.SessionMonitoring.TraceError(
                                            string.Format(
                                                System.Globalization.CultureInfo.CurrentCulture,
                                                "Exception caught={0} \n{1}",
                                                ex.Message,
                                                ex.StackTrace));
                                    }
                                    finally
                                    {
                                        // The per-session buffer is released even when marshalling
                                        // or key conversion throws.
                                        if (data != System.IntPtr.Zero)
                                        {
                                            WtsNativeMethods.WTSFreeMemory(data);
                                            data = System.IntPtr.Zero;
                                        }
                                    }
                                }
                            }

                            // The pointer advances outside the filters, so skipped entries still
                            // move it to the next array element.
                            arrayElement += dataSize;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.SessionMonitoring.TraceError(
                        string.Format(
                            System.Globalization.CultureInfo.CurrentCulture,
                            "Exception caught={0} \n{1}",
                            ex.Message,
                            ex.StackTrace));
                }
                finally
                {
                    if (ppSessionInfo != System.IntPtr.Zero)
                    {
                        WtsNativeMethods.WTSFreeMemory(ppSessionInfo);
                    }
                }
            }

            // Returns an empty dictionary rather than null when enumeration fails or finds no
            // matching sessions.
            return dic;
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~SessionMonitoring()
        {
            // The finalizer path does nothing, so the timer is released only by an explicit
            // Dispose call.
            this.Dispose(false);
        }

        /// <summary>
        /// Disposes this object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard dispose pattern.
        /// </summary>
        /// <param name="disposing">
        /// Indicates whether Disposing is the cause of 
        /// the call (true) or Finalizing (false)
        /// </param>
        private void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            lock (this.m_Lock)
            {
                if (this.m_SampleTimer != null)
                {
                    this.m_SampleTimer.Stop();
                    this.m_SampleTimer.Dispose();
                    // Clearing the field makes a second Dispose call skip the stop and dispose
                    // steps.
                    this.m_SampleTimer = null;
                }
            }
        }
    }
}
