using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Networking.WebSocket.Tracing
{
    /// <summary>
    /// The library's trace modules: Log.Hub, Log.Rpc, Log.Core and Log.Datagram trace in every
    /// build, Log.RpcDebug only in debug builds.
    /// </summary>
    internal static class Log
    {
        [TraceModule("Hub")] public class HubInstaller : TraceModuleInstaller { }
        public class Hub : TraceModule<HubInstaller> { }

        [TraceModule("Rpc")] public class RpcInstaller : TraceModuleInstaller { }
        public class Rpc : TraceModule<RpcInstaller> { }

        [TraceModule("Core")] public class CoreInstaller : TraceModuleInstaller { }
        public class Core : TraceModule<CoreInstaller> { }

        [TraceModule("Datagram")] public class DatagramInstaller : TraceModuleInstaller { }
        public class Datagram : TraceModule<DatagramInstaller> { }

        [TraceModule("RpcDebug")] public class RpcDebugInstaller : DebugTraceModuleInstaller { }
        public class RpcDebug : DebugTraceModule<RpcDebugInstaller> { }
    }
}
