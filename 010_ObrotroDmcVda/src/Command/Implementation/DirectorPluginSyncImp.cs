using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.Fenvavel.Util;
using Obrotro.Dmc.Vda.Command.Interface;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Net;
using System.Linq;
using System.Security.Cryptography;

namespace Obrotro.Dmc.Vda.Command.Implementation
{
    // Declared here so that they win over the namespace Obrotro.Dmc.Vda.Plugin and the trace
    // module Log.Registry.
    using Plugin = Obrotro.Fenvavel.BrokerAgent.Log.Plugin;
    using Registry = Obrotro.Fenvavel.BrokerAgent.Pal.Registry.Registry;

    /// <summary>
    /// Provides the Director Plugin APIs for Linux VDAs
    /// </summary>
    public class DirectorPluginSyncImp : IDirectorPluginSyncInterface
    {
        #region [Private Attributes]
        private IRegistryKey m_RegistryKey;
        public const string VdaRegistryRoot = @"Software\Obrotro\VirtualDesktopAgent";
        private const string ceipShadowCountKey = @"shadow_count";
        private const string EnableSessionShadowing = @"EnableSessionShadowing";
        private const string ShadowingUseSSL = @"ShadowingUseSSL";
        private const string ShadowingReturnStr = "ShadowAllowed:{0};UseSSL:{1};PortNumber:{2};Password:{3}";
        private const int defaultEnableSessionShadowing = 1;
        private const int defaultShadowingUseSSL = 0;

        private const string g_ctxSessionKey = @"Software\Obrotro\Ica\Session\CtxSessions";
        private const string g_ctxSessionConnectionKey = @"Software\Obrotro\Ica\Session\{0}\Connection";

        private const string g_pidStr = @"VNCPID";
        private const string g_passwdPath = @"/tmp/.{0}.passwd";
        private string m_ScriptPath;
        private string m_ScriptExt;
        private bool m_enableSessionShadowing;
        private bool m_shadowingUseSSL;
        private static int g_portLowerBound = 6001;
        private static int g_portUpperBound = 6099;

        private static System.Object g_portLock = new System.Object();
        private static System.Object g_shadowLock = new System.Object();
        private static IDictionary<String, ShadowSession> shadowSessionMap = new Dictionary<string, ShadowSession>();
        private static HashSet<int> portUsageSet = new HashSet<int>();
        #endregion

        #region [Plugin Methods]

        /// <summary>
        /// Worker method for getting session ID for a brokered session.
        /// Plugin Writers - Modify this code to enable the capability for all VDAs
        /// This method responds to the Director core process via API /GetWindowsSessionId
        /// </summary>
        /// <param name="payload">GetWindowsSessionId request and parameters are asynchronously serialized packed in the payload. 
        ///     Unpack the payload to determine the parameters.</param>
        /// <returns>GetWindowsSessionIdReply containing the session ID or zero if not found. In .NET, 
        ///     return null to indicate the asynchronous requestor.</returns>
        public GetWindowsSessionIdReply GetWindowsSessionId(GetWindowsSessionIdPayload payload)
        {
            Plugin.TraceEntry(" GetWindowsSessionId() is called...");

            // sample code for analyzing the request; overwrite it by your own logic
            uint returnValue = (uint)ConvertBrokeredSessionIdToActualSessionId(payload.BrokerSessionKey.ToString());

            GetWindowsSessionIdReply reply = new GetWindowsSessionIdReply();
            reply.WindowsSessionId = returnValue;

            Plugin.TraceExit("  GetWindowsSessionId() is returning...");

            return reply;

        }


        /// <summary>
        /// Worker method to return the net latency for a plugged-in ICA connection. Negative value is returned if 
        /// value unavailable at the time of request.
        /// Plugin Writers - Modify this code to enable the capability for all VDAs.
        /// This method responds to the Director core process via API /GetIcaLatency
        /// </summary>
        /// <param name="payload">GetIcaLatency request and parameters are asynchronously serialized packed in the payload. 
        ///   Unpack the payload to determine the parameters.</param>
        /// <returns>GetIcaLatencyReply containing the latency value or zero if not found. In .NET, return null to indicate 
        ///   the asynchronous requestor.</returns>
        public GetIcaLatencyReply GetIcaLatency(GetIcaLatencyPayload payload)
        {
            Plugin.TraceEntry(string.Format("DirectorPluginSyncImp.GetIcaLatency: Enter - Username {0}", payload.UserName));
            GetIcaLatencyReply reply = new GetIcaLatencyReply();
            reply.Latency = 0;
            Plugin.TraceExit(string.Format("DirectorPluginSyncImp.GetIcaLatency: Exit - Username {0}", payload.UserName));
            return reply;
        }


        /// <summary>
        /// Worker method to retrieve metrics related to disk operations being executed.
        /// Plugin Writers - Modify this code to enable the capability for all VDAs.
        /// This method responds to the Director core process via API /GetDiskOperationSpec
        /// </summary>
        /// <returns>A filled out DiskOperationSpec struct populated with any available information for the VDA.
        ///     Return null to indicate the asynchronous requestor.</returns>        
        public DiskOperationSpec GetDiskOperationSpec()
        {
            Plugin.TraceEntry("DirectorPluginSyncImp.GetDiskOperationSpec: Enter");
            DiskOperationSpec diskOperationSpec = new DiskOperationSpec();

            diskOperationSpec.AverageDiskTransfersPerSecond = GetPhysicalTransfersPerSecond();
            // Return the physical disk queue length. We use Math.Round to grab the integer value
            diskOperationSpec.DiskQueueLength = (int)Math.Round(GetPhysicalDiskQueueLength());

            Plugin.TraceExit("DirectorPluginSyncImp.GetDiskOperationSpec: Exit");
            return diskOperationSpec;
        }


        /// <summary>
        /// Worker method to retrieve machine metrics
        /// Plugin Writers - Modify this code to enable the capability for all VDAs.
        /// This method responds to the Director core process via API /GetMachineMetricValues
        /// </summary>
        /// <returns>Fill out the MachineMetrics with any available information. Return null to indicate 
        ///   the asynchronous requestor</returns>        
        public MachineMetrics GetMachineMetricValues()
        {
            Plugin.TraceEntry("DirectorPluginSyncImp.GetMachineMetricValues: Enter");
            MachineMetrics machineMetrics = new MachineMetrics();

            // Perform rounding towards the midpoint
            machineMetrics.PercentageProcessorUsage = (int)Math.Round(GetProcessorPercentageTotal());
            machineMetrics.PercentageMemoryUsage = (int)Math.Round(GetMemoryPercentageUsed());

            Plugin.TraceExit("DirectorPluginSyncImp.GetMachineMetricValues: Exit");
            return machineMetrics;
        }


