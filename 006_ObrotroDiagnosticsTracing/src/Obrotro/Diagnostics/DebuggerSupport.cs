using System.Threading;
using System.Diagnostics;
using System.Configuration.Install;
using System.Configuration;
using System.Linq;
using System;
using System.Reflection;
using System.IO;
using System.Globalization;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Diagnostics
{
    /// <summary>
    /// Debugger stepping skips this class because of DebuggerNonUserCode, so a wait loop here is
    /// not stopped in when a debugger attaches.
    /// </summary>
    [DebuggerNonUserCode]
    public static class DebuggerSupport
    {

        #region Private Fields

        // kept in mind to support multi scenarios
        private static string s_subkeyName;

        private static string s_regBasePath = Constants.ObrotroDiagnosticsKey;

        #endregion

        #region Public Static Properties

        /// <summary>
        /// Gets a value that indicates whether the current host is a development host.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the current host is a development host; otherwise, <c>false</c>.
        /// </value>
        public static bool IsDevEnv
        {
            // This compares only the current process name, ignoring case.
            get { return Process.GetCurrentProcess().ProcessName.Equals("devenv", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Gets or sets the reg base path.
        /// <para>DebuggerSupport.RegBasePath = @"SOFTWARE\Obrotro\Diagnostics";</para>
        /// </summary>
        /// <value>
        /// The reg base path.
        /// </value>
        public static string RegBasePath
        {
            get { return s_regBasePath; }
            // Assigning null restores the default key rather than storing null.
            set { s_regBasePath = value ?? Constants.ObrotroDiagnosticsKey; }
        }

        /// <summary>
        /// Gets or sets the name of subkey in Obrotro.Diagnostics subtree if you like to create group policy sections, likes to create feature branches.
        /// For example, @"Software\Policies\Obrotro\Diagnostics\SubKeyNameSpace"
        /// </summary>
        /// <value>
        /// The name of the subkey.
        /// </value>
        public static string SubkeyName
        {
            get
            {
                if (s_subkeyName == null)
                {
                    // The subkey name is computed lazily from the module file name without its
                    // extension. It falls back to the calling assembly when there is no entry
                    // assembly. Assigning null makes the next get compute it again.
                    s_subkeyName = System.IO.Path.GetFileNameWithoutExtension((Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).ManifestModule.ScopeName);
                }

                return s_subkeyName;
            }

            set { s_subkeyName = value; }
        }

        #endregion

        #region Public Static Methods

        /// <summary>
        /// Consoles the wait for debugger attached.
        /// </summary>
        public static void ConsoleWaitForDebuggerAttached()
        {
            ConsoleWaitForDebuggerAttached(false);
        }

        /// <summary>
        /// Consoles the wait for debugger attached.
        /// </summary>
        /// <param name="force">if set to <c>true</c> [force].</param>
        public static void ConsoleWaitForDebuggerAttached(bool force)
        {
            ConsoleWaitForDebuggerAttached(force, false);
        }

        /// <summary>
        /// Consoles the wait for debugger attached.
        /// </summary>
        /// <param name="force">if set to <c>true</c> [force].</param>
        /// <param name="keepListener">if set to <c>true</c> [keep listener].</param>
        public static void ConsoleWaitForDebuggerAttached(bool force, bool keepListener)
        {
            // -1 tells RestoreConsoleListener that there is nothing to remove.
            int traceListenerIndex = -1;
            string currentProviderType = TraceProviderFactory.ProviderType;
            try
            {
                // The provider type is switched only for the wait. The finally block restores it
                // even when the wait throws.
                TraceProviderFactory.ProviderType = typeof (ConsoleProvider).Name;

                traceListenerIndex = AddConsoleListener();
                if (keepListener)
                {
                    // Dropping the index leaves the added console listener in Trace.Listeners
                    // after the wait.
                    traceListenerIndex = -1;
                }
                WaitForDebuggerAttached(force);
            }
            finally
            {
                // Removal goes by position. Listeners added or removed during the wait shift which
                // entry sits at that index.
                RestoreConsoleListener(traceListenerIndex);
                TraceProviderFactory.ProviderType = currentProviderType;
            }
        }

        /// <summary>
        /// Waits for debugger attached.
        /// </summary>
        public static void WaitForDebuggerAttached()
        {
            WaitForDebuggerAttached(false);
        }

        /// <summary>
        /// Waits for debugger attached.
        /// </summary>
        /// <param name="force">if set to <c>true</c> [force].</param>
        public static void WaitForDebuggerAttached(bool force)
        {
            // If a debugger is already attached, nothing is traced and no setting is read.
            if (Debugger.IsAttached)
                return;

            // Settings keys carry the "DebuggerSupport." prefix. Only the text "True" enables the
            // wait, in any letter case.
            bool waitDebugger = force ||
                                string.Equals(bool.TrueString, ConfigurationManager.AppSettings["DebuggerSupport." + Constants.WaitForDebuggerOnStartupEnabled],
                                              StringComparison.OrdinalIgnoreCase);
            // A setting that is missing or not a number falls back to the default timeout. A
            // timeout of 0 or less means no wait at all, even with force.
            if (!int.TryParse(ConfigurationManager.AppSettings["DebuggerSupport." + Constants.WaitForDebuggerTimeoutSeconds], out var waitForDebuggerTimeoutSeconds))
                waitForDebuggerTimeoutSeconds = Constants.DefaultWaitForDebuggerTimeoutSeconds;
            int.TryParse(ConfigurationManager.AppSettings["DebuggerSupport." + Constants.WaitForDebuggerIntervalMillieconds], out var waitForDebuggerIntervalMillieconds);
            // A missing, zero or negative interval falls back to 1000 ms.
            if (waitForDebuggerIntervalMillieconds <= 0)
                waitForDebuggerIntervalMillieconds = Constants.DefaultWaitForDebuggerIntervalMillieconds;

            if (!waitDebugger)
                return;
            if (waitForDebuggerTimeoutSeconds <= 0)
                return;

            Trace.TraceInformation(string.Format(CultureInfo.InvariantCulture, "Waiting for debugger to attach before starting the Service (will timeout in {0} seconds)",
                        waitForDebuggerTimeoutSeconds));

            DateTime utcNow = DateTime.UtcNow;
            do
            {
                Thread.Sleep(waitForDebuggerIntervalMillieconds);
                // The timeout is checked only after each sleep, so the wait can run up to one
                // interval past it. With a timeout of 5 and an interval of 1000 ms, about five
                // sleeps pass before the warning is written.
                if ((DateTime.UtcNow - utcNow).TotalSeconds >= waitForDebuggerTimeoutSeconds)
                {
                    Trace.TraceWarning("Waiting for debugger to attach before starting the Service has timed out");
                    return;
                }
                // Re-reading appSettings on every pass lets someone edit the config file during
                // the wait. Turning the switch off, or setting the timeout to zero or less, ends
                // the wait on the next pass.
                ConfigurationManager.RefreshSection("appSettings");
                if (!(force || string.Equals(bool.TrueString, ConfigurationManager.AppSettings["DebuggerSupport." + Constants.WaitForDebuggerOnStartupEnabled],
                                             StringComparison.OrdinalIgnoreCase)))
                {
                    Trace.TraceInformation("Waiting for debugger to attach before starting the Service is no longer enabled");
                    return;
                }
                // The timeout is re-read on every pass but is still measured from the first start
                // time. Lowering it below the time already spent ends the wait at the next check.
                if (!int.TryParse(ConfigurationManager.AppSettings["DebuggerSupport." + Constants.WaitForDebuggerTimeoutSeconds], out waitForDebuggerTimeoutSeconds))
                    waitForDebuggerTimeoutSeconds = Constants.DefaultWaitForDebuggerTimeoutSeconds;
                if (waitForDebuggerTimeoutSeconds <= 0)
                {
                    Trace.TraceInformation("Waiting for debugger to attach before starting the Service is no longer enabled");
                    return;
                }

                // Console.KeyAvailable and ReadKey throw InvalidOperationException when there is
                // no console or input is redirected. That exception is ignored, so the wait goes
                // on until the timeout or until a debugger attaches.
                try
                {
                    // Escape is honoured only when force is set. Without force, pending keys are
                    // never read.
                    if (force && Console.KeyAvailable)
                    {
                        ConsoleKeyInfo pressedKey = Console.ReadKey(true);
                        if (pressedKey.Key == ConsoleKey.Escape)
                        {
                            Trace.TraceInformation("Waiting for debugger to attach was cancelled by [Escape] keystroke");
                            return;
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }
            while (!Debugger.IsAttached);

            Trace.TraceInformation("Debugger has been attached");

        }

        public static class Constants
        {
            public const string ObrotroDiagnosticsKey = "SOFTWARE\\Obrotro\\Diagnostics";
            public const string WaitForDebuggerOnStartupEnabled = "WaitForDebuggerOnStartupEnabled";
            public const string WaitForDebuggerTimeoutSeconds = "WaitForDebuggerTimeoutSeconds";
            public const string WaitForDebuggerIntervalMillieconds = "WaitForDebuggerIntervalMillieconds";
            public const int DefaultWaitForDebuggerTimeoutSeconds = 60;
            /// <summary>
            /// This is the fallback used when the configured interval is missing or not positive.
            /// </summary>
            public const int DefaultWaitForDebuggerIntervalMillieconds = 1000;
        }

        /// <summary>
        /// Adds the console listener.
        /// <para>takes place if listener type not currently present in the Trace.Listeners collection</para>
        /// </summary>
        /// <returns>the index of the added listener, otherwise -1</returns>
        public static int AddConsoleListener()
        {
            int traceListenerIndex = FindTraceListenerByType(typeof (ConsoleProvider));
            if (traceListenerIndex == -1)
            {
                return
                    Trace.Listeners.Add(ConsoleProvider.Create("DebuggerSupport"));
            }

            // -1 also means a console listener was already present. The caller then removes
            // nothing.
            return -1;
        }

        /// <summary>
        /// Restores the console listener if exist.
        /// <para>takes place if index is valid</para>
        /// </summary>
        /// <param name="traceListenerIndex">Index of the trace listener.</param>
        /// <returns></returns>
        public static bool RestoreConsoleListener(int traceListenerIndex)
        {
            // An index out of range, including -1, is a no-op that returns false.
            if (traceListenerIndex < 0 || traceListenerIndex >= Trace.Listeners.Count)
                return false;

            Trace.Listeners.RemoveAt(traceListenerIndex);
            return true;
        }

        /// <summary>
        /// Finds the trace listener index.
        /// </summary>
        /// <param name="traceListenerType">Type of the trace listener.</param>
        /// <returns></returns>
        // ReSharper disable once PossibleUnintendedReferenceComparison
        private static int FindTraceListenerByType(Type traceListenerType)
        {
            for (int i = 0; i < Trace.Listeners.Count; i++)
            {
                // Only an exact type match counts. A listener derived from the given type is not
                // found.
                if (Trace.Listeners[i].GetType() == traceListenerType)
                    return i;
            }

            return -1;
        }

        #endregion
    }

}
