/*
 * Gathers per-session auto-reconnect counts on a five-second timer and hands them out in batches.
 * The constructor sets up either simulation mode or real mode, then starts the timer that drives
 * OnCollect. In real mode, each tick reads the cumulative SR and ACR counters for every user
 * session. It turns each counter into a delta against the last total stored in preCount and queues
 * a record in dataCache when the delta is positive. Simulation mode queues one fixed record per
 * session instead, and Aggregate drains whichever cache is active under its lock.
 */
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Obrotro.Monitor.VdaPlugin
{
    class AutoReconnectDataProvider : AutoReconnetBaseProvider, IDisposable
    {
        private const string ProviderName = "AutoReconnectDataProvider";
        private bool isInitialized = false;
        private EuemWmiConfigSection configSection;
        private List<VdaEuemSessionAutoReconnect> simulatedDataCache;
        public override bool IsInitialized => isInitialized;


        private List<VdaEuemSessionAutoReconnect> dataCache;
        private AutoReconnectWorker autoReconnectSearcher;

        /// <summary>
        /// The values 1 and 2 double as indexes into preCount once one is subtracted, so they must
        /// stay contiguous from 1.
        /// </summary>
        enum ReconnectType : uint
        {
            SR=1,
            ACR=2
        }

        /// <summary>
        /// Holds one dictionary per reconnect type, indexed by type minus one, with the last
        /// cumulative total seen for each session key. It is created only in Initialize, so it
        /// stays null in simulation mode.
        /// </summary>
        private Dictionary<Guid, int>[] preCount;
        public AutoReconnectDataProvider(EuemWmiConfigSection configSection)
        {
            this.configSection = configSection;
            if (!CheckAndPrepareSimulationMode(this.configSection))
            {
                Initialize(this.configSection);
            }
            // The timer starts only after the caches exist, because its first callback comes at
            // once (due time 0) and then every 5000 ms on a pool thread.
            dataCollection = new System.Threading.Timer(OnCollect, null, 0, 5000);
        }
        private void Initialize(EuemWmiConfigSection configSection)
        {
            try
            {
                dataCache = new List<VdaEuemSessionAutoReconnect>();
                autoReconnectSearcher = new AutoReconnectWorker();
                preCount = new Dictionary<Guid, int>[2];
                preCount[0]= new Dictionary<Guid, int>();
                preCount[1] = new Dictionary<Guid, int>();
            }
            catch
            {
                Plugin.TraceInformation("{0}: failed to initialize AutoReconnectDataProvider", ProviderName);
                isInitialized = false;
            }
            Plugin.TraceInformation("{0}: Initialized AutoReconnectDataProvider", ProviderName);
            isInitialized = true;
        }

        public override VdaEventPayload Aggregate
        {
            get
            {
                try
                {
                    var events = GetVdaEventPayloads();
                    // Yields null rather than an empty container when nothing was queued since the
                    // last drain.
                    if (events.Count == 0) return null;
                    return new VdaEuemAutoReconnectsContainer
                    {
                        sessionAutoReconnects = events
                    };
                }
                catch (Exception ex)
                {
                    Plugin.TraceInformation("Exception during aggregation of atuoReconnection data :{0}", ex.Message);
                    return null;
                }
            }
        }
        private List<VdaEuemSessionAutoReconnect> GetVdaEventPayloads()
        {
            List<VdaEuemSessionAutoReconnect> events;
            if (isSimulationMode)
            {
                lock (simulatedDataCache)
                {
                    // Copying and clearing under one lock means a record added by a concurrent
                    // tick lands in exactly one batch.
                    events = new List<VdaEuemSessionAutoReconnect>(simulatedDataCache);
                    simulatedDataCache.Clear();
                }
            }
            else
            {
                lock (dataCache)
                {
                    events = new List<VdaEuemSessionAutoReconnect>(dataCache);
                    dataCache.Clear();
                }
            }
            return events;
        }
        public override void OnCollect(object state)
        {
            if (isSimulationMode)
            {
                CollectSimulatedData();
            }
            else
            {
                CollectResourceData();
            }
        }
        /// <summary>
        /// Reports only the growth of a cumulative counter. For example, a session first seen with
        /// total 3 queues 3; a later total of 5 queues 2; a drop to 1 gives -4, which is not
        /// queued.
        /// </summary>
        private void AddDataToCache(Guid sessionKey, int totalCount, uint type)
        {
            int count = totalCount;
            if (preCount[type - 1].ContainsKey(sessionKey))
            {
                count = count - preCount[type - 1][sessionKey];
            }
            // The baseline is updated even when the delta is not positive, so after a drop to 1
            // the next total of 2 queues 1.
            preCount[type - 1][sessionKey] = totalCount;
            if (count > 0)
            {
                var sessionId = autoReconnectSearcher.GetSessionId(sessionKey);
                Plugin.TraceInformation("AutoReconnectDataProvider session{0} get reconnectType{1} count:{2}", sessionId, type, count);
                // The timestamp is UTC, accurate to the second, with a literal Z, and is formatted
                // with the invariant culture so the output does not depend on the machine locale.
                var autoRConnection = new VdaEuemSessionAutoReconnect
                {
                    AutoReconnectCount = (uint)count,
                    AutoReconnectType = type,
                    TimeStamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                    SessionId =sessionId.ToString(),
                    SessionKey=sessionKey
                };
                lock (dataCache) dataCache.Add(autoRConnection);
            }
        }
        private void CollectResourceData()
        {
            try
            {
                var sessionList = autoReconnectSearcher.GetUserSessions();
                if (sessionList != null && sessionList.Count > 0)
                {
                    foreach (var sessionKey in sessionList)
                    {
                        // A returned -1 skips that counter for this tick. The two counters are
                        // read and queued independently, so one can be missing while the other is
                        // recorded.
                        var count = autoReconnectSearcher.GetAutoReconnect(sessionKey, "SRCount");
                        if (-1 != count)
                        {
                            AddDataToCache(sessionKey, count, (uint)ReconnectType.SR);
                        }
                        count = autoReconnectSearcher.GetAutoReconnect(sessionKey, "ACRCount");
                        if (-1 != count)
                        {
                            AddDataToCache(sessionKey, count, (uint)ReconnectType.ACR);
                        }
                    }
                }
            }
            catch
            {
                // Any exception ends the whole tick, so later sessions wait for the next tick,
                // while baselines already updated stay in place.
                Plugin.TraceInformation("{0}: AutoConnect data collection failed", ProviderName);
            }
        }

        private bool CheckAndPrepareSimulationMode(EuemWmiConfigSection configSection)
        {
            // Only a value of exactly 1 selects simulation; any other value means real collection.
            isSimulationMode = configSection.SimulationMode == 1;
            if (isSimulationMode)
            {
                simulatedDataCache = new List<VdaEuemSessionAutoReconnect>();
                // Simulation still needs the worker to list sessions and map keys to ids, but it
                // skips dataCache and preCount.
                autoReconnectSearcher = new AutoReconnectWorker();
                isInitialized = true;
            }
            return isSimulationMode;
        }

        private void CollectSimulatedData()
        {
            List<Guid> sessionList = autoReconnectSearcher.GetUserSessions();
            if (sessionList != null && sessionList.Count > 0)
            {
                foreach(var sessionKey in sessionList)
                {
                    var sessionId = autoReconnectSearcher.GetSessionId(sessionKey);
                    // Each tick queues one record per session with count 1 and type 1, whatever
                    // the real counters hold.
                    var autoRConnection = new VdaEuemSessionAutoReconnect
                    {
                        AutoReconnectCount = 1,
                        AutoReconnectType = 1,
                        TimeStamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                        SessionId = sessionId.ToString(),
                        SessionKey = sessionKey
                    };
                    lock (simulatedDataCache) simulatedDataCache.Add(autoRConnection);
                }
            }
        }
        private bool isDisposed = false;
        /// <summary>
        /// Calls base.Dispose only on the explicit path; the finalizer path just marks the object
        /// disposed. The flag makes repeated calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    base.Dispose();
                }
                isDisposed = true;
            }
        }

        public override void Dispose()
        {
            Dispose(true);
            // Once cleanup has run explicitly, the finalizer is no longer needed, so it is
            // suppressed.
            GC.SuppressFinalize(this);
        }
        ~AutoReconnectDataProvider()
        {
            Dispose(false);
        }
    }
}