        /// <summary>
        /// Worker method which returns the HDX protocol for the specified session.
        /// Plugin Writers - Modify this code to enable the capability for all VDAs.
        /// This method responds to the Director core process via API /GetHdxProtocol
        /// </summary>
        /// <param name="payload">GetHdxProtocol request and parameters are asynchronously serialized packed in the payload. 
        ///   Unpack the payload to determine the parameters.</param>
        /// <returns>HdxProtocolReply indicating the HDX protocol being used or the empty string in the case that
        ///    the session is not a remoting session (e.g., console session. Return null in the case of the 
        ///    asynchronous requestor.</returns>        
        public HdxProtocolReply GetHdxProtocol(HdxProtocolPayload payload)
        {
            Plugin.TraceEntry("DirectorPluginSyncImp.GetHdxProtocol: Enter");
            HdxProtocolReply hdxProtocolReply = new HdxProtocolReply();
            string sessionId = payload.SessionId;
            int actualSessionId = ConvertBrokeredSessionIdToActualSessionId(sessionId);
            hdxProtocolReply.HdxProtocolValue = GetSessionConnectionInfoString("HdxProtocol", actualSessionId);
            Plugin.TraceExit("DirectorPluginSyncImp.GetHdxProtocol: Exit");
            return hdxProtocolReply;
        }


        /// <summary>
        /// Worker method to retrieve disk metrics.
        /// Note that this method alongside API /GetDiskMetrics is not used (with the exception that ReadOperationsPerSec 
        /// will be replaced if GetBBrInfo exists (not available for Linux). 
        /// Plugin Writers - Modify this code to enable the capability for all VDAs.
        /// This method responds to the Director core process via API /GetDiskMetrics
        /// </summary>
        /// <returns>Filled out DiskMetrics struct with any available information. Return null to indicate 
        ///   the asynchronous requestor</returns>            
        public DiskMetrics GetDiskMetrics()
        {
            Plugin.TraceEntry("DirectorPluginSyncImp.GetDiskMetrics: Enter");
            DiskMetrics diskMetrics = new DiskMetrics();

            diskMetrics.ReadOperationsPerSec = 0;
            diskMetrics.WriteOperationsPerSec = 0;
            diskMetrics.AverageDiskSecPerTransfer = 0.00;

            Plugin.TraceExit("DirectorPluginSyncImp.GetDiskMetrics: Yet to implement, return dummy values.");
            Plugin.TraceExit("DirectorPluginSyncImp.GetDiskMetrics: Exit");
            return diskMetrics;
        }


        /// <summary>
        /// Returns GPU Info for the VDA.
        /// Plugin Writers: Modify this code to enable the capability for all VDAs.
        /// This method responds to the Director core process via API /GetGpuInfo
        /// </summary>
        /// <returns>GpuInfo object</returns>
        public GpuInfo GetGpuInfo()
        {
            Plugin.TraceEntry("DirectorPluginSyncImp.GetGpuInfo: Enter");
            // By default return value when IsGpuAvailable is false
            GpuVirtualizationMode[] virtualizationModes = new GpuVirtualizationMode[1];
            GpuInfo gpuInfo = new GpuInfo
            {
                Make = GpuMake.Amd,
                DriverVersion = "n/a",
                DeviceCount = 0,
                VirtualizationModes = virtualizationModes
            };
            Plugin.TraceExit("DirectorPluginSyncImp.GetGpuInfo: Yet to implement, return dummy values.");
            Plugin.TraceExit("DirectorPluginSyncImp.GetGpuInfo: Exit");
            return gpuInfo;
        }

        /// <summary>
        /// Returns GPU metrics for the VDA.
        /// Plugin Writers: Modify this code to enable the capability for all VDAs.
        /// This method responds to the Director core process via API /GetGpuMetrics
        /// </summary>
        /// <returns>GpuMetrics object</returns>
        public GpuMetrics GetGpuMetrics()
        {
            Plugin.TraceEntry("DirectorPluginSyncImp.GetGpuMetrics: Enter");
            GpuMetrics gpuMetrics = new GpuMetrics
            {
                GpuUtilization = 0,
                MemoryUtilization = 0,
                EncoderUtilization = 0,
                DecoderUtilization = 0
            };
            Plugin.TraceExit("DirectorPluginSyncImp.GetGpuMetrics: Yet to implement, return dummy values.");
            Plugin.TraceExit("DirectorPluginSyncImp.GetGpuMetrics: Exit");
            return gpuMetrics;
        }

        /// <summary>
        /// Informs whether the GPU is available on the VDA.
        /// Plugin Writers: Modify this code to enable the capability for all VDAs.
        /// This method responds to the Director core process via API /IsGpuAvailable
        /// </summary>
        /// <returns>true if the GPU is available on the VDA.</returns>
        public bool IsGpuAvailable()
        {
            Plugin.TraceEntry("DirectorPluginSyncImp.IsGpuAvailable: Enter");
            bool isGpuAvailable = false;
            Plugin.TraceExit("DirectorPluginSyncImp.IsGpuAvailable: Yet to implement, return false.");
            Plugin.TraceExit("DirectorPluginSyncImp.IsGpuAvailable: Exit");
            return isGpuAvailable;
        }

