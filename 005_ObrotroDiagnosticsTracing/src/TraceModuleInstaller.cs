/*
 * Creates a TraceModule for an installer and uses it to install or uninstall a CtxTraceListener
 * provider. Each constructor builds the module from a name, from a name and GUID, or from the
 * class's TraceModuleAttribute. If that module's provider is disposable, it is disposed and a
 * second module is built, and a null provider on the module that is kept throws. Install and
 * Uninstall, whether called directly or through the Installer overrides, hand the listener a
 * logger chosen by CreateLogger.
 */
using System;
using System.Collections;
using System.Configuration.Install;

namespace Obrotro.Diagnostics.Tracing
{
    [CLSCompliant(false)]
    public class TraceModuleInstaller : Installer
    {
        private readonly TraceModule m_traceModule;

        public TraceModuleInstaller(string moduleName)
        {
            m_traceModule = new TraceModule(moduleName);

            // If the trace provider is disposable, dispose and re-create the same module again.
            if (m_traceModule.TraceProvider is IDisposable)
            {
                ((IDisposable)m_traceModule.TraceProvider).Dispose();

                // Create a new trace module 
                m_traceModule = new TraceModule(moduleName);
            }

            // Checked after the possible rebuild, so the exception reflects the module that is
            // actually kept.
            if (m_traceModule.TraceProvider == null)
            {
                throw new InvalidOperationException(
                    string.Format("Trace module for ModuleName: {0} couldn't load a provider.", moduleName));
            }
        }

        public TraceModuleInstaller(string moduleName, string moduleGuid)
        {
            m_traceModule = new TraceModule(moduleName, moduleGuid);

            // If the trace provider is disposable, dispose and re-create the same module again.
            if (m_traceModule.TraceProvider is IDisposable)
            {
                ((IDisposable)m_traceModule.TraceProvider).Dispose();

                // Create a new trace module 
                m_traceModule = new TraceModule(moduleName, moduleGuid);
            }

            if (m_traceModule.TraceProvider == null)
            {
                throw new InvalidOperationException(
                    string.Format("Trace module for ModuleName: {0}, ModuleGuid: {1} couldn't load a provider.",
                                    moduleName, moduleGuid));
            }
        }

        public TraceModuleInstaller()
        {
            Type installerType = GetType();

            object[] attributes = installerType.GetCustomAttributes(typeof(TraceModuleAttribute), false);

            // Follows the same attribute rule as DebugTraceModuleInstaller: without the attribute,
            // the base type or a development environment returns early with m_traceModule null,
            // and any other subclass throws.
            if (attributes == null || attributes.Length == 0)
            {
                if (installerType == typeof(TraceModuleInstaller) || DebuggerSupport.IsDevEnv)
                {
                    return;
                }
                else
                {
                    throw new InvalidOperationException(
                        string.Format("Trace module installer type: {0} should be marked with [TraceModuleAttribute(...)]",
                                installerType.FullName));
                }
            }

            m_traceModule = new TraceModule(installerType);

            // If the trace provider is disposable, dispose and re-create the same module again.
            if (m_traceModule.TraceProvider is IDisposable)
            {
                ((IDisposable)m_traceModule.TraceProvider).Dispose();

                // Create a new trace module 
                m_traceModule = new TraceModule(installerType);
            }

            if (m_traceModule.TraceProvider == null)
            {
                throw new InvalidOperationException(
                    string.Format("Trace module for type: {0} couldn't load a provider.", installerType.FullName));
            }
        }

        public virtual void Install()
        {
            // Only a CtxTraceListener registers or removes anything; for other providers
            // install and uninstall do nothing.
            CtxTraceListener? listener = m_traceModule.TraceProvider as CtxTraceListener;

            // Any other provider type makes this a no-op.
            if (listener != null)
            {
                listener.Install(CreateLogger());
            }
        }

        public virtual void Uninstall()
        {
            CtxTraceListener? listener = m_traceModule.TraceProvider as CtxTraceListener;

            if (listener != null)
            {
                listener.Uninstall(CreateLogger());
            }
        }

        /// <summary>
        /// The base Installer work runs first and the listener install second, so an exception from
        /// base.Install skips the listener step.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            Install();
        }

        /// <summary>
        /// Mirrors Install: the base uninstall runs before the listener is removed.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            Uninstall();
        }

        /// <summary>
        /// When Context is null, output goes to a ConsoleLogger; otherwise a ContextLogger wraps
        /// the installer Context.
        /// </summary>
        private IInstallerLogger CreateLogger()
        {
            if (Context == null)
            {
                return new ConsoleLogger();
            }
            else
            {
                return new ContextLogger(Context);
            }
        }
    }
}
