/*
 * Installer with no logic of its own; its TraceModule attribute supplies the module name and GUID.
 */
using System.Configuration.Install;

namespace Obrotro.Diagnostics.Tracing
{
    [TraceModule("Diagnostics.Tracing.InMemory", "d69f5129-ac3b-5800-fbf9-570be5f6f5cd")]
    internal class InMemoryTraceModuleInstaller : TraceModuleInstaller
    {
        public InMemoryTraceModuleInstaller()
        {
        }
    }
}
