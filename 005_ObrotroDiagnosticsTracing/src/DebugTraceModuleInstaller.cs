/*
 * Serves as a base installer for debug trace modules. Its constructors create a DebugTraceModule
 * from a name, from a name and GUID, or from the TraceModuleAttribute on the concrete installer
 * type, and all of its install and uninstall methods do nothing.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Globalization;

namespace Obrotro.Diagnostics.Tracing
{
    [CLSCompliant(false)]
    public class DebugTraceModuleInstaller : Installer
    {
        private readonly DebugTraceModule m_traceModule;

        public DebugTraceModuleInstaller(string moduleName)
        {
            m_traceModule = new DebugTraceModule(moduleName);
        }

        public DebugTraceModuleInstaller(string moduleName, string moduleGuid)
        {
            m_traceModule = new DebugTraceModule(moduleName, moduleGuid);
        }

        public DebugTraceModuleInstaller()
        {
            Type installerType = GetType();

            // inherit is false, so the attribute must sit on the concrete subclass itself; an
            // attribute on a base class is not found.
            object[] attributes = installerType.GetCustomAttributes(typeof(TraceModuleAttribute), false);

            if (attributes == null || attributes.Length == 0)
            {
                // Without the attribute, the base type itself or a development environment returns
                // early and leaves m_traceModule null; any other subclass throws.
                if (installerType == typeof(DebugTraceModuleInstaller) || DebuggerSupport.IsDevEnv)
                {
                    return;
                }
                else
                {
                    throw new InvalidOperationException(
                        string.Format(CultureInfo.InvariantCulture,
                            "Trace module installer type: {0} should be marked with [TraceModuleAttribute(...)]",
                                installerType.FullName));
                }
            }

            m_traceModule = new DebugTraceModule(installerType);
        }

        public virtual void Install()
        {
            // NO-OP
        }

        public virtual void Uninstall()
        {
            // NO-OP
        }

        /// <summary>
        /// Does not call base.Install, so the base Installer logic is skipped.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            // NO-OP
        }

        public override void Uninstall(IDictionary savedState)
        {
            // NO-OP
        }
    }
}
