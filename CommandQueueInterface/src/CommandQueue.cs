using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Obrotro.Fenvavel.CommandQueueInterface
{
    /// <summary>
    /// The command queue as a plug-in sees it: it registers its synchronous handler and its
    /// handlers for broker messages, and sends messages to the broker. Each call is recorded under
    /// the calling plug-in's assembly (see PluginRegistration). The agent side (the plug-in proxy)
    /// connects a loaded plug-in to the outgoing queue and delivers messages and calls to it.
    /// </summary>
    public static class CommandQueue
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterProcessSynchronousMessageDelegate(ProcessSynchronousMessageDelegate processSynchronousMessageDelegate)
        {
            PluginRegistration.Of(Assembly.GetCallingAssembly()).SynchronousMessageDelegate = processSynchronousMessageDelegate;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterMessageFromBrokerEventHandler(MessageFromBrokerEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.MessageFromBroker += handler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DeRegisterMessageFromBrokerEventHandler(MessageFromBrokerEventHandler handler)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            lock (r) r.MessageFromBroker -= handler;
        }

        /// <summary>
        /// Queues a message for the broker under the calling plug-in's assembly name. A message
        /// sent while the agent stops its queue is dropped.
        /// </summary>
        /// <exception cref="InvalidOperationException">The plug-in has no command queue.</exception>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendMessageToBroker(PluginCommandQueueMessage message, bool urgent)
        {
            var r = PluginRegistration.Of(Assembly.GetCallingAssembly());
            PluginToBrokerCommandQueue queue = r.OutgoingQueue;
            if (queue == null)
            {
                throw new InvalidOperationException("Plugin " + r.AssemblyName + " has no command queue to the broker");
            }
            queue.QueueMessage(new PluginToBrokerCommandQueueEntry(r.AssemblyName, urgent, message));
        }

        /// <summary>
        /// Agent side: connects a loaded plug-in. outgoingQueue is null for a plug-in that has no
        /// command queue.
        /// </summary>
        public static void ConnectPlugin(Assembly plugin, PluginToBrokerCommandQueue outgoingQueue, bool receivesNotifications)
        {
            var r = PluginRegistration.Of(plugin);
            r.OutgoingQueue = outgoingQueue;
            r.ReceivesNotifications = receivesNotifications;
        }

        /// <summary>
        /// Agent side: drops everything the plug-in has registered.
        /// </summary>
        public static void DisconnectPlugin(Assembly plugin)
        {
            PluginRegistration.Remove(plugin);
        }

        /// <summary>
        /// Agent side: raises the plug-in's broker-message handlers on the caller's thread.
        /// </summary>
        public static void DeliverMessageToPlugin(Assembly plugin, PluginCommandQueueMessage message)
        {
            MessageFromBrokerEventHandler handler = PluginRegistration.Of(plugin).MessageFromBroker;
            if (handler != null)
            {
                handler(message);
            }
        }

        /// <summary>
        /// Agent side: runs the plug-in's synchronous handler on the caller's thread.
        /// </summary>
        /// <exception cref="InvalidOperationException">The plug-in has registered no handler.</exception>
        public static PluginSynchronousMessageResponseList CallPluginSynchronousMethod(Assembly plugin, PluginSynchronousMessageList messageList)
        {
            var r = PluginRegistration.Of(plugin);
            ProcessSynchronousMessageDelegate handler = r.SynchronousMessageDelegate;
            if (handler == null)
            {
                throw new InvalidOperationException("Plugin " + r.AssemblyName + " has not registered a synchronous message handler");
            }
            return handler(messageList);
        }
    }
}