        /// <summary>
        /// Worker method to enumerate the set of applications available for a particular user and session
        /// Plugin Writers - Modify this code to enable the capability for all VDAs.
        /// This method responds to the Director core process via API /EnumerateTasks
        /// </summary>
        /// <param name="payload">EnumerateTasks request and parameters are asynchronously serialized packed in the payload. 
        /// Unpack the payload to determine the parameters (e.g., SessionId) of interest.</param>
        /// <returns>Filled-in collection of processes given a session ID (e.g., SessionId). Return null in the case of 
        ///  the asynchronous requestor</returns>        
        public Collection<RunningApplication> EnumerateTasks(EnumerateTasksPayload payload)
        {
            int actualSessionId = ConvertBrokeredSessionIdToActualSessionId(payload.SessionId);
            Plugin.TraceEntry(String.Format("DirectorPluginSyncImp.EnumerateTasks: Enter - Session ID {0}", actualSessionId));
            Collection<RunningApplication> applications = new Collection<RunningApplication>();

            string[] parameters = { actualSessionId.ToString() };
            string[] tasks = AgentUtils.ExecScriptMultiline(GetScript("enumapps"), parameters);
            Plugin.TraceEntry(String.Format("DirectorPluginSyncImp.EnumerateTasks: Successfully got tasks for session ID {0}. Processing returned list.",
                actualSessionId));
            Plugin.TraceInformation(string.Format("DirectorPluginSyncImp.EnumerateTasks: Returned {0} applications", tasks.Length));

            // Each line is "PID WindowHandle Title". The title may contain spaces because the last
            // group takes the rest of the line, and lines not matching are skipped silently.
            string pattern = @"(\d+)\s+(\d+)\s+(.*)";
            foreach (string task in tasks)
            {
                Plugin.TraceInformation(string.Format("Processing Application (PID    WinHandle    AppTitle): {0}", task));
                Match match = Regex.Match(task, pattern);

                Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.EnumerateTasks: Task: {0}", task));
                if (match.Success && match.Groups.Count == 4)
                {
                    string processIdStr = match.Groups[1].Value;
                    string hwndStr = match.Groups[2].Value;
                    string appTitle = match.Groups[3].Value;

                    int processId = 0;
                    long appWinHandle = 0;

                    // Window handles are parsed as long so values beyond the int range survive
                    // before conversion to IntPtr.
                    if (!String.IsNullOrEmpty(processIdStr) && int.TryParse(processIdStr, out processId) &&
                        !String.IsNullOrEmpty(hwndStr) && long.TryParse(hwndStr, out appWinHandle))
                    {
                        // Yield info for this process
                        RunningApplication runningApplication = new RunningApplication
                        {
                            ApplicationType = AppType.Local,
                            ProcessId = processId,
                            Status = true,
                            Title = appTitle,
                            WindowHandle = (IntPtr)appWinHandle
                        };
                        applications.Add(runningApplication);
                        Plugin.TraceInformation("DirectorPluginSyncImp.EnumerateTasks: Task added");
                    }
                }
            }

            Plugin.TraceExit(String.Format("DirectorPluginSyncImp.EnumerateTasks: Exit - Session ID {0}", actualSessionId));
            return applications;
        }

        /// <summary>
        /// Worker method to end application 
        /// Plugin Writers - Modify this code to enable the capability for all VDAs.
        /// This method responds to the Director core process via API /EndApplication
        /// </summary>
        /// <param name="payload">EndApplication request and parameters are asynchronously serialized packed in the payload. 
        /// Unpack the payload to determine the parameters (ApplicationId and SessionId) of interest.</param>
        /// <returns>EndApplicationReply indicating success (0) or failure (negative value). Return null in the case of the
        ///  asynchronous requestor.</returns>        
        public EndApplicationReply EndApplication(EndApplicationPayload payload)
        {
            Plugin.TraceEntry(String.Format("DirectorPluginSyncImp.EndApplication: Enter - Window handle {0}", payload.ApplicationId));

            int actualSessionId = ConvertBrokeredSessionIdToActualSessionId(payload.SessionId);
            int returnValue = 0;

            // Arguments are the local session ID and the window handle; the script's exit code is
            // returned as ErrorCode unchanged.
            string[] parameters = { actualSessionId.ToString(), payload.ApplicationId.ToString() };
            returnValue = AgentUtils.ExecScriptWithExitValue(GetScript("endApplication"), parameters);

            EndApplicationReply endApplicationReply = new EndApplicationReply
            {
                ErrorCode = returnValue
            };
            Plugin.TraceExit(String.Format("DirectorPluginSyncImp.EndApplication: Exit - Window handle {0}. Result {1}",
                payload.ApplicationId, returnValue));
            return endApplicationReply;
        }

        /// <summary>
        /// Worker method to get an image file from a remote app process
        /// Plugin Writers - Modify this code to enable the capability for all VDAs.
        /// This method responds to the Director core process via API /GetApplicationIcon
        /// </summary>
        /// <param name="payload">GetApplicationIcon request and parameters are asynchronously serialized packed in the payload. 
        /// Unpack the payload to determine the parameters (ApplicationId and SessionId) of interest.</param>
        /// <returns>GetApplicationIconReply containing the icon array ot nothing. Return null in the case of the 
        /// asynchronous requestor</returns>        
        public GetApplicationIconReply GetApplicationIcon(GetApplicationIconPayload payload)
        {

            Plugin.TraceEntry(String.Format("DirectorPluginSyncImp.GetApplicationIcon: Enter - Window handle {0}", payload.ApplicationId));

            int actualSessionId = ConvertBrokeredSessionIdToActualSessionId(payload.SessionId);
            GetApplicationIconReply getApplicationIconReply = new GetApplicationIconReply();

            string[] parameters = { actualSessionId.ToString(), payload.ApplicationId.ToString() };
            // The script returns a path to an icon file it wrote, or an empty string when there is
            // none; an empty result gives a reply with no icon.
            string iconFileName = AgentUtils.ExecScript(GetScript("icon4win"), parameters);
            if (!String.IsNullOrEmpty(iconFileName))
            {
                Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.GetApplicationIcon: Reading icon for application - Window handle {0}", payload.ApplicationId));

                using (Image<Rgba32> iconImage = Image.Load<Rgba32>(iconFileName, out IImageFormat format))
                {
                    try
                    {
                        using (MemoryStream iconMemoryStream = new MemoryStream())
                        {
                            // Re-encoding in the detected format keeps the bytes in the same image
                            // type as the file on disk.
                            iconImage.Save(iconMemoryStream, format);
                            iconMemoryStream.Flush();
                            getApplicationIconReply.Icon = iconMemoryStream.ToArray();
                        }
                    }
                    catch (IOException ex)
                    {
                        Plugin.TraceError(String.Format("DirectorPluginSyncImp.GetApplicationIcon: Error getting icon for application with window handle {0}. Error: {1}", payload.ApplicationId, ex.Message));
                        PluginDebug.TraceInformation("Exception: ", ex);
                    }
                    finally
                    {
                        try
                        {
                            // The icon file is deleted even when encoding fails with an
                            // IOException; a failure to delete is only traced.
                            File.Delete(iconFileName);
                        }
                        catch (IOException)

                        {
                            Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.GetApplicationIcon: Unable to delete {0}", iconFileName));
                        }
                    }
                    Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.GetApplicationIcon: Got icon - Window handle {0}", payload.ApplicationId));
                }
            }

            Plugin.TraceExit(String.Format("DirectorPluginSyncImp.GetApplicationIcon: Exit - Window handle {0}", payload.ApplicationId));
            return getApplicationIconReply;
        }

