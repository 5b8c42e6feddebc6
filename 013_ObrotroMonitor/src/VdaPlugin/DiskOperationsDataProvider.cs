/*
 * Samples two Windows PhysicalDisk rate counters (transfers per second and average seconds per
 * transfer) on a timer and condenses them into one averaged disk payload each time Aggregate is
 * read. The constructor picks live or simulation mode, then starts the timer, whose OnCollect
 * callback either reads the counters into dataCache or replays a sample saved as XML into
 * simulatedDataCache. Aggregate drains whichever cache matches the mode, so each sample is counted
 * in exactly one aggregate. In simulation mode the XML file is written once from a live reading
 * and then deserialized on every later tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using System.Xml.Serialization;
using System.Threading;

namespace Obrotro.Monitor.VdaPlugin
{
    class DiskOperationsDataProvider : ResourceDataProvider, IDisposable
    {
        const string ProviderName = "DiskOperationsDataProvider";

        /// <summary>
        /// The _Total instance sums or averages the counter over all physical disks instead of a
        /// single drive.
        /// </summary>
        const string instanceName = "_Total";
        const string categoryName = "PhysicalDisk";
        const string diskLatencyCounterName = "Avg. Disk sec/Transfer";
        const string diskIopsCounterName = "Disk Transfers/sec";
        /// <summary>
        /// Both counters stay null until Initialize succeeds; in simulation mode they are created
        /// only when WriteSimulationData first runs.
        /// </summary>
        PerformanceCounter diskLatencyCounter = null;
        PerformanceCounter diskIopsCounter = null;
        ResourceUtilizationConfigSection configSection = null;
        /// <summary>
        /// Timer callbacks add to this list and Aggregate empties it, so every access locks on the
        /// list itself.
        /// </summary>
        List<VdaEventPayload> dataCache = null;
        bool isInitialized = false;

        /// <summary>
        /// Created only in simulation mode; it keeps overlapping timer callbacks of this instance
        /// from writing the simulation file at the same time.
        /// </summary>
        Mutex mutexSimulationMode;
        private List<VdaEventPayload> simulatedDataCache;
        public override bool IsInitialized
        {
            get
            {
                return isInitialized;
            }
        }

        /// <summary>
        /// The timer is started last, after the mode and counters are set up, because its first
        /// callback fires right away.
        /// </summary>
        public DiskOperationsDataProvider(ResourceUtilizationConfigSection configSection)
        {
            this.configSection = configSection;

            if (!CheckAndPrepareSimulationMode(this.configSection))
            {
                Initialize(this.configSection);
            }

            // Due time 0 runs OnCollect at once; the period is the configured interval in seconds
            // converted to milliseconds, so 30 gives 30000 ms.
            dataCollection = new Timer(OnCollect, null, 0, configSection.DiskMetricsCollectionInterval * 1000);
        }

        /// <summary>
        /// Also overwrites isInitialized, including the true value set earlier by the simulation
        /// setup when called from WriteSimulationData.
        /// </summary>
        private void Initialize(ResourceUtilizationConfigSection configSection)
        {
            try
            {                
                dataCache = new List<VdaEventPayload>();

                diskLatencyCounter = new PerformanceCounter(categoryName, diskLatencyCounterName, instanceName);
                diskIopsCounter = new PerformanceCounter(categoryName, diskIopsCounterName, instanceName);
            }

            catch
            {
                // If either counter cannot be created, the error is only logged and the flag turns
                // false; a counter assigned before the failure keeps its value.
                Log.Plugin.TraceInformation("{0}: failed to initialize WMI DiskOperationsDataProvider", ProviderName);
                isInitialized = false;
                return;
            }

            Log.Plugin.TraceInformation("{0}: Initialized WMI DiskOperationsDataProvider", ProviderName);
            isInitialized = true;
        }

        public override bool CanCollect
        {
            get
            {
                // Enabled flag is there to take into account when disk operations features flag has been turned off post collection.
                return MachineDataCollectionEnabled && DiskOperationsFeatureEnabled;
            }
        }

        //Aggregate averages all the values collected since the last aggregation.

        public override VdaEventPayload Aggregate
        {
            get
            {
                try
                {

                    DateTime dt = DateTime.UtcNow;
                    // Truncates the current UTC time to the hour and steps back one hour, so a
                    // read at 14:37 stamps the payload 13:00.
                    DateTime previousHourStart = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0, 0).AddHours(-1);

                   // Reading Aggregate drains the cache, so a second read straight after sees no
                   // samples.
                   List<VdaEventPayload> payload = GetVdaEventPayloads();
                    // No samples since the last read yields null rather than a payload of zeros.
                    if (payload.Count == 0)
                    {
                        return null;
                    }

                  Log.Plugin.TraceInformation("Completed Collection Disk payload at:{0}", DateTime.Now);
                  Log.Plugin.TraceInformation("AVG IOPS :{0}", payload.Average(p => (p as VdaDiskOperationData).DiskOperationsPerSecond));
                  Log.Plugin.TraceInformation("AVG latency:{0}", payload.Average(p => (p as VdaDiskOperationData).AverageDiskSecsPerTransfer));
                  Log.Plugin.TraceInformation("PAYLOADS :{0}", payload.Count);

                    // The cast truncates the averaged IOPS: samples of 10 and 11 average 10.5 and
                    // report 10.
                    return new VdaDiskOperationData
                    {
                        Now = previousHourStart,
                        DiskOperationsPerSecond = (uint)payload.Average(p => (p as VdaDiskOperationData).DiskOperationsPerSecond),
                        AverageDiskSecsPerTransfer = payload.Average(p => (p as VdaDiskOperationData).AverageDiskSecsPerTransfer)
                    };
                    
                }
                catch (Exception e)
                {
                    // Any error while averaging, such as an item that is not VdaDiskOperationData,
                    // is logged and gives null; the drained samples are not put back.
                    Log.Plugin.TraceInformation("Exception during aggregation of iops data :{0}",e.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Copying and clearing under one lock means a sample added by a concurrent tick lands
        /// either in this batch or in the next one, never in both or neither.
        /// </summary>
        private List<VdaEventPayload> GetVdaEventPayloads()
        {
            List<VdaEventPayload> payload;
            if (isSimulationMode)
            {
                lock (simulatedDataCache)
                {
                    payload = new List<VdaEventPayload>(simulatedDataCache);
                    simulatedDataCache.Clear();
                }                
            }
            else
            {
                lock (dataCache)
                {
                    payload = new List<VdaEventPayload>(dataCache);
                    dataCache.Clear();
                }
            }

            return payload;
        }

        public override void OnCollect(object state)
        {
            // Checked on every tick, so turning the feature off stops sampling without stopping
            // the timer.
            if (!CanCollect)
            {
                return;
            }

            // Collect simulated data if in simulation mode
            if (isSimulationMode)
            {
                CollectSimulatedData();
            }
            else
            {
                // Collect real time data
                CollectDiskOperationData();
            }

        }

        /// <summary>
        /// Returns the sample as well as caching it so WriteSimulationData can serialize the same
        /// reading.
        /// </summary>
        private VdaDiskOperationData CollectDiskOperationData()
        {
            VdaDiskOperationData diskOperationData = null;
            Stopwatch stopwatch = Stopwatch.StartNew();

            try
            {
                diskOperationData = new VdaDiskOperationData();
                diskOperationData.Now = DateTime.UtcNow;

                // Convert.ToUInt32 rounds the float to the nearest integer, with halves going to
                // the even value, so 12.5 becomes 12.
                diskOperationData.DiskOperationsPerSecond = Convert.ToUInt32(diskIopsCounter.NextValue());
                Log.Plugin.TraceInformation("{0}: IOPS: {1}", ProviderName, diskOperationData.DiskOperationsPerSecond);

                // Rounds the latency to five decimal places, e.g. 0.0123456 becomes 0.01235.
                diskOperationData.AverageDiskSecsPerTransfer = Math.Round(Convert.ToDouble(diskLatencyCounter.NextValue()),5);
                Log.Plugin.TraceInformation("{0}: AvgDisksecPerTransfer: {1}", ProviderName, diskOperationData.AverageDiskSecsPerTransfer);
              
            }
            catch
            {
                // Any counter read error discards the whole sample, so a half-filled object is
                // never cached.
                diskOperationData = null;
                Log.Plugin.TraceInformation("{0}: data collection failed.", ProviderName);
            }

            stopwatch.Stop();
            
            // The timing is logged only for successful samples.
            if (diskOperationData != null)
            {
                lock (dataCache)
                {
                    dataCache.Add(diskOperationData);
                }
                Log.Plugin.TraceInformation("{0}: disk data collection took {1} milliseconds.", ProviderName, stopwatch.ElapsedMilliseconds);
            }
            
            return diskOperationData;
        }

        /// <summary>
        /// Collect simulated data
        /// </summary>
        private void CollectSimulatedData()
        {
            // Writing comes first so that, once the file exists, the same tick can read it back.
            WriteSimulationData();
            UseSimulatedData();
        }

        /// <summary>
        /// This will write data from real time collectors if no simulated data is present
        /// </summary>
        private void WriteSimulationData()
        {
            // If there is not simuation file then create one with the real data.
            if (!File.Exists(simulationDataFile))
            {
                try
                {
                    // Make sure only one thread is doing the simulation
                    mutexSimulationMode.WaitOne();

                    // Rechecked after taking the mutex because another callback may have created
                    // the file while this one waited.
                    if (File.Exists(simulationDataFile))
                    {
                        return;
                    }

                    // Write simulated data in XML file
                    // Counters are created and primed on one tick and sampled on a later one,
                    // because the first NextValue of a rate counter returns 0.
                    if (diskIopsCounter == null || diskLatencyCounter == null)
                    {
                        // The first tick only creates and primes the counters; the return still
                        // runs the finally block, so the mutex is released.
                        Initialize(configSection);
                        if (isInitialized)
                        {
                            diskIopsCounter.NextValue();
                            diskLatencyCounter.NextValue();
                        }
                        return;
                    }
                    // This live reading is also added to dataCache, which Aggregate ignores in
                    // simulation mode.
                    VdaDiskOperationData diskData = CollectDiskOperationData();
                    if (diskData != null)
                    {
                        var serializer = new XmlSerializer(typeof(VdaDiskOperationData));
                        // OpenOrCreate does not truncate, but the existence check above means the
                        // file is new here.
                        using (var stream = new FileStream(simulationDataFile, FileMode.OpenOrCreate, FileAccess.Write))
                        {
                            serializer.Serialize(stream, diskData);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Plugin.TraceInformation("[Provider: {0}] Exception in simulation mode: {1}", ProviderName, e.Message);
                }
                finally
                {
                    mutexSimulationMode.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Runs on every simulation tick; until the file exists the open throws, and the error is
        /// logged with no sample added.
        /// </summary>
        private void UseSimulatedData()
        {
            try
            {
                // Use the XML file which was written to emit the same data everytime
                var serializer = new XmlSerializer(typeof(VdaDiskOperationData));
                using (var stream = new FileStream(simulationDataFile, FileMode.Open, FileAccess.Read))
                {
                    VdaDiskOperationData diskData = serializer.Deserialize(stream) as VdaDiskOperationData;
                    if (diskData != null)
                    {
                        lock (simulatedDataCache)
                        {
                            simulatedDataCache.Add(diskData);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Plugin.TraceInformation("[Provider: {0}] Exception in simulation mode: {1}", ProviderName, e.Message);
            }
        }

        /// <summary>
        /// Only a SimulationMode value of exactly 1 enables simulation; any other value means live
        /// counters.
        /// </summary>
        private bool CheckAndPrepareSimulationMode(ResourceUtilizationConfigSection configSection)
        {

            // Initialize the variables to support simulation mode
            isSimulationMode = (configSection.SimulationMode == 1);
            if (isSimulationMode)
            {
                mutexSimulationMode = new Mutex();
                simulatedDataCache = new List<VdaEventPayload>();

                if (!String.IsNullOrEmpty(configSection.SimulationFilePath))
                {
                    // The file name is fixed, so providers sharing one folder share one simulation
                    // file.
                    simulationDataFile = Path.Combine(configSection.SimulationFilePath, "DiskOperationsDataProvider.xml");
                }
                else
                {
                    simulationDataFile = Path.Combine(Path.GetTempPath(), "DiskOperationsDataProvider.xml");
                }
                // Marked initialized even though no counters exist yet, because simulation ticks
                // create them on demand.
                isInitialized = true;
            }

            return isSimulationMode;
        }

        /// <summary>
        /// Separate from the base class's own disposed flag so this class's cleanup runs at most
        /// once.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Dispose function virtual implementation
        /// </summary>
        /// <param name="disposing">True when called by external classes and false when called by GC</param>
        private void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                // Only the explicit Dispose path calls the base class's Dispose; the finalizer
                // path just sets the flag.
                if (disposing)
                {
                    // dispose managed state (managed objects)
                    base.Dispose();
                }

                isDisposed = true;
            }
        }

        /// <summary>
        /// Overridden Dispose() function from Resource provider base class.
        /// </summary>
        public override void Dispose()
        {
            // SuppressFinalize stops the finalizer below from running again after an explicit
            // dispose.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer of the disk operations data provider.
        /// </summary>
        ~DiskOperationsDataProvider()
        {
            // Passes false so finalization does not touch other managed objects.
            Dispose(false);
        }
    }
}
