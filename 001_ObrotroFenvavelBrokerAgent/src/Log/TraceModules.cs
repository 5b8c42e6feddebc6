/*
 * Declares the agent's named trace channels: eleven ordinary modules and six debug modules. Each
 * is a pair: an installer class whose TraceModule attribute carries the module name, and an empty
 * module class that is generic over that installer. Other code writes through the module class
 * itself, as Log.Plugin and Log.BrokerAgent do in PluginProxy and in the CDE event writer. A new
 * channel needs both classes, and its attribute string must differ from every other module's.
 */
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Fenvavel.BrokerAgent.Log
{
    // The agent's trace modules: each is a TraceModule<TInstaller> whose installer names the module.

    [TraceModule("BrokerAgent")]
    public class BrokerAgentInstaller : TraceModuleInstaller { }
    /// <summary>
    /// The CDE event writer sends every event line, and its free-text Trace output, through this
    /// module.
    /// </summary>
    public class BrokerAgent : TraceModule<BrokerAgentInstaller> { }

    [TraceModule("LoadBalancing")]
    public class LoadBalancingInstaller : TraceModuleInstaller { }
    public class LoadBalancing : TraceModule<LoadBalancingInstaller> { }

    [TraceModule("Plugin")]
    public class PluginInstaller : TraceModuleInstaller { }
    /// <summary>
    /// PluginProxy logs to this module when it loads a plug-in, when one starts or fails to start,
    /// and when it drops a message for a plug-in without command queues.
    /// </summary>
    public class Plugin : TraceModule<PluginInstaller> { }

    [TraceModule("CBP")]
    public class CBPInstaller : TraceModuleInstaller { }
    public class CBP : TraceModule<CBPInstaller> { }

    [TraceModule("Registry")]
    public class RegistryInstaller : TraceModuleInstaller { }
    public class Registry : TraceModule<RegistryInstaller> { }

    [TraceModule("SessionParameters")]
    public class SessionParametersInstaller : TraceModuleInstaller { }
    public class SessionParameters : TraceModule<SessionParametersInstaller> { }

    [TraceModule("PerfCounter")]
    public class PerfCounterInstaller : TraceModuleInstaller { }
    public class PerfCounter : TraceModule<PerfCounterInstaller> { }

    [TraceModule("MonitorManager")]
    public class MonitorManagerInstaller : TraceModuleInstaller { }
    public class MonitorManager : TraceModule<MonitorManagerInstaller> { }

    [TraceModule("SessionMonitoring")]
    public class SessionMonitoringInstaller : TraceModuleInstaller { }
    public class SessionMonitoring : TraceModule<SessionMonitoringInstaller> { }

    [TraceModule("ShortcutEnumerator")]
    public class ShortcutEnumeratorInstaller : TraceModuleInstaller { }
    public class ShortcutEnumerator : TraceModule<ShortcutEnumeratorInstaller> { }

    [TraceModule("LaunchStore")]
    public class LaunchStoreInstaller : TraceModuleInstaller { }
    public class LaunchStore : TraceModule<LaunchStoreInstaller> { }

    /// <summary>
    /// Debug modules use DebugTraceModuleInstaller and DebugTraceModule in place of the ordinary
    /// bases. Each debug name is an ordinary module's name plus a Debug suffix, and five ordinary
    /// modules have no debug partner.
    /// </summary>
    [TraceModule("BrokerAgentDebug")]
    public class BrokerAgentDebugInstaller : DebugTraceModuleInstaller { }
    public class BrokerAgentDebug : DebugTraceModule<BrokerAgentDebugInstaller> { }

    [TraceModule("RegistryDebug")]
    public class RegistryDebugInstaller : DebugTraceModuleInstaller { }
    public class RegistryDebug : DebugTraceModule<RegistryDebugInstaller> { }

    [TraceModule("PerfCounterDebug")]
    public class PerfCounterDebugInstaller : DebugTraceModuleInstaller { }
    public class PerfCounterDebug : DebugTraceModule<PerfCounterDebugInstaller> { }

    [TraceModule("ShortcutEnumeratorDebug")]
    public class ShortcutEnumeratorDebugInstaller : DebugTraceModuleInstaller { }
    public class ShortcutEnumeratorDebug : DebugTraceModule<ShortcutEnumeratorDebugInstaller> { }

    [TraceModule("PluginDebug")]
    public class PluginDebugInstaller : DebugTraceModuleInstaller { }
    public class PluginDebug : DebugTraceModule<PluginDebugInstaller> { }

    [TraceModule("CBPDebug")]
    public class CBPDebugInstaller : DebugTraceModuleInstaller { }
    public class CBPDebug : DebugTraceModule<CBPDebugInstaller> { }
}