        /// <summary>
        /// Worker method to enumerate the set of processes available for a particular user and session
        /// Plugin Writers - Modify this code to enable the capability for all VDAs.
        /// This method responds to the Director core process via API /EnumerateProcesses
        /// </summary>
        /// <param name="payload">EnumerateTasks request and parameters are asynchronously serialized packed in the payload. 
        /// Unpack the payload to determine the parameters (e.g., SessionId) of interest.</param>
        /// <returns>Filled-in collection of processes given a session ID (e.g., SessionId). Return null in the case of 
        ///  the asynchronous requestor</returns>        
        public Collection<RunningProcess> EnumerateProcesses(EnumerateTasksPayload payload)
        {
            int actualSessionId = ConvertBrokeredSessionIdToActualSessionId(payload.SessionId);

            Plugin.TraceEntry(String.Format("DirectorPluginSyncImp.EnumerateProcesses: Enter - Window handle {0}", actualSessionId));
            Collection<RunningProcess> processes = new Collection<RunningProcess>();

            String[] parameters = { actualSessionId.ToString() };
            string[] tasks = AgentUtils.ExecScriptMultiline(GetScript("enumtasks"), parameters);
            Plugin.TraceEntry(String.Format("DirectorPluginSyncImp.EnumerateProcesses: Successfully got processes for session ID {0}. Processing returned list.",
                actualSessionId));
            PluginDebug.TraceInformation(string.Format("DirectorPluginSyncImp.EnumerateTasks: Returned {0} applications", tasks.Length));

            // Each line is "PID SessionID User MemoryKB CPU Name". CPU must contain a decimal
            // point, and the name may contain spaces.
            string pattern = @"(\d+)\s+(\d+)\s+(\S+)\s+(\d+)\s+(\d+\.\d+)\s+(.*)";
            foreach (string task in tasks)
            {
                PluginDebug.TraceInformation(string.Format("Processing Application (PID    SessionID    Username    Memory    CPU    ProcessName): {0}", task));
                Match match = Regex.Match(task, pattern);

                Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.EnumerateProcesses: Process: {0}", task));
                if (match.Success && match.Groups.Count == 7)
                {
                    string processIdStr = match.Groups[1].Value;
                    string sessionIdStr = match.Groups[2].Value;
                    string sessionUserName = match.Groups[3].Value;
                    string memoryInfoStr = match.Groups[4].Value;
                    // The fractional part of CPU is dropped, not rounded: "12.7" reports 12.
                    string cpuInfoStr = match.Groups[5].Value.Substring(0, match.Groups[5].Value.IndexOf("."));
                    string processName = match.Groups[6].Value;

                    int processId = 0;
                    int sessionId = 0;
                    int memory = 0;
                    int cpu = 0;

                    // A line is added only if every numeric field fits an int and no text field is
                    // empty; anything else drops the whole line.
                    if (!String.IsNullOrEmpty(processIdStr) && int.TryParse(processIdStr, out processId) &&
                        !String.IsNullOrEmpty(sessionIdStr) && int.TryParse(sessionIdStr, out sessionId) &&
                        !String.IsNullOrEmpty(sessionUserName) &&
                        !String.IsNullOrEmpty(memoryInfoStr) && int.TryParse(memoryInfoStr, out memory) &&
                        !String.IsNullOrEmpty(cpuInfoStr) && int.TryParse(cpuInfoStr, out cpu) &&
                        !String.IsNullOrEmpty(processName))
                    {
                        RunningProcess process = new RunningProcess
                        {
                            ProcessId = processId,
                            SessionId = sessionId,
                            UserName = sessionUserName,
                            MemoryPrivateInKB = memory,
                            CpuUsagePercent = cpu,
                            ProcessName = processName
                        };
                        processes.Add(process);
                        Plugin.TraceInformation("DirectorPluginSyncImp.EnumerateProcesses: Process added");
                    }
                }
            }

            Plugin.TraceExit(String.Format("DirectorPluginSyncImp.EnumerateProcesses: Exit - Window handle {0}", actualSessionId));
            return processes;
        }


