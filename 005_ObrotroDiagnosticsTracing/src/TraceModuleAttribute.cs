/*
 * Marks an installer class with the module name and optional GUID that the parameterless installer
 * constructors look for; AllowMultiple is false, so a class can carry only one.
 */
using System;

namespace Obrotro.Diagnostics.Tracing
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class TraceModuleAttribute : Attribute
    {
        public string ModuleName { get; private set; }

        public string? ModuleGuid { get; private set; }

        public TraceModuleAttribute(string moduleName, string? moduleGuid = null)
        {
            ModuleName = moduleName;
            ModuleGuid = moduleGuid;
        }
    }
}
