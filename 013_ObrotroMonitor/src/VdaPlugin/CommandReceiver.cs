/*
 * Sends named string commands to the broker command queue and answers the broker's synchronous
 * message lists. The concrete receiver logs each incoming message and returns a response list.
 */
using Obrotro.Fenvavel.CommandQueueInterface;
using FenvavelTrace = Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Monitor.VdaPlugin.VdaCommands;

namespace Obrotro.Monitor.VdaPlugin
{
    public abstract class CommandReceiver : IVdaPayloadSender
    {
        public abstract PluginSynchronousMessageResponseList OnSynchronousCommand(PluginSynchronousMessageList messageList);

        public void SendCommand(string commandName, string payload, bool urgent = false)
        {
            // A null payload fails at GetType before anything is sent.
            FenvavelTrace.Plugin.TraceInformation("{0} sending {1} payload : {2}", this.GetType().Name, payload.GetType().Name, payload);
            // The urgent flag is passed unchanged to the command queue send.
            CommandQueue.SendMessageToBroker(new PluginCommandQueueMessage(commandName, payload), urgent);
        }
    }

    public class VdaCommandReceiver : CommandReceiver
    {
        public override PluginSynchronousMessageResponseList OnSynchronousCommand(PluginSynchronousMessageList messageList)
        {
            var response = new PluginSynchronousMessageResponseList();

            foreach (var message in messageList.MessageList)
            {
                FenvavelTrace.Plugin.TraceInformation("Received Message:  [CommandName=" + message.CommandName + ", Message=" + message.Message + "]");

                switch (message.CommandName)
                {
                    case "CollectHotfixInformation":
                        break;
                }
            }

            // No entries are added in the loop above, so the response list comes back empty.
            return response;
        }
    }
}