        /// <summary>
        /// Worker method to end an process 
        /// Plugin Writers - Modify this code to enable the capability for all VDAs.
        /// This method responds to the Director core process via API /EndProcess
        /// </summary>
        /// <param name="payload">EndProcess request and parameters are asynchronously serialized packed in the payload. 
        /// Unpack the payload to determine the parameters (ProcessId, ProcessUid, SessionId) of interest.</param>
        /// <returns>EndProcessReply indicating success (0) or failure (negative value). Return null in the case of the
        ///  asynchronous requestor.</returns>        
        public EndProcessReply EndProcess(EndProcessPayload payload)
        {
            Plugin.TraceEntry(String.Format("DirectorPluginSyncImp.EndProcess: Enter - Window handle {0}", payload.ProcessId));

            int returnValue = 0;

            // Sends SIGKILL by PID alone; the session ID in the payload is not used, and the
            // process gets no chance to clean up.
            string[] parameters = { "-9",  payload.ProcessId.ToString() };
            returnValue = AgentUtils.ExecScriptWithExitValue("/bin/kill", parameters);
            
            EndProcessReply endProcessReply = new EndProcessReply
            {
                ErrorCode = returnValue
            };
            Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.EndProcess: Exit - Window handle {0}. Result {1}",
                payload.ProcessId, returnValue));
            return endProcessReply;
        }

        /// <summary>
        /// Worker method to retrieve the connection string for the remoting proxy
        /// Plugin Writers - Modify this code to enable the capability for all VDAs.
        /// This method responds to the Director core process via API /GetRAConnectionString
        /// </summary>
        /// <param name="payload">GetRAConnectionString request and parameters are asynchronously serialized packed in the payload. 
        /// Unpack the payload to determine the parameters.</param>
        /// <returns>GetRAConnectionStringReply string indicating the remote assistance connection string.</returns>        
        public GetRAConnectionStringReply GetRAConnectionString(GetRAConnectionStringPayload payload)
        {
            string sessionKey = payload.SessionId;
            Plugin.TraceEntry(String.Format("DirectorPluginSyncImp.GetRAConnectionString: Enter - sessionInfo {0}", sessionKey));
            // Every reply uses ShadowingReturnStr; on any refusal or failure it carries
            // ShadowAllowed False, port -1 and an empty password.
            string connectionString = "";
            string password = "";
            int portNumber = -1;
            GetRAConnectionStringReply connectionStringReply = new GetRAConnectionStringReply();

            int sessionId = ConvertBrokeredSessionIdToActualSessionId(sessionKey);
            if (!GetEnableSessionShadowing())
            {
                Plugin.TraceInformation("DirectorPluginSyncImp.GetRAConnectionString: Session shadowing not enabled in confdb.");
                connectionString = String.Format(ShadowingReturnStr, "False", "False", portNumber, password);
                connectionStringReply.RAConnectionString = connectionString;
                Plugin.TraceExit("DirectorPluginSyncImp.GetRAConnectionString: Exit");
                return connectionStringReply;
            }

            // reqType is passed to the consent popup script. It is 1 when there is no record for
            // this session key or the recorded port has no TCP listener, and 2 when a previous
            // server for this key still listens. The user is then also being asked to let that
            // server be terminated.
            ShadowSession serverRecord;
            int reqType = 1;
            lock (g_shadowLock)
            {
                if (shadowSessionMap.TryGetValue(sessionKey, out serverRecord))
                {
                    reqType = IsLocalPortFree(serverRecord.PortNumber) ? 1 : 2;
                }
            }

            if (!GetUserDecision(sessionId, reqType))
            {
                Plugin.TraceInformation("DirectorPluginSyncImp.GetRAConnectionString: User does not allow shadowing for this session.");
                connectionString = String.Format(ShadowingReturnStr, "False", "False", portNumber, password);
            }
            else
            {
                // With consent given, any old record for this key is dropped before a new server
                // starts. The old server is killed only when it was still listening (reqType 2).
                // Removing the record also frees its port reservation and deletes its password
                // file.
                lock (g_shadowLock)
                {
                    if (shadowSessionMap.TryGetValue(sessionKey, out serverRecord))
                    {
                        Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.GetRAConnectionString: Check whether VNC server for session: {0}! still exists",sessionKey));
                        if (reqType == 2)
                        {
                            //user has allowed previous pop up, 2 indicates terminating vnc server
                            Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.GetRAConnectionString: terminate current vnc server for {0}",sessionKey));
                            serverRecord.KillShadowSession(GetScript("sessionshadowing"));
                        }

                        Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.GetRAConnectionString: VNC server no longer exists for session: {0}, remove the record.",sessionKey));
                        RemoveVncServerRecord(serverRecord);
                    }
                }

                // Reserves the port in portUsageSet as well as finding it, so every path after
                // this must either store the port in a ShadowSession record or remove it from the
                // set again.
                portNumber = GetFreePortInRange(g_portLowerBound, g_portUpperBound);

                if (portNumber < 0)
                {
                    Plugin.TraceInformation("DirectorPluginSyncImp.GetRAConnectionString: Could not find a free port for shadowing.");
                    connectionString = String.Format(ShadowingReturnStr, "False", "False", portNumber, password);
                }
                else
                {
                    bool useSSL = GetShadowingUseSSL();
                    password += GeneratePassword();
                    string passwdPath = GeneratePasswordFilePath();
                    Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.GetRAConnectionString: Shadow session for session: {0}, sessionId {1}", sessionKey, sessionId));
                    // Argument order is fixed by the sessionshadowing script: mode, session ID,
                    // port, password, password file path, then "True"/"False" for SSL.
                    string[] parameters = { "--startserver", sessionId.ToString(), portNumber.ToString(), password, passwdPath, useSSL.ToString()};
                    string[] stdout = AgentUtils.ExecScriptMultiline(GetScript("sessionshadowing"), parameters);

                    // A value above 0 is the server's process ID; 0 or -1 means the script
                    // reported no usable PID and the server is treated as not started.
                    int procNumber = GetProcessIdFromResult(stdout);

                    // On success the reply reads e.g.
                    // "ShadowAllowed:True;UseSSL:False;PortNumber:6001;Password:<32 hex chars>";
                    // the console parses these four fields by name.
                    connectionString = String.Format(ShadowingReturnStr, procNumber > 0 ? "True" : "False", useSSL.ToString(), portNumber, password);

                    if (procNumber > 0)
                    {
                        // Another request for the same key may have added a record while the
                        // script ran. Dictionary.Add throws on a duplicate key, so any such record
                        // is killed and removed first under the same lock.
                        lock (g_shadowLock)
                        {
                            if (shadowSessionMap.TryGetValue(sessionKey, out serverRecord))
                            {
                                Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.GetRAConnectionString: Shadow requests for session: {0} appear too fast, terminate previous server",sessionKey));
                                serverRecord.KillShadowSession(GetScript("sessionshadowing"));
                                RemoveVncServerRecord(serverRecord);
                            }
                            
                            // The record owns the port reservation and password file from here
                            // until RemoveVncServerRecord is called for it.
                            shadowSessionMap.Add(sessionKey, new ShadowSession(portNumber, procNumber, password, passwdPath, sessionKey));
                            Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.GetRAConnectionString: send shadow session info to ceip server: {0}",sessionKey));
                        }
                    }
                    else
                    {
                        Plugin.TraceError("DirectorPluginSyncImp.GetRAConnectionString: Setup VNC server failed.");
                        // The server did not start, so the port reserved by GetFreePortInRange is
                        // released here; otherwise it would stay blocked for this process's
                        // lifetime.
                        lock (g_portLock)
                        {
                            Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.GetRAConnectionString: remvoe port record: {0}",portNumber));
                            portUsageSet.Remove(portNumber);
                        }
                    }

                    Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.GetRAConnectionString: procNumber {0}",procNumber));
                }
            }

            // Drops records of any session whose server no longer listens, so ports and password
            // files of servers that have exited are reclaimed on every request.
            RemoveFreedVncServerRecords();

            lock (g_shadowLock)
            {
                foreach (KeyValuePair<string, ShadowSession> pair in shadowSessionMap)
                {
                    Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.GetRAConnectionString: key: {0}, session: {1}", pair.Key, pair.Value));
                }
            }

            Plugin.TraceInformation("DirectorPluginSyncImp.GetRAConnectionString: Port used: ");
            lock (g_portLock)
            {
                foreach (int port in portUsageSet)
                {
                    Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.GetRAConnectionString: {0}", port));
                }
            }

            connectionStringReply.RAConnectionString = connectionString;
            Plugin.TraceInformation("DirectorPluginSyncImp.GetRAConnectionString: Exit");
            return connectionStringReply;
        }

        /// <summary>
        /// Worker method to retrieve GPO data
        /// Plugin Writers - Modify this code to enable the capability for all VDAs.
        /// This method responds to the Director core process via API /GetGPOData
        /// </summary>
        /// <param name="payload">GetGPOData request and parameters are asynchronously serialized packed in the payload. 
        /// Unpack the payload to determine the parameters.</param>
        /// <returns>Fill out GPODataReply with any available information.  Return null to indicate 
        /// the asynchronous requestor</returns>       
        public GPODataReply GetGPOData(GPODataPayload payload)
        {
            Plugin.TraceEntry("DirectorPluginSyncImp.GetGPOData: Enter");
            GPODataReply gpoDataReply = new GPODataReply();
            Plugin.TraceExit("DirectorPluginSyncImp.GetGPOData: Yet to implement, return dummy values.");
            Plugin.TraceExit("DirectorPluginSyncImp.GetGPOData: Exit");
            return gpoDataReply;
        }

        /// <summary>
        /// Worker method to retrieve User profile load data
        /// Plugin Writers - Modify this code to enable the capability for some scenarios.
        /// This method collects the data (Profile load time, OSType and Sid), which then will be transmitted to
        /// data exchange and cleaned up from enhanced data collection cache.
        /// </summary>
        /// <param name="profileLoadPayload">ProfileLoad request and parameters are asynchronously serialized packed in the payload. 
        /// Unpack the payload to determine the parameters.</param>
        /// <returns>When received, fill out ProfileLoadReply with profile load data details. 
        /// A null response will be ignored. </returns>       
        public ProfileLoadReply GetProfileLoadData(ProfileLoadPayload profileLoadPayload)
        {
            Plugin.TraceEntry("DirectorPluginSyncImp.GetProfileLoadData: Enter");
            ProfileLoadReply profileLoadReply = new ProfileLoadReply();
            Plugin.TraceExit("DirectorPluginSyncImp.GetProfileLoadData: Yet to implement, return dummy values.");
            Plugin.TraceExit("DirectorPluginSyncImp.GetProfileLoadData: Exit");
            return profileLoadReply;
        }

        /// <summary>
        /// Worker method to request startup metrics
        /// Plugin Writers - Modify this code to enable the capability for some scenarios.
        /// </summary>
        /// <param name="startupMetricsPayload">GetStartupMetricsData request and parameters are asynchronously serialized packed in the payload. 
        /// Unpack the payload to determine the parameters.</param>
        /// <returns>An empty StartupMetricsReply.</returns>       
        public StartupMetricsReply GetStartupMetricsData(StartupMetricsPayload startupMetricsPayload)
        {
            Plugin.TraceEntry("DirectorPluginSyncImp.GetStartupMetricsData: Enter");
            StartupMetricsReply startupMetricsReply = new StartupMetricsReply();
            Plugin.TraceExit("DirectorPluginSyncImp.GetStartupMetricsData: Yet to implement, return dummy values.");
            Plugin.TraceExit("DirectorPluginSyncImp.GetStartupMetricsData: Exit");
            return startupMetricsReply;
        }
        #endregion

        #region[Some Private Methods]
        /// <summary>
        /// Keys are collected first and removed in a second loop because removing entries from a
        /// Dictionary while enumerating it throws.
        /// </summary>
        private void RemoveFreedVncServerRecords()
        {
            IList<string> deleteRecords = new List<string>();
            Plugin.TraceEntry("DirectorPluginSyncImp.removeFreedVncServerRecords: Enter ");
            // Lock order is g_shadowLock, then g_portLock inside RemoveVncServerRecord; taking
            // them in the reverse order elsewhere could deadlock.
            lock (g_shadowLock)
            {
                foreach (KeyValuePair<string, ShadowSession> pair in shadowSessionMap)
                {
                    if (IsLocalPortFree(pair.Value.PortNumber))
                    {
                        deleteRecords.Add(pair.Key);
                    }
                }

                foreach (string key in deleteRecords)
                {
                    ShadowSession serverRecord;

                    if (shadowSessionMap.TryGetValue(key, out serverRecord))
                    {
                        RemoveVncServerRecord(serverRecord);
                    }
                }
            }
            Plugin.TraceExit("DirectorPluginSyncImp.removeFreedVncServerRecords: Exit ");
        }

        /// <summary>
        /// Undoes everything a ShadowSession record holds: its password file, its map entry and its
        /// port reservation. It does not stop the server process; callers call KillShadowSession
        /// first when that is wanted.
        /// </summary>
        private void RemoveVncServerRecord(ShadowSession session)
        {
            Plugin.TraceEntry(String.Format("DirectorPluginSyncImp.removeVncServerRecord: Remove VNC server record for session {0}", session.SessionKey));
            session.DeletePasswordFile();
            // shadowSessionMap is static and shared by all instances, so changes here are seen by
            // every request.
            shadowSessionMap.Remove(session.SessionKey);

            lock (g_portLock)
            {
                Plugin.TraceExit(String.Format("DirectorPluginSyncImp.removeVncServerRecord: Remove port record: {0}",session.PortNumber));
                portUsageSet.Remove(session.PortNumber);
            }
        }
        
        /// <summary>
        /// Path.GetRandomFileName returns an 8.3 name such as "abcdefgh.ijk". With the dot removed
        /// it becomes "/tmp/.abcdefghijk.passwd", a hidden file with a fresh name per server.
        /// </summary>
        private string GeneratePasswordFilePath()
        {
            string path = String.Format(g_passwdPath, Path.GetRandomFileName().Replace(".", ""));
            Plugin.TraceExit(String.Format("DirectorPluginSyncImp.generatePasswordFilePath: generate password file path {0}", path));
            return path;
        }

        /// <summary>
        /// Expects a script output line such as "VNCPID:1234", which yields 1234. If several lines
        /// match, the last one wins. A non-numeric value makes TryParse set 0, which callers treat
        /// as failure. No matching line gives -1.
        /// </summary>
        private int GetProcessIdFromResult(string[] lines)
        {
            int procNumber = -1;

            foreach (string str in lines)
            {
                if (str.Contains(g_pidStr))
                {
                    // Only the text between the first and second colon is parsed.
                    int.TryParse(str.Split(":")[1],out procNumber);
                }
            }

            return procNumber;
        }

        /// <summary>
        /// 16 random bytes from the cryptographic generator give a 32-character lower-case hex
        /// password.
        /// </summary>
        private string GeneratePassword()
        {
            byte[] randomBytes = RandomNumberGenerator.GetBytes(16);
            return Convert.ToHexString(randomBytes).ToLowerInvariant();
        }

        /// <summary>
        /// Scans the inclusive range 6001–6099 (99 ports) from the lowest and takes the first port
        /// that is neither reserved by this process nor held by any TCP listener. It returns -1
        /// when all are taken.
        /// </summary>
        private int GetFreePortInRange(int from, int to)
        {
            // The check and the add into portUsageSet happen under one lock so two concurrent
            // requests cannot reserve the same port.
            lock (g_portLock)
            {
                for (int i = from; i <= to; ++i)
                {
                    if (!portUsageSet.Contains(i) && IsLocalPortFree(i))
                    {
                        portUsageSet.Add(i);
                        Plugin.TraceExit(String.Format("DirectorPluginSyncImp.getFreePortInRange: get free port {0}", i));
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Only active TCP listeners on any local address are checked; a port counts as free when
        /// nothing listens on it, whatever else uses it.
        /// </summary>
        private bool IsLocalPortFree(int port)
        {
            bool available = true;
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();

            foreach (IPEndPoint endPoint in ipEndPoints)
            {
                if (endPoint.Port == port)
                {
                    available = false;
                    break;
                }
            }

            return available;
        }

        private static int ConvertBrokeredSessionIdToActualSessionId(Guid sessionKey)
        {
            return ConvertBrokeredSessionIdToActualSessionId(sessionKey.ToString());
        }

        private static int ConvertBrokeredSessionIdToActualSessionId(string sessionKey)
        {
            IRegistry registry = new Registry();
            try
            {
                string key2 = String.Format("{{{0}}}", sessionKey.ToUpper());
                Plugin.TraceEntry(String.Format("DirectorPluginSyncImp.ConvertBrokeredSessionIdToActualSessionId: Enter - Session Key: '{0}'", key2));

                IRegistryKey key = registry.LocalMachine.OpenSubkey(g_ctxSessionKey);

                if (key != null)
                {
                    try
                    {
                        // -1 is used as the default so an absent value can be told apart from a
                        // real session ID; any stored value other than -1 is returned as is.
                        int id = (int)key.GetValue(key2, -1);
                        if (id != -1)
                        {
                            Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.ConvertBrokeredSessionIdToActualSessionId: Found Session ID: '{0}'", id));
                            return id;
                        }
                        else
                        {
                            Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.ConvertBrokeredSessionIdToActualSessionId: Error: Session ID for Key '{0}' not found in Registry.", key2));
                            throw new Exception(String.Format("Director Plugin: Unable to determine session ID for user session. " +
                            "NULL session ID returned for Session Key '{0}'. The session possibly no longer exists.", key2));
                        }
                    }
                    finally
                    {
                        key.Close();
                    }
                }
                else
                {
                    Plugin.TraceInformation(String.Format("DirectorPluginSyncImp.ConvertBrokeredSessionIdToActualSessionId: Error: Registry Key '{0}' is null", g_ctxSessionKey));
                    throw new Exception(String.Format("Director Plugin: Registry key '{0}' not found. NULL value returned.",
                    g_ctxSessionKey));
                }
            }
            finally
            {
                Plugin.TraceExit("DirectorPluginSyncImp.ConvertBrokeredSessionIdToActualSessionId: Exit");
            }
        }

        /// <summary>
        /// Returns info for a sessionId, based on a key name passed in
        /// </summary>
        /// <param name="keyName">The key name</param>
        /// <param name="sessionId">The session ID</param>
        /// <returns>The Hdx Protocol</returns>
        private static string GetSessionConnectionInfoString(string keyName, int sessionId)
        {
            Registry registry = new Registry();
            try
            {
                string regpath = String.Format(g_ctxSessionConnectionKey, sessionId);
                Plugin.TraceEntry(String.Format("DirectorPluginSyncImp.getSessionConnectionInfoString: Enter - registry path: '{0}'",
                regpath));
                IRegistryKey key = registry.LocalMachine.OpenSubkey(regpath);
                if (key != null)
                {
                    try
                    {
                        // The value must be stored as a string for this cast.
                        string info = (string)key.GetValue(keyName);
                        if (info != null)
                        {
                            Plugin.TraceEntry(String.Format("DirectorPluginSyncImp.getSessionConnectionInfoString: Found value: {0} for key: {1} ",
                            info, keyName));
                            return info;
                        }
                        else
                        {
                            Plugin.TraceEntry(String.Format("DirectorPluginSyncImp.getSessionConnectionInfoString: Error: Value for Key '{0}' not found in Registry.",
                            keyName));
                            throw new Exception(String.Format("Director Plugin: Unable to get value for key: {0}", keyName));
                        }
                    }
                    finally
                    {
                        key.Close();
                    }
                }
                else
                {
                    Plugin.TraceEntry(String.Format("DirectorPluginSyncImp.getSessionConnectionInfoString: Error: Registry Key '{0}' is null", regpath));
                    throw new Exception(String.Format("Director Plugin: Registry key '{0}' not found. NULL value returned.",
                     regpath));
                }
            }
            finally
            {
                Plugin.TraceExit("DirectorPluginSyncImp.getSessionConnectionInfoString: Exit");
            }
        }

        /// <summary>
        /// Opens the VDA root key once and caches it. If it cannot be opened, the result stays null
        /// and the open is retried on the next call.
        /// </summary>
        private IRegistryKey GetRegistryKey()
        {
            if (m_RegistryKey == null)
            {
                IRegistry registry = new Registry();
                try
                {
                    m_RegistryKey = registry.LocalMachine.OpenSubkey(VdaRegistryRoot);
                }
                finally
                {
                    //
                    // BVTs complain in processes without registry handles closed
                    // m_RegistryKey remains valid after registry handle closure
                }
            }
            return m_RegistryKey;
        }

        /// <summary>
        /// Cached after the first non-empty read; a missing ScriptPath value gives null.
        /// </summary>
        private string GetScriptPath()
        {
            if (String.IsNullOrEmpty(m_ScriptPath))
            {
                if (GetRegistryKey() != null)
                    m_ScriptPath = (string)GetRegistryKey().GetValue("ScriptPath");
            }
            return m_ScriptPath;
        }
        /// <summary>
        /// Defaults to ".sh" when the value is absent.
        /// </summary>
        private string GetScriptFileExt()
        {
            if (String.IsNullOrEmpty(m_ScriptExt))
            {
                if (GetRegistryKey() != null)
                    m_ScriptExt = (string)GetRegistryKey().GetValue("ScriptExtension", ".sh");
            }
            return m_ScriptExt;
        }

        /// <summary>
        /// Builds "&lt;ScriptPath&gt;/&lt;name&gt;&lt;ext&gt;", adding a dot if the configured
        /// extension lacks one: "enumapps" with "sh" or ".sh" gives "enumapps.sh". An empty
        /// extension leaves the name bare.
        /// </summary>
        private string GetScript(string name)
        {
            string extension = GetScriptFileExt();

            if (!String.IsNullOrEmpty(extension))
            {
                if (!extension.StartsWith(".")) name += ".";
                name += extension;
            }

            return Path.Combine(GetScriptPath(), name);
        }

        /// <summary>
        /// Read from the registry on every call so changes take effect without restart. The default
        /// 1 means enabled when the value is absent. Without the registry key, the last value read
        /// is returned, which starts as false.
        /// </summary>
        private bool GetEnableSessionShadowing()
        {
            if (GetRegistryKey() != null)
            {
                int enable = (int)GetRegistryKey().GetValue(EnableSessionShadowing, defaultEnableSessionShadowing);
                m_enableSessionShadowing = enable == 0 ? false : true;
            }

            Plugin.TraceExit(String.Format("DirectorPluginSyncImp.GetEnableSessionShadowing: Exit - Shadowing enabled: {0}", m_enableSessionShadowing));
            return m_enableSessionShadowing;
        }

        /// <summary>
        /// Same pattern as GetEnableSessionShadowing: the default 0 means no SSL, and without the
        /// registry key the last value read is kept.
        /// </summary>
        private bool GetShadowingUseSSL()
        {
            if (GetRegistryKey() != null)
            {
                int enable = (int)GetRegistryKey().GetValue(ShadowingUseSSL, defaultShadowingUseSSL);
                m_shadowingUseSSL = enable == 0 ? false : true;
            }

            Plugin.TraceExit(String.Format("DirectorPluginSyncImp.GetShaodwingUseSSL: Exit - Shadowing use ssl: {0}", m_shadowingUseSSL));
            return m_shadowingUseSSL;
        }

        /// <summary>
        /// Get user decision to shadow his or her session 
        /// </summary>
        /// <returns>true if the user allows to shadow his or her session, false otherwise</returns>
        private bool GetUserDecision(int sessionId, int reqType)
        {
            bool decision = false;
            Plugin.TraceEntry(String.Format("DirectorPluginSyncImp.GetUserDecision: Enter - get user decision for session {0}",
            sessionId));
            //query user's decision
            string[] parameters = { "--popupquery", sessionId.ToString(), reqType.ToString() };
            int ret = AgentUtils.ExecScriptWithExitValue(GetScript("sessionshadowing"), parameters);

            if (ret == 2)
            {
                Plugin.TraceExit("DirectorPluginSyncImp.GetUserDecision: Exit - user decision: Allow");
                decision = true;
            }
            else if (ret == 3)
            {
                Plugin.TraceExit("DirectorPluginSyncImp.GetUserDecision: Exit - user decision: Not Allow");
            }
            else
            {
                Plugin.TraceExit("DirectorPluginSyncImp.GetUserDecision: Exit - get user decision failed");
            }

            return decision;
        }

        //--------------------------------METRICS COLLECTION-------------------------

        /// <summary>
        /// This method determines how much of the percentage of the processor is being
        /// used in total, across the entire VDA (not just current session). 
        /// We include the percentage symbol because it is embedded in the performance
        /// counter name.
        /// </summary>        
        /// <returns>double, use Math.Round(x) to round to nearest integer</returns>
        private double GetProcessorPercentageTotal()
        {

            // Counters are looked up by category, name and instance. A missing counter gives 0,
            // which cannot be told apart from an idle machine.
            IPerformanceCounter performanceCounter = PerformanceCounters.GetInstance().FindPerformanceCounter(
                "Processor",
                "% Processor Time",
                "_Total");
            if (performanceCounter != null)
            {
                return performanceCounter.NextValue();
            }
            return 0;
        }

        /// <summary>
        /// This method determines how much of the memory percentage used on the 
        /// VDA in total, across the entire VDA (not just the current session)
        /// </summary>        
        /// <returns>double, use Math.Round(x) to round to nearest integer</returns>
        private double GetMemoryPercentageUsed()
        {

            IPerformanceCounter performanceCounter = PerformanceCounters.GetInstance().FindPerformanceCounter(
                "Memory",
                "% Memory Usage");
            if (performanceCounter != null)
            {
                return performanceCounter.NextValue();
            }
            return 0;
        }

        /// <summary>
        /// This method determines the average number of seconds per transfer for the physical disk. 
        /// If unavailable, we return 0.
        /// </summary>        
        /// <returns>float, use Math.Round(x) to round to nearest integer</returns>
        private float GetPhysicalTransfersPerSecond()
        {

            // Despite the method name, this counter is average seconds per transfer; the value is
            // passed through unchanged as AverageDiskTransfersPerSecond.
            IPerformanceCounter performanceCounter = PerformanceCounters.GetInstance().FindPerformanceCounter(
                "PhysicalDisk",
                "Avg. Disk sec/Transfer");
            if (performanceCounter != null)
            {
                return performanceCounter.NextValue();
            }
            return 0;
        }

        /// <summary>
        /// This method determines the physical disk queue length (in integer values rounded). 
        /// If unavailable, we return 0.
        /// </summary>
        /// <returns>double, use Math.Round(x) to round to nearest integer</returns>
        private double GetPhysicalDiskQueueLength()
        {

            IPerformanceCounter performanceCounter = PerformanceCounters.GetInstance().FindPerformanceCounter(
                "PhysicalDisk",
                "Total Disk Queue Length");
            if (performanceCounter != null)
            {
                return performanceCounter.NextValue();
            }
            return 0;
        }
        #endregion
    }
}
