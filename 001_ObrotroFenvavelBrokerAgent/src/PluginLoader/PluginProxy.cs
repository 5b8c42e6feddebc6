using System;
using System.IO;
using System.Reflection;
using Obrotro.Fenvavel.BrokerAgent.Pal.Plugin;
using Obrotro.Fenvavel.CommandQueueInterface;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.PluginLoader
{
    /// <summary>
    /// The agent's handle on one plug-in: loads its assembly, creates its class through
    /// IActivatePlugin, starts and stops it, and passes broker messages and synchronous calls to
    /// it. A plug-in class has no base type or interface: it offers public StartPlugin() and
    /// StopPlugin() methods, which are called by name.
    /// </summary>
    public class PluginProxy : IDisposable
    {
        /// <summary>
        /// True when the agent runs in a simulated (non-normal) execution mode. Every plug-in is
        /// loaded into the agent's own process either way, so loading does not depend on it.
        /// </summary>
        private readonly bool m_SimulationMode;

        private Assembly m_PluginAssembly;
        private object m_Plugin;
        private bool m_Disposed;

        public PluginProxy(bool simulationMode)
        {
            m_SimulationMode = simulationMode;
        }

        public string PluginAssemblyName { get; set; }

        public string PluginAssemblyExtension { get; set; }

        public string PluginClassName { get; set; }

        public string PluginServiceTypeName { get; set; }

        public string PluginCapabilities { get; set; }

        public PluginToBrokerCommandQueue PluginOutgoingCommandQueue { get; set; }

        public bool PluginReceivesNotifications { get; set; }

        public bool PluginNeedsCommandQueues { get; set; }

        public bool PlugInFaulted { get; set; }

        /// <summary>
        /// True once the assembly is loaded and the plug-in object created.
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// Loads PluginAssemblyName (PluginAssemblyExtension, ".dll" when empty) from the given
        /// folder, checks that it holds PluginClassName, creates the plug-in object and connects it
        /// to the command queue.
        /// Strong-name signatures cannot be verified here: .NET on Linux has no API for it (and
        /// ignores strong names when loading). What can be checked is checked: the file exists and
        /// loads as an assembly, and that assembly holds the named class.
        /// </summary>
        /// <returns>false, with errorMessage set, when any check fails</returns>
        public bool LoadPluginAndVerifyStrongNameSignature(IActivatePlugin activatePlugin, string pluginAssembliesPath, ref string errorMessage)
        {
            string extension = string.IsNullOrEmpty(PluginAssemblyExtension) ? ".dll" : PluginAssemblyExtension;
            string assemblyPath = Path.Combine(pluginAssembliesPath, PluginAssemblyName + extension);
            Log.Plugin.TraceInformation("PluginProxy.LoadPluginAndVerifyStrongNameSignature: loading {0}, class {1}", assemblyPath, PluginClassName);
            if (!File.Exists(assemblyPath))
            {
                errorMessage = "Plugin assembly " + assemblyPath + " not found";
                return false;
            }
            try
            {
                m_PluginAssembly = Assembly.LoadFrom(assemblyPath);
            }
            catch (Exception e) when (e is BadImageFormatException || e is FileLoadException)
            {
                errorMessage = "Plugin assembly " + assemblyPath + " failed to load: " + e.Message;
                return false;
            }
            if (m_PluginAssembly.GetType(PluginClassName) == null)
            {
                errorMessage = "Plugin assembly " + assemblyPath + " holds no class " + PluginClassName;
                return false;
            }
            m_Plugin = activatePlugin.Activate(m_PluginAssembly, PluginClassName);
            CommandQueue.ConnectPlugin(m_PluginAssembly, PluginNeedsCommandQueues ? PluginOutgoingCommandQueue : null, PluginReceivesNotifications);
            Initialized = true;
            return true;
        }

        /// <summary>
        /// Runs the plug-in's StartPlugin on the calling (plug-in) thread. A failure marks the
        /// plug-in faulted instead of ending the thread with an unhandled exception.
        /// </summary>
        public void StartPlugin()
        {
            try
            {
                CallPluginMethod("StartPlugin");
                Log.Plugin.TraceInformation("PluginProxy.StartPlugin: {0} started", PluginAssemblyName);
            }
            catch (Exception e)
            {
                PlugInFaulted = true;
                Log.Plugin.TraceError("PluginProxy.StartPlugin: {0} failed to start: {1}", PluginAssemblyName, e);
            }
        }

        public void StopPlugin()
        {
            CallPluginMethod("StopPlugin");
        }

        /// <summary>
        /// Raises the plug-in's handlers for broker messages. A plug-in without command queues
        /// gets none.
        /// </summary>
        public void DeliverMessageToPlugin(PluginCommandQueueMessage message)
        {
            if (!PluginNeedsCommandQueues)
            {
                Log.Plugin.TraceError("PluginProxy.DeliverMessageToPlugin: {0} has no command queue, message {1} dropped", PluginAssemblyName, message.CommandName);
                return;
            }
            CommandQueue.DeliverMessageToPlugin(m_PluginAssembly, message);
        }

        public PluginSynchronousMessageResponseList CallPluginSynchronousMethod(PluginSynchronousMessageList messageList)
        {
            return CommandQueue.CallPluginSynchronousMethod(m_PluginAssembly, messageList);
        }

        public void Dispose()
        {
            if (m_Disposed)
            {
                return;
            }
            m_Disposed = true;
            (m_Plugin as IDisposable)?.Dispose();
            if (m_PluginAssembly != null)
            {
                CommandQueue.DisconnectPlugin(m_PluginAssembly);
            }
        }

        private void CallPluginMethod(string methodName)
        {
            if (m_Plugin == null)
            {
                throw new InvalidOperationException("Plugin " + PluginAssemblyName + " is not loaded");
            }
            MethodInfo method = m_Plugin.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (method == null)
            {
                throw new MissingMethodException(PluginClassName, methodName);
            }
            method.Invoke(m_Plugin, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}
