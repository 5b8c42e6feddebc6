/*
 * Exposes Wake-on-LAN as a synchronous command of the broker agent's command queue. StartPlugin
 * registers OnSynchronousMessageReceived with CommandQueue and creates the WakeOnLanServer, which
 * StopPlugin disposes. Each message in a batch is answered by ProcessSynchronousMessage, which
 * passes the message payload to WakeMachine and turns the outcome into a status and error text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.CommandQueueInterface;

namespace Obrotro.Fenvavel.WakeOnLanPlugin
{
    public class VdaPlugin
    {
        /// <summary>
        /// Static, so it is shared by every VdaPlugin instance; it is null before StartPlugin and
        /// after StopPlugin.
        /// </summary>
        private static WakeOnLanServer s_wakeOnLan;

        public void StartPlugin()
        {
            Log.Plugin.TraceEntry("StartPlugin: Entry");

            ProcessSynchronousMessageDelegate processSynchronousMessageDelegate = OnSynchronousMessageReceived;
            CommandQueue.RegisterProcessSynchronousMessageDelegate(processSynchronousMessageDelegate);
            
            s_wakeOnLan = new WakeOnLanServer();

            Log.Plugin.TraceExit("StartPlugin: Exit");
        }

        public void StopPlugin()
        {
            Log.Plugin.TraceEntry("StopPlugin: Entry");

            // The null-conditional call lets StopPlugin run before StartPlugin, or twice, without
            // throwing.
            s_wakeOnLan?.Dispose();
            s_wakeOnLan = null;

            Log.Plugin.TraceExit("StopPlugin: Exit");
        }

        private static PluginSynchronousMessageResponseList OnSynchronousMessageReceived(PluginSynchronousMessageList messageList)
        {
            Log.Plugin.TraceEntry("OnSynchronousMessageReceived: Entry");

            PluginSynchronousMessageResponseList responseList = new() { ResponseList = new List<PluginSynchronousMessageResponse>() };
            // One response is added per message in input order; an empty batch yields an empty
            // response list.
            messageList.MessageList.ForEach(msg => responseList.ResponseList.Add(ProcessSynchronousMessage(msg)));

            Log.Plugin.TraceExit("OnSynchronousMessageReceived: Exit");

            return responseList;
        }

        private static PluginSynchronousMessageResponse ProcessSynchronousMessage(PluginSynchronousMessage message)
        {
            Log.Plugin.TraceEntry("ProcessSynchronousMessage: Entry");

            // Defaults to Success with empty error text and an empty payload; the branches below
            // change only Status and ErrorMessage.
            PluginSynchronousMessageResponse response = new (PluginSynchronousMessageSuccessStatus.Success, "", new byte[0]);

            // The match is ordinal and case-insensitive, so "wakeonlan" also matches.
            if (String.Equals(message.CommandName, "WakeOnLan", StringComparison.OrdinalIgnoreCase))
            {
                Log.Plugin.TraceInformation("ProcessSynchronousMessage: {0}", message.CommandName);
                try
                {
                    s_wakeOnLan.WakeMachine(message.Message);
                    response.Status = PluginSynchronousMessageSuccessStatus.Success;
                }
                catch (ArgumentException ex)
                {
                    // WakeMachine throws this for a payload that is null or not six bytes long.
                    response.Status = PluginSynchronousMessageSuccessStatus.Error;
                    response.ErrorMessage = ex.Message;
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    Log.Plugin.TraceError("Socket exception: " + ex.Message);
                    // Socket failures are logged and reported as FatalError, unlike payload
                    // errors, which are reported as Error.
                    response.Status = PluginSynchronousMessageSuccessStatus.FatalError;
                    response.ErrorMessage = ex.Message;
                }
            }
            else
            {
                Log.Plugin.TraceError("ProcessSynchronousMessage: Invalid Command: {0}", message.CommandName);
                response.Status = PluginSynchronousMessageSuccessStatus.Error;
                // For a command named Ping this reads "Invalid Command [Ping]."
                response.ErrorMessage = string.Format(CultureInfo.InvariantCulture,
                    "Invalid Command [{0}].", message.CommandName);
            }

            Log.Plugin.TraceExit("ProcessSynchronousMessage: Exit");

            return response;
        }
    }
}
