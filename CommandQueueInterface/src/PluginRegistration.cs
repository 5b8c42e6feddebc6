using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Obrotro.Fenvavel.CommandQueueInterface
{
    /// <summary>
    /// What one plug-in has registered, and the agent's side of its connection. All plug-ins run
    /// in the agent's process and share the static CommandQueue and SessionNotifications, so each
    /// plug-in's handlers are kept apart under its assembly name: one plug-in's registration never
    /// replaces another's, and broker messages and synchronous calls reach only their target.
    /// </summary>
    internal sealed class PluginRegistration
    {
        private static readonly ConcurrentDictionary<string, PluginRegistration> s_Plugins =
            new ConcurrentDictionary<string, PluginRegistration>(StringComparer.OrdinalIgnoreCase);

        internal readonly string AssemblyName;

        internal ProcessSynchronousMessageDelegate SynchronousMessageDelegate;
        internal MessageFromBrokerEventHandler MessageFromBroker;
        internal AppKilledEventHandler AppKilled;
        internal AppLaunchEventHandler AppLaunch;
        internal ConnectEventHandler Connect;
        internal DisconnectEventHandler Disconnect;
        internal ReconnectEventHandler Reconnect;
        internal LogonCompleteEventHandler LogonComplete;
        internal LogonEventHandler Logon;
        internal PrepareSessionEventHandler PrepareSession;
        internal PreLogoffEventHandler PreLogoff;
        internal TerminateEventHandler Terminate;

        /// <summary>
        /// Set by the agent when it loads the plug-in; null while the plug-in has no command queue.
        /// </summary>
        internal PluginToBrokerCommandQueue OutgoingQueue;

        internal bool ReceivesNotifications = true;

        private PluginRegistration(string assemblyName)
        {
            AssemblyName = assemblyName;
        }

        internal static PluginRegistration Of(Assembly assembly)
        {
            string name = assembly.GetName().Name;
            return s_Plugins.GetOrAdd(name, n => new PluginRegistration(n));
        }

        internal static void Remove(Assembly assembly)
        {
            PluginRegistration removed;
            s_Plugins.TryRemove(assembly.GetName().Name, out removed);
        }

        /// <summary>
        /// The plug-ins that take session notifications.
        /// </summary>
        internal static IList<PluginRegistration> Receivers
        {
            get { return s_Plugins.Values.Where(r => r.ReceivesNotifications).ToList(); }
        }
    }
}
