/*
 * Answers synchronous command-queue messages whose command names start with WMISELECT, using
 * registry values and local CPU, memory and disk counts. StartPlugin registers the static
 * OnMessageReceived with CommandQueue, and each packet in a batch then goes through
 * ExecuteCommand. ExecuteCommand reads the packet bytes as a WmiSelectPayload with
 * DataContractSerializer, picks a branch by exact command name, and serializes a one-item list of
 * WmiProxySelectReply as the reply bytes. No mutable state is shared between calls.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.Fenvavel.CommandQueueInterface;
using Registry = Obrotro.Fenvavel.BrokerAgent.Pal.Registry.Registry;

namespace Obrotro.WmiProxyPlugin
{
    /// <summary>
    /// Derives from MarshalByRefObject so callers in another application domain reach the instance
    /// through a proxy rather than a copy. It holds no fields, and all message handling is static.
    /// </summary>
    public class WmiProxy : MarshalByRefObject, IDisposable
    {
        public WmiProxy()
        {
            Plugin.TraceInformation("WmiProxy.WmiProxy: Initializing Director WMI Proxy plugin");
        }

        /// <summary>
        /// Builds exactly one response per packet, in the same order as MessageList, so callers can
        /// pair replies with requests by position.
        /// </summary>
        public static PluginSynchronousMessageResponseList OnMessageReceived(PluginSynchronousMessageList message)
        {
            Plugin.TraceEntry("Received the list of messages");

            PluginSynchronousMessageResponseList packetResponseList = new PluginSynchronousMessageResponseList();
            packetResponseList.ResponseList = new List<PluginSynchronousMessageResponse>();

            foreach (PluginSynchronousMessage packet in message.MessageList)
            {
                PluginSynchronousMessageResponse packetResponse;
                // Any exception from one packet, including a payload that fails to deserialize,
                // becomes a Failure response for that packet only. The loop then goes on to the
                // remaining packets.
                try
                {
                    Plugin.TraceInformation("Received the command : " + packet.CommandName);
                    packetResponse = ExecuteCommand(packet);
                }
                catch (Exception ex)
                {
                    // The failure bytes hold the command name plus the exception message, encoded
                    // as UTF-16 by GetBytes.
                    string data = "INVALID DATA : " + packet.CommandName + " " + ex.Message;
                    packetResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Failure, ex.Message, GetBytes(data));
                    Plugin.TraceError(data + " " + ex.Message);
                }
                packetResponseList.ResponseList.Add(packetResponse);
            }

            Plugin.TraceExit("Successfully handled all the messages and sending the response back");

            return packetResponseList;
        }

        public void StartPlugin()
        {
            try
            {
                // The delegate wraps a static method, so message handling does not depend on this
                // instance staying alive.
                ProcessSynchronousMessageDelegate processSynchronousMessageDelegate = new ProcessSynchronousMessageDelegate(OnMessageReceived);
                CommandQueue.RegisterProcessSynchronousMessageDelegate(processSynchronousMessageDelegate);

                Plugin.TraceInformation("WMIProxy Plugin Started.");
            }
            catch (Exception ex)
            {
                Plugin.TraceError("Initialization failed with error - " + ex.Message);
                // If there is any error during the starting of the plugin, we need to stop the plugin.
                StopPlugin();
            }
        }

        public void StopPlugin()
        {
            Plugin.TraceInformation("WMIProxy Plugin is Stopping.");

            // Stopping only logs and runs Dispose. Dispose(bool) releases nothing here.
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            // Standard dispose pattern: once disposed explicitly, no finalizer in a derived class
            // needs to run.
            GC.SuppressFinalize(this);
        }

        private static PluginSynchronousMessageResponse ExecuteCommand(PluginSynchronousMessage packet)
        {
            Plugin.TraceEntry("Handling the wmi select command - " + packet.CommandName);
            PluginSynchronousMessageResponse packetResponse = null;
            string resp_msg = null;
                        
            // Names without the prefix return before the payload is read, so their bytes are never
            // parsed. Prefixed names that match no case still reach the default branch below.
            if (!packet.CommandName.StartsWith("WMISELECT"))
            {
                Plugin.TraceInformation("Command: {0} not supported!", packet.CommandName);
                resp_msg = "Invalid Command : " + packet.CommandName;
                packetResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.CommandNotRecognized, resp_msg, GetBytes(resp_msg));
                
                return packetResponse;
            }
                        
            IList<WmiProxySelectReply> listSelectKeyvalues = new List<WmiProxySelectReply>();
            WmiProxySelectReply graphqlKeyValues = new WmiProxySelectReply();
            WmiSelectPayload payloadData = null;
            // ms receives the serialized reply, and ms1 holds the request payload.
            MemoryStream ms = new MemoryStream();
            MemoryStream ms1 = new MemoryStream();

            ms1.Write(packet.Message, 0, packet.Message.Length);
            ms1.Flush();
            DataContractSerializer dcs = new DataContractSerializer(typeof(WmiSelectPayload));
            // Writing leaves the position at the end of the stream. Without this rewind,
            // ReadObject would start at the end and fail.
            ms1.Position = 0;
            payloadData = (WmiSelectPayload)dcs.ReadObject(ms1);

            switch (packet.CommandName)
            {
                case "WMISELECTCITRIXROUNDTRIPTIME":
                {
                    // Stays -1 unless a valid id is parsed. GetIcaRTT returns -1 for any negative
                    // id without touching the registry.
                    int session_id = -1;

                    // Only a single "SessionId = n" clause is understood. For example, "SessionId
                    // = 2" splits into "SessionId " and " 2", which trim to give 2. "SessionId=2
                    // AND x=1" splits into three parts, so the id stays -1. The name match is
                    // case-sensitive.
                    string[] keyValuePairs = payloadData.WhereClause.Split('=');

                    if (keyValuePairs.Length == 2)
                    {
                        if (keyValuePairs[0].Trim().Equals("SessionId"))
                        {
                            try
                            {
                                // Non-numeric text is logged and leaves -1. An out-of-range number
                                // raises OverflowException, which is not caught here and becomes a
                                // Failure response in OnMessageReceived.
                                session_id = int.Parse(keyValuePairs[1].Trim());
                            }
                            catch (FormatException)
                            {
                                Plugin.TraceError($@"Fail to parse session id {keyValuePairs[1].Trim()}");
                            }
                        }
                    }
                    Plugin.TraceInformation($@"Session id: {session_id}");

                    Int32 rtt = GetIcaRTT(session_id);

                    // An unknown round-trip time of -1 still passes this test, so the reply
                    // carries -1 rather than an error. Only a registry value below -1 takes the
                    // else branch.
                    if (rtt >= -1)
                    {
                        // store RTT in the graphqlKeyValues
                        graphqlKeyValues.Result.TryAdd("RoundtripTime", rtt);

                        listSelectKeyvalues.Add(graphqlKeyValues);

                        // DataContractSerializer has to be told about non-primitive runtime types
                        // stored among the reply values. Primitives such as int, uint and ulong
                        // are known to it without being listed.
                        List<Type> knownTypes = new List<Type>();
                        knownTypes.Add(typeof(string[]));
                        knownTypes.Add(typeof(ushort[]));
                        IEnumerable<Type> types = knownTypes;
                        var serializer = new DataContractSerializer(typeof(List<WmiProxySelectReply>), types);
                        serializer.WriteObject(ms, listSelectKeyvalues);
                        resp_msg = "Success";
                        packetResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, resp_msg, ms.ToArray());
                    }
                    else
                    {
                        resp_msg = "Invalid Command : " + packet.CommandName;
                        packetResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.CommandNotRecognized, resp_msg, GetBytes(resp_msg));
                    }


                    break;
                }


                case "WMISELECTWIN32COMPUTERSYSTEM":
                {
                    uint num_of_cpus = CpuWorker.GetNumberOfCpus();
                    ulong mem_in_Bytes = MemoryWorker.GetTotalMemoryinBytes();
                    Plugin.TraceEntry($@"Get number of CPUs: {num_of_cpus}, total memory in Byte: {mem_in_Bytes}");

                    // store data in the graphqlKeyValues
                    graphqlKeyValues.Result.TryAdd("NumberOfLogicalProcessors", num_of_cpus);
                    graphqlKeyValues.Result.TryAdd("TotalPhysicalMemory", mem_in_Bytes);

                    listSelectKeyvalues.Add(graphqlKeyValues);

                    List<Type> knownTypes = new List<Type>();
                    // result values must be the same type provided by WMI query. 
                    knownTypes.Add(typeof(string[]));
                    knownTypes.Add(typeof(uint[]));
                    knownTypes.Add(typeof(ulong[]));
                    IEnumerable<Type> types = knownTypes;
                    var serializer = new DataContractSerializer(typeof(List<WmiProxySelectReply>), types);
                    serializer.WriteObject(ms, listSelectKeyvalues);
                    resp_msg = "Success";
                    packetResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, resp_msg, ms.ToArray());
                    
                    break;
                }

                case "WMISELECTWIN32LOGICALDISK":
                {
                    ulong disk_space_in_Bytes = DiskWorker.GetDiskSpaceInBytes();
                    Plugin.TraceEntry($@"Get disk space in bytes: {disk_space_in_Bytes}");

                    // store data in the graphqlKeyValues
                    graphqlKeyValues.Result.TryAdd("Size", disk_space_in_Bytes);

                    listSelectKeyvalues.Add(graphqlKeyValues);

                    List<Type> knownTypes = new List<Type>();
                    // result values must be the same type provided by WMI query. 
                    knownTypes.Add(typeof(string[]));
                    knownTypes.Add(typeof(ulong[]));
                    IEnumerable<Type> types = knownTypes;
                    var serializer = new DataContractSerializer(typeof(List<WmiProxySelectReply>), types);
                    serializer.WriteObject(ms, listSelectKeyvalues);
                    resp_msg = "Success";
                    packetResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.Success, resp_msg, ms.ToArray());

                    break;
                }

                // Reached by names that carry the WMISELECT prefix but match no case exactly, for
                // example "WMISELECTFOO".
                default:
                {
                    resp_msg = "Invalid Command : " + packet.CommandName;
                    packetResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.CommandNotRecognized, resp_msg, GetBytes(resp_msg));
                    break;
                }
            }

            // Every branch above assigns packetResponse, so it is never null here.
            Plugin.TraceInformation($@"response packet: {packetResponse.ToString()}");

            Plugin.TraceExit("Handling of wmi select command " + packet.CommandName + " is complete");
            return packetResponse;
        }

        /// <summary>
        /// Reads the IcaRTT value from the session's Connection key under the local machine hive,
        /// passing -1 as the fallback when the value is absent. Returns -1 when the id is negative
        /// or the key does not exist.
        /// </summary>
        private static int GetIcaRTT(int SessionId)
        {
            int rtt = -1;

            if (SessionId < 0)
            {
                return -1;
            }

            IRegistry registry = new Registry();
            IRegistryKey ica_Connection = null;

            try
            {
                // For session 2 this opens Software\Obrotro\Ica\Session\2\Connection under the
                // local machine hive.
                ica_Connection = registry.LocalMachine.OpenSubkey($@"Software\Obrotro\Ica\Session\{SessionId}\Connection");
                if (default != ica_Connection)
                {
                    // The object is cast directly to int. A stored value of another type throws
                    // InvalidCastException, which propagates to OnMessageReceived and becomes a
                    // Failure response.
                    rtt = (int)ica_Connection.GetValue("IcaRTT", -1);
                }
                else
                {
                    Plugin.TraceInformation("IcaRTT not found");
                }
            }
            finally
            {
                // Runs even when the cast throws, so the opened key is always closed.
                if (default != ica_Connection)
                {
                    ica_Connection.Close();
                }
            }

            Plugin.TraceInformation($@"WmiProxy.getIcaRTT: {rtt} ms");
            return rtt;
        }

        private static byte[] GetBytes(string str)
        {
            // UTF-16 little-endian uses two bytes per character here, so "Success" would become 14
            // bytes. Receivers must decode message bytes with the same encoding.
            return Encoding.Unicode.GetBytes(str);
        }

        /// <summary>
        /// There are no resources to release. The virtual hook lets a derived class add cleanup for
        /// the disposing case.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
            }
        }
    }
}
