/*
 * Gives pipeline sinks a base that queues data containers on a multithreaded collection queue. It
 * also connects a command receiver to the broker command queue through static registration
 * helpers.
 */
using Obrotro.Fenvavel.CommandQueueInterface;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Pipeline;
using FenvavelTrace = Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Monitor.VdaPlugin
{
    // base class for managing pipeline sink with data stored in VdaDataContainer
    public abstract class AbstractVdaPlugin : MultithreadedCollectionQueue<IDataContainer>
    {
        public static void RegisterCommandReceiver(CommandReceiver commandReceiver)
        {
            // The command queue then calls the receiver's OnSynchronousCommand for each
            // synchronous message list.
            Fenvavel.CommandQueueInterface.CommandQueue.RegisterProcessSynchronousMessageDelegate(commandReceiver.OnSynchronousCommand);
            FenvavelTrace.Plugin.TraceInformation("Broker event handler registered");
        }

        public static void DeregisterCommandReceiver(CommandReceiver commandReceiver)
        {
            FenvavelTrace.Plugin.TraceInformation("Broker event handler unregistered");
        }
    }
}
