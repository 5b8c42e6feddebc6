using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Linq;
using Obrotro.Fenvavel.BrokerAgent;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;

using Obrotro.Monitor.VdaPlugin.VdaCommands;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// class MachineDataProvider used to collect machine data CPU, Memory, ICA RTT etc..
    /// </summary>
    internal class MachineDataProvider : ResourceDataProvider, IDisposable
    {
        private const string ProviderName = "MachineDataProvider";

        private MemoryWorker memorySearcher;
        private CpuWorker cpuUsageSearcher;
        private IcaRttWorker icaRttSearcher;
        private ResourceUtilizationConfigSection configSection;
        private double totalMemory;

        private List<VdaCommands.VdaEventPayload> dataCache;
        private bool isInitialized = false;

        private Mutex mutexSimulationMode;
        private List<VdaCommands.VdaEventPayload> simulatedDataCache;
        private bool isDisposed;

        /// <summary>
        /// Validity flag 
        /// </summary>
        public override bool IsInitialized
        {
            get
            {
                return isInitialized;
            }
        }

        /// <summary>
        /// Public constructor 
        /// </summary>
        public MachineDataProvider(ResourceUtilizationConfigSection configSection)
        {
            this.configSection = configSection;
            // In simulation mode the workers are not created here; WriteSimulationData creates
            // them only when it has to take a real sample.
            if (!CheckAndPrepareSimulationMode(this.configSection))
            {
                Initialize(this.configSection);
            }

            // Kick off the timer based collection mechanism
            dataCollection = new Timer(this.OnCollect, null, 0, configSection.ResourceCollectionInterval * 1000);

        }
        /// <summary>
        /// Data collection Initialization
        /// </summary>
        /// <param name="configSection"></param>
        private void Initialize(ResourceUtilizationConfigSection configSection)
        {
            try
            {
                dataCache = new List<VdaCommands.VdaEventPayload>();
                memorySearcher = new MemoryWorker();
                // Generally, the amount of memory does not change on a session host
                // querying it once should be fine, but in the unlikely event, there
                // are VM configuration changes, then it can be queried in OnCollect
                // routine
                totalMemory = memorySearcher.TotalMemory;
                cpuUsageSearcher = new CpuWorker();
                icaRttSearcher = new IcaRttWorker();

            }
            catch
            {
                Log.Plugin.TraceInformation("{0}: failed to initialize MachineDataProvider", ProviderName);
                this.isInitialized = false;
                return;

            }

            Log.Plugin.TraceInformation("{0}: Initialized MachineDataProvider", ProviderName);
            this.isInitialized = true;

        }

        /// <summary>
        /// Whether we should collect the data or not
        /// </summary>
        public override bool CanCollect
        {
            get
            {
                return MachineDataCollectionEnabled && (ResourceUtilizationFeatureEnabled || ProactiveNotificationsV2FeatureEnabled);
            }
        }

        /// <summary>
        /// aggregate the CPU,Memory and ICA RTT details into VdaResourceData payload
        /// </summary>
        public override VdaEventPayload Aggregate
        {
            get
            {
                try
                {
                    DateTime emittedTime = DateTime.UtcNow;

                    // Calculating resource data for this emit cycle
                    List<VdaEventPayload> resourceCollections = GetVdaEventPayloads();
                    // Nothing was collected since the last call (collection disabled, or every
                    // cycle skipped or failed), so no report is produced for this minute.
                    if (resourceCollections.Count == 0)
                    {
                        return null;
                    }

                    // Collecting ICA RTT data for each session
                    Dictionary<Guid, List<int>> icaRttCollection = new Dictionary<Guid, List<int>>();
                    foreach (VdaResourceData data in resourceCollections)
                    {
                        foreach (IcaRttData icaRttData in data.IcaRttMS)
                        {
                            if (icaRttCollection.ContainsKey(icaRttData.SessionId))
                            {
                                icaRttCollection[icaRttData.SessionId].Add(icaRttData.IcaRttMs);
                            }
                            else
                            {
                                icaRttCollection.Add(icaRttData.SessionId, new List<int>() { icaRttData.IcaRttMs });
                            }
                        }
                    }

                    // Calculating the average ICA RTT for the sessions
                    Dictionary<Guid, int> averageIcaRttCollection = new Dictionary<Guid, int>();
                    foreach (Guid sessionId in icaRttCollection.Keys)
                    {

                        double averageRtt = icaRttCollection[sessionId].Average(p => p);
                        // Truncates toward zero: samples of 40 and 45 ms average 42.5 and report
                        // 42.
                        averageIcaRttCollection.Add(sessionId, (int)averageRtt);
                    }
 
                    Log.Plugin.TraceInformation("Completed Collection Resource payload at:{0}, total payload count: {1}", DateTime.Now, resourceCollections.Count);

                    // Prepare and send data payload 
                    return new VdaResourceData()

                    {
                        Now = new DateTime(emittedTime.Year, emittedTime.Month, emittedTime.Day, emittedTime.Hour, emittedTime.Minute, 0, 0),
                        PercentCPU = resourceCollections.Average(p => (p as VdaResourceData).PercentCPU),
                        UsedMemory = resourceCollections.Average(p => (p as VdaResourceData).UsedMemory),
                        TotalMemory = resourceCollections.Average(p => (p as VdaResourceData).TotalMemory),
                        IcaRttMS = averageIcaRttCollection.Select(kvp => new IcaRttData { SessionId = kvp.Key, IcaRttMs = kvp.Value }).ToList(),
                    };


                }
                catch (Exception ex)
                {
                    Log.Plugin.TraceInformation("Exception during aggregation of machine data :{0}", ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Obtains Machine data in simulation and non-simulation mode
        /// </summary>
        /// <returns></returns>
        private List<VdaEventPayload> GetVdaEventPayloads()
        {
            List<VdaEventPayload> resourceCollections;
            // in simulation mode, the aggregate collection happens in simulation cache.
            if (isSimulationMode)
            {
                // Copying and clearing under one lock hands each sample to exactly one
                // aggregation; samples added meanwhile wait for the next call.
                lock (simulatedDataCache)
                {
                    resourceCollections = new List<VdaCommands.VdaEventPayload>(simulatedDataCache);
                    simulatedDataCache.Clear();
                }
            }
            else
            {
                lock (dataCache)
                {
                    resourceCollections = new List<VdaCommands.VdaEventPayload>(dataCache);
                    dataCache.Clear();
                }
            }

            return resourceCollections;
        }

        /// <summary>
        /// Collect resources usage every ResourceCollectionInterval seconds.
        /// If the data collected is valid then it is added to datacache
        /// During aggregation, cache is cleared
        /// </summary>
        /// <param name="state">timer state</param>
        public override void OnCollect(object state)
        {
            // if Resource Utilization feature is disabled 
            if (!CanCollect)
            {
                return;
            }

            // if running in simulation mode, skips most of the processing
            if (isSimulationMode)
            {

                CollectSimulatedData();
                return;
            }

            CollectResourceData();

        }

        /// <summary>
        /// Collects machine resource data and ICA data for each sessions
        /// </summary>
        /// <returns></returns>
        private VdaResourceData CollectResourceData()
        {
            VdaResourceData resourceData = null;

            Stopwatch timer = Stopwatch.StartNew();
                try
                {
                    resourceData = new VdaResourceData();
                    resourceData.Now = DateTime.UtcNow;
                    resourceData.TotalMemory = totalMemory;
                    resourceData.IcaRttMS = new List<IcaRttData>();

                    double availableMemory = memorySearcher.AvailableMemory;
                    // A negative reading drops the whole cycle, CPU and RTT included, so nothing
                    // is cached for it.
                    if (availableMemory < 0.0)
                    {
                        Log.Plugin.TraceInformation("WMI returned invalid value for memory: {0}, skipping data collection cycle", availableMemory);
                        return null;
                    }

                    // Total memory is the value captured at Initialize; with 16384 total and 6144
                    // available, UsedMemory is 10240, in whatever unit the worker reports.
                    resourceData.UsedMemory = resourceData.TotalMemory - availableMemory;
                    Log.Plugin.TraceInformation("{0}: UsedMemory: {1}, TotalMemory: {2}", ProviderName, resourceData.UsedMemory, resourceData.TotalMemory);

                    resourceData.PercentCPU = cpuUsageSearcher.PercentCPU;
                    Log.Plugin.TraceInformation("{0}: PercentCPU: {1}", ProviderName, resourceData.PercentCPU);

                    // An RTT failure is contained here, so the memory and CPU sample is still
                    // cached with whatever sessions were read before the failure.
                    try
                    {
                        // Get the IcaRTT data for the sessions
                        List<Guid> userSessions = icaRttSearcher.GetUserSessions();
                        if (userSessions != null && userSessions.Count > 0)
                        {
                            foreach (var sessionId in userSessions)
                            {
                                int icaRtt = icaRttSearcher.GetIcaRTT(sessionId);
                                // -1 means no RTT was obtained for the session; it is left out of
                                // this sample instead of being averaged as a value.
                                if (-1 != icaRtt)
                                {
                                    resourceData.IcaRttMS.Add(new IcaRttData() { SessionId = sessionId, IcaRttMs = icaRtt });
                                    Log.Plugin.TraceInformation("{0}: SessionId: {1}, RoundtripTime: {2}", ProviderName, resourceData.IcaRttMS.Last().SessionId, resourceData.IcaRttMS.Last().IcaRttMs);
                                }


                            }
                        }

                    }
                    catch
                    {
                        Log.Plugin.TraceInformation("{0}: IcaRTT data collection failed", ProviderName);
                    }


                }
                catch
                {
                    resourceData = null;
                    Log.Plugin.TraceInformation("{0}: data collection failed.", ProviderName);
                }

                timer.Stop();

            // Add data to the cache
            if (resourceData !=null)
            {
                // The timer callback and Aggregate run on different threads, so every access to
                // dataCache takes this lock.
                lock (dataCache)
                {
                    dataCache.Add(resourceData);
                }
            }
            return resourceData;
        }


        #region Simulation Mode
        /// <summary>
        /// Handles payload creation in simulation mode
        /// Payload creation in this mode, has a seperate cache and based on simulation file creation
        /// </summary>
        private void CollectSimulatedData()
        {
            WriteSimulationData();
            UseSimulatedData();
        }

        /// <summary>
        /// Writes the simulation file
        /// </summary>
        private void WriteSimulationData()
        {
            // The real sample is taken only while the file is missing; once it exists, every cycle
            // replays it without measuring.
            if (!File.Exists(simulationDataFile))
            {
                try
                {
                    mutexSimulationMode.WaitOne();
                    // Checked again after acquiring the mutex because an overlapping timer
                    // callback may have written the file while this one waited.
                    if (File.Exists(simulationDataFile)) return;

                    // Creates the workers and a fresh dataCache, which the real sample is added
                    // to; in simulation mode aggregation reads only simulatedDataCache.
                    Initialize(configSection);
                    VdaResourceData resourceData = CollectResourceData();

                    if (resourceData != null)
                    {
                        XmlSerializer vdaResourceDataSerializer = new XmlSerializer(typeof(VdaResourceData));
                        using (FileStream vdaResourceDataFileStream = new FileStream(simulationDataFile, FileMode.OpenOrCreate, FileAccess.Write))
                        {
                            vdaResourceDataSerializer.Serialize(vdaResourceDataFileStream, resourceData);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Plugin.TraceInformation("[Provider: {0}] Exception in simulation mode: {1}", ProviderName, e.Message);
                }
                finally
                {
                    // Runs on the early return above as well, so the mutex is released on every
                    // path out of the try.
                    mutexSimulationMode.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Read the simulation file to generate payload
        /// </summary>
        private void UseSimulatedData()
        {
            try
            {
                XmlSerializer vdaResourceDataSerializer = new XmlSerializer(typeof(VdaResourceData));
                // If collection failed and no file was written, opening throws, the exception is
                // logged and nothing is cached for this cycle.
                using (FileStream vdaResourceDataFileStream = new FileStream(simulationDataFile, FileMode.Open, FileAccess.Read))
                {
                    VdaResourceData resourceData = vdaResourceDataSerializer.Deserialize(vdaResourceDataFileStream) as VdaResourceData;
                    if (resourceData !=null)
                    {
                        lock (simulatedDataCache)
                        {
                            // The same stored sample is added on every cycle, so aggregation
                            // averages identical values and reports the file's readings unchanged.
                            simulatedDataCache.Add(resourceData);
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
        /// Prepare for simulation mode by creating cache memory object
        /// </summary>
        /// <param name="configSection"> for config values</param>
        /// <returns>simulation mode</returns>
        private bool CheckAndPrepareSimulationMode(ResourceUtilizationConfigSection configSection)
        {
            // Only the value 1 turns simulation on; any other value measures for real.
            isSimulationMode = (configSection.SimulationMode == 1) ? true : false;


            if (isSimulationMode)
            {
                mutexSimulationMode = new Mutex();
                simulatedDataCache = new List<VdaCommands.VdaEventPayload>();
                // Without a configured folder the file goes to the user's temp folder; the file
                // name is the same in both cases.
                if (!String.IsNullOrEmpty(configSection.SimulationFilePath))
                {
                    simulationDataFile = Path.Combine(configSection.SimulationFilePath, "MachineDataProvider.xml");
                }
                else
                {
                    simulationDataFile = Path.Combine(Path.GetTempPath(), "MachineDataProvider.xml");
                }
                // Reported as initialized even though no worker exists yet, since the replay path
                // does not need them until a real sample is taken.
                isInitialized = true;
            }

            return isSimulationMode;
        }
        #endregion Simulation Mainpulation

        #region Disposable

        /// <summary>
        /// Dispose the base resources
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                // Only the explicit Dispose path releases base resources; the finalizer path just
                // marks the object disposed.
                if (disposing)
                {
                    base.Dispose();
                }

                // Set on both paths so later Dispose calls do nothing.
                isDisposed = true;
            }
        }

        /// <summary>
        /// Implement the Dispose method
        /// </summary>
        public override void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor added to handle edge cases, in which Dispose method may not be called explicitly
        /// Could be VDA is forcefully terminated 
        /// </summary>
        ~MachineDataProvider()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }
        #endregion
    }


}
