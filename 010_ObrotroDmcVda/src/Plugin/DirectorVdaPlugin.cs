/*
 * Handles the plug-in's startup, synchronous request dispatch and shutdown. StartPlugin requests
 * four performance counters, starts a SysStat kept in a field, registers the asynchronous command
 * receiver and session listener through the VdaPlugin base, and hooks the static OnMessageReceived
 * into CommandQueue for synchronous requests. OnMessageReceived walks each batch in order and
 * sends every message through ExecuteCommand. ExecuteCommand switches on the command name,
 * deserializes the request bytes where the command has a payload, calls a fresh
 * DirectorPluginSyncImp, and serializes the reply into a Success response. Unknown names, and GPU
 * queries that return null, become Failure responses whose payload is the ASCII error text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.BrokerAgent.Pal.PerfCounter;
using Obrotro.Fenvavel.CommandQueueInterface;
using Obrotro.Dmc.Vda.Command.Interface;
using Obrotro.Dmc.Vda.Command.Implementation;
using Obrotro.Dmc.Vda.Command;
using PluginTrace = Obrotro.Fenvavel.BrokerAgent.Log.Plugin;

namespace Obrotro.Dmc.Vda.Plugin {
    /// <summary>
    /// Plug-in type built on VdaPlugin, whose Register methods it uses to hook broker commands and
    /// session events; nothing is registered until StartPlugin is called.
    /// </summary>
    public class DirectorVdaPlugin: VdaPlugin
    {
        /// <summary>
        /// Assigned only in StartPlugin and stopped in StopPlugin; it stays null until StartPlugin
        /// runs.
        /// </summary>
        private SysStat directorSysStat;

        /// <summary>
        /// Construction only writes a trace line; no counters, SysStat, listeners or delegates
        /// exist yet.
        /// </summary>
        public DirectorVdaPlugin()
        {
            PluginTrace.TraceInformation("Initializing Director plugin");
        }

        /// <summary>
        /// Performs setup in a fixed order: counters, then the SysStat, then the asynchronous
        /// receiver and session listener, then the synchronous delegate, and finally the success
        /// trace. Nothing checks for an earlier call, so a second call runs every Register method
        /// again and puts a new SysStat in directorSysStat.
        /// </summary>
        public void StartPlugin()
        {
            // Trace method entry
            PluginTrace.TraceEntry("Starting Director plugin");

            // Each NewInstance call names a performance counter category, a counter and an
            // instance, passes false, and asks for a double value type.
            PerformanceCounterFactory performanceCounterFactory = new PerformanceCounterFactory();
            // Processor time summed over all processors, selected by the instance name _Total.
            performanceCounterFactory.NewInstance(
                "Processor",
                "% Processor Time",
                "_Total",
                false,
                PerfCounterType.double_type);
            // Memory usage percentage; this counter and the two PhysicalDisk counters below pass
            // an empty instance name instead of _Total.
            performanceCounterFactory.NewInstance(
                "Memory",
                "% Memory Usage",
                "",
                false,
                PerfCounterType.double_type);
            // Queue length counter from the PhysicalDisk category.
            performanceCounterFactory.NewInstance(
                "PhysicalDisk",
                "Total Disk Queue Length",
                "",
                false,
                PerfCounterType.double_type);
            // Average seconds per disk transfer, also from the PhysicalDisk category.
            performanceCounterFactory.NewInstance(
                "PhysicalDisk",
                "Avg. Disk sec/Transfer",
                "",
                false,
                PerfCounterType.double_type);

            // Kept in the field so that StopPlugin stops this same instance later.
            directorSysStat = new SysStat();
            directorSysStat.Start();

            // Through VdaPlugin this subscribes DirectorCommandReceiver.OnReceive to asynchronous
            // broker messages. That receiver traces each message and answers with the name
            // prefixed by REPLY_ and the payload prefixed by ECHO:, so Ping with payload x is
            // answered as REPLY_Ping with ECHO: x.
            RegisterCommandReceiver(new DirectorCommandReceiver());
            // Hooks all ten listener callbacks to SessionNotifications; in VdaPlugin the
            // pre-logoff event is the one routed to OnLogOff.
            RegisterSessionEventListener(new DirectorSessionEventListener());
            // Synchronous requests take a path separate from the asynchronous receiver: the
            // broker's batches arrive in the static OnMessageReceived, and the list it returns is
            // the answer to that batch.
            ProcessSynchronousMessageDelegate processSynchronousMessageDelegateSample = new ProcessSynchronousMessageDelegate(OnMessageReceived);
            CommandQueue.RegisterProcessSynchronousMessageDelegate(processSynchronousMessageDelegateSample);

            string message = "Director plugin loaded successfully";
            PluginTrace.TraceExit(message);
        }

        //Method which handles all syncronous messages received from the broker
        public static PluginSynchronousMessageResponseList OnMessageReceived(PluginSynchronousMessageList message)
        {
            // The method is static, so it uses no instance state such as directorSysStat.
            PluginTrace.TraceEntry("   OnMessageReceived() called...");

            // The list is created empty and gets one response per incoming message, so an empty
            // MessageList yields an empty ResponseList rather than null.
            PluginSynchronousMessageResponseList responseList = new PluginSynchronousMessageResponseList();
            responseList.ResponseList = new List<PluginSynchronousMessageResponse>();

            // Responses are appended in message order, so the nth response belongs to the nth
            // message. There is no try/catch here, so an exception from any command leaves the
            // loop and no list is returned for the batch.
            foreach (PluginSynchronousMessage packet in message.MessageList)
            {
                PluginTrace.TraceInformation("Received the command : " + packet.CommandName);

                PluginSynchronousMessageResponse result = ExecuteCommand(packet);
                responseList.ResponseList.Add(result);
            }

            PluginTrace.TraceExit("  OnMessageReceived() returning...");
            return responseList;
        }

        //Executes the command and sets the result in the reply object
        private static PluginSynchronousMessageResponse ExecuteCommand(PluginSynchronousMessage packet)
        {
            PluginTrace.TraceEntry("  ExecuteCommand() is called..... ");

            // Every switch branch, including both sides of the GPU null checks, assigns
            // responseMsg and message, so the method never returns null.
            PluginSynchronousMessageResponse responseMsg = null;
            string message = null;

            // A new DirectorPluginSyncImp is constructed for each command rather than shared
            // across calls.
            IDirectorPluginSyncInterface directorPluginSyncInterface = new DirectorPluginSyncImp();
            byte[] response = null;

            // Matching is an exact, case-sensitive string comparison. A null CommandName matches
            // no case and falls to default, where string concatenation turns null into an empty
            // string, giving the text Invalid Command : with nothing after it.
            switch (packet.CommandName)
            {
                // Commands that carry a payload all follow one pattern: deserialize packet.Message
                // into the request contract, call the matching interface method, serialize its
                // reply and wrap the bytes in a Success response. Any exception from
                // deserialization or from the call propagates to OnMessageReceived.
                case "GetWindowsSessionId":
                    // The request bytes decode into a payload holding a broker session key Guid,
                    // and the reply carries the unsigned Windows session id.
                    GetWindowsSessionIdPayload payload = SerializerUtil.DeserializePayload<GetWindowsSessionIdPayload>(packet.Message);
                    GetWindowsSessionIdReply reply = directorPluginSyncInterface.GetWindowsSessionId(payload);
                    response = SerializerUtil.SerializePayload<GetWindowsSessionIdReply>(reply);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;
                case "GetIcaLatency":
                    // The request names a user, and the reply's integer Latency is what gets
                    // serialized.
                    GetIcaLatencyPayload latencyPayload = SerializerUtil.DeserializePayload<GetIcaLatencyPayload>(packet.Message);
                    GetIcaLatencyReply latencyReply = directorPluginSyncInterface.GetIcaLatency(latencyPayload);
                    response = SerializerUtil.SerializePayload<GetIcaLatencyReply>(latencyReply);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;
                case "GetDiskOperationSpec":
                    // This command reads no request data and ignores packet.Message, as do the
                    // machine metrics, disk metrics and all three GPU commands.
                    DiskOperationSpec diskOpSpec = directorPluginSyncInterface.GetDiskOperationSpec();
                    response = SerializerUtil.SerializePayload<DiskOperationSpec>(diskOpSpec);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;
                case "GetRunningApplications":
                    // Applications and processes (GetRunningProcesses below) share the
                    // EnumerateTasksPayload request type but call different interface methods and
                    // serialize different collection element types.
                    EnumerateTasksPayload appPayload = SerializerUtil.DeserializePayload<EnumerateTasksPayload>(packet.Message);
                    Collection<RunningApplication> appReply = directorPluginSyncInterface.EnumerateTasks(appPayload);
                    // The whole Collection is serialized as one payload; nothing checks its size,
                    // so an empty collection still produces a Success response.
                    response = SerializerUtil.SerializePayload<Collection<RunningApplication>>(appReply);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;
                case "EndApplication":
                    // Ending an application and ending a process (EndProcess below) each have
                    // their own payload and reply contracts.
                    EndApplicationPayload endAppPayload = SerializerUtil.DeserializePayload<EndApplicationPayload>(packet.Message);
                    EndApplicationReply endAppReply = directorPluginSyncInterface.EndApplication(endAppPayload);
                    response = SerializerUtil.SerializePayload<EndApplicationReply>(endAppReply);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;
                case "GetApplicationIcon":
                    GetApplicationIconPayload getAppIconPayload = SerializerUtil.DeserializePayload<GetApplicationIconPayload>(packet.Message);
                    GetApplicationIconReply getAppIconReply = directorPluginSyncInterface.GetApplicationIcon(getAppIconPayload);
                    response = SerializerUtil.SerializePayload<GetApplicationIconReply>(getAppIconReply);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;
                case "GetRunningProcesses":
                    EnumerateTasksPayload processPayload = SerializerUtil.DeserializePayload<EnumerateTasksPayload>(packet.Message);
                    Collection<RunningProcess> processReply = directorPluginSyncInterface.EnumerateProcesses(processPayload);
                    response = SerializerUtil.SerializePayload<Collection<RunningProcess>>(processReply);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;
                case "EndProcess":
                    EndProcessPayload endProcessPayload = SerializerUtil.DeserializePayload<EndProcessPayload>(packet.Message);
                    EndProcessReply endProcessReply = directorPluginSyncInterface.EndProcess(endProcessPayload);
                    response = SerializerUtil.SerializePayload<EndProcessReply>(endProcessReply);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;
                case "GetRAConnectionString":
                    GetRAConnectionStringPayload getRACStringPayload = SerializerUtil.DeserializePayload<GetRAConnectionStringPayload>(packet.Message);
                    GetRAConnectionStringReply getRACStringReply = directorPluginSyncInterface.GetRAConnectionString(getRACStringPayload);
                    response = SerializerUtil.SerializePayload<GetRAConnectionStringReply>(getRACStringReply);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;
                case "GetMachineMetricValues":
                    // The reply carries memory and processor usage as integer percentages.
                    MachineMetrics machineMetric = directorPluginSyncInterface.GetMachineMetricValues();
                    response = SerializerUtil.SerializePayload<MachineMetrics>(machineMetric);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;
                case "GetHdxProtocol":
                    HdxProtocolPayload hdxProtocolPayload = SerializerUtil.DeserializePayload<HdxProtocolPayload>(packet.Message);
                    HdxProtocolReply hdxProtocol = directorPluginSyncInterface.GetHdxProtocol(hdxProtocolPayload);
                    response = SerializerUtil.SerializePayload<HdxProtocolReply>(hdxProtocol);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;
                case "GetDiskMetrics":
                    // The reply carries read and write operation rates plus the average seconds
                    // per transfer.
                    DiskMetrics diskMetrics = directorPluginSyncInterface.GetDiskMetrics();
                    response = SerializerUtil.SerializePayload<DiskMetrics>(diskMetrics);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;
                case "IsGpuAvailable":
                    // The bool is serialized directly as the payload, so both true and false give
                    // a Success response; only the bytes differ.
                    bool isAvail =  directorPluginSyncInterface.IsGpuAvailable();
                    response = SerializerUtil.SerializePayload<bool>(isAvail);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;
                case "GetGpuInfo":
                    // GPU info and GPU metrics are the only results checked for null before
                    // serialization.
                    GpuInfo gpuInfo = directorPluginSyncInterface.GetGpuInfo();
                    // A null result becomes a Failure with the same text used for an unknown
                    // command, for example Invalid Command : GetGpuInfo, and that text's ASCII
                    // bytes as the payload.
                    if (gpuInfo == null) {
                        message = "Invalid Command : " + packet.CommandName;
                        responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Failure,
                                                                    message, Encoding.ASCII.GetBytes(message));
                    }
                    else {
                        response = SerializerUtil.SerializePayload<GpuInfo>(gpuInfo);
                        message = "Success";
                        responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    }
                    break;
                case "GetGpuMetrics":
                    GpuMetrics gpuMetrics = directorPluginSyncInterface.GetGpuMetrics();
                    // Same null handling as GetGpuInfo: a null result gives Failure with Invalid
                    // Command : GetGpuMetrics.
                    if (gpuMetrics == null) {
                        message = "Invalid Command : " + packet.CommandName;
                        responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Failure,
                                                                    message, Encoding.ASCII.GetBytes(message));
                    }
                    else {
                        response = SerializerUtil.SerializePayload<GpuMetrics>(gpuMetrics);
                        message = "Success";
                        responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    }
                    break;
                case "GetGPOData":
                    GPODataPayload getGPODataPayload = SerializerUtil.DeserializePayload<GPODataPayload>(packet.Message);
                    GPODataReply getGPODataReply = directorPluginSyncInterface.GetGPOData(getGPODataPayload);
                    response = SerializerUtil.SerializePayload<GPODataReply>(getGPODataReply);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;
                case "GetProfileLoadData":
                    ProfileLoadPayload getProfileLoadPayload = SerializerUtil.DeserializePayload<ProfileLoadPayload>(packet.Message);
                    ProfileLoadReply getProfileLoadReply = directorPluginSyncInterface.GetProfileLoadData(getProfileLoadPayload);
                    response = SerializerUtil.SerializePayload<ProfileLoadReply>(getProfileLoadReply);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;
                case "GetStartupMetrics":
                    // The command name GetStartupMetrics maps to the interface method
                    // GetStartupMetricsData.
                    StartupMetricsPayload getStartupMetricsPayload = SerializerUtil.DeserializePayload<StartupMetricsPayload>(packet.Message);
                    StartupMetricsReply getStartupMetricsReply = directorPluginSyncInterface.GetStartupMetricsData(getStartupMetricsPayload);
                    response = SerializerUtil.SerializePayload<StartupMetricsReply>(getStartupMetricsReply);
                    message = "Success";
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, message, response);
                    break;

                // Any other name yields a Failure whose message and payload carry the same text;
                // for example Foo gives Invalid Command : Foo. Encoding.ASCII turns any non-ASCII
                // character in the name into a question mark in the payload bytes.
                default:
                    message = "Invalid Command : " + packet.CommandName;
                    responseMsg = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Failure, 
                                                                message, Encoding.ASCII.GetBytes(message));
                    break;
            }

            // Trace method return
            PluginTrace.TraceExit(" ExecuteCommand() is returning...");

            return responseMsg;
        }

        /// <summary>
        /// StartPlugin must run first, because directorSysStat is assigned only there; before that
        /// the field is null and the Stop call throws a NullReferenceException.
        /// </summary>
        public void StopPlugin()
        {
            directorSysStat.Stop();
            PluginTrace.TraceInformation("Director VDA plugin stopped successfully");
        }
    }
}
