using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.IO;
using System.Globalization;
using Obrotro.Diagnostics.Tracing;
using System.Configuration;

namespace Obrotro.Diagnostics
{
    /// <summary>
    /// Provides debugger support functionality.
    /// </summary>
    [DebuggerNonUserCodeAttribute]
    public static class DebuggerSupport
    {
        /// <summary>
        /// Gets a value indicating whether the current managed process is executing within an instance of 
        /// devenv (the process name of the Visual Studio IDE).
        /// </summary>
        public static bool IsDevEnv
        {
            // The name is compared without case, so "DevEnv" or "DEVENV" also count.
            get { return Process.GetCurrentProcess().ProcessName.Equals("devenv", System.StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Gets the path prefix of the registry path from which settings are read.
        /// </summary>
        public static string RegBasePath
        {
            get { return s_regBasePath; }
            // A null assignment falls back to the default registry key, so the getter never
            // returns null.
            set { s_regBasePath = value ?? Constants.ObrotroDiagnosticsKey; }
        }

        /// <summary>
        /// Gets or sets the subkey name under RegBasePath where settings are persisted.
        /// </summary>
        public static string SubkeyName
        {
            get
            {
                // The name is taken from the entry assembly's manifest module on first read and
                // cached; an explicit set, including null, replaces it, and null makes the next
                // read derive it again.
                if (s_subkeyName == null) {
                    s_subkeyName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().ManifestModule.ScopeName);
                }
                return s_subkeyName;
            }
            set { s_subkeyName = value; }
        }

        /// <summary>
        /// Waits for a debugger to attach while tracing to the console.
        /// </summary>
        public static void ConsoleWaitForDebuggerAttached()
        {
            ConsoleWaitForDebuggerAttached(false);
        }

        /// <summary>
        /// Waits for a debugger to attach while tracing to the console.
        /// </summary>
        /// <param name="force">True to wait for a period even if the <c>DebuggerSupport.WaitForDebuggerOnStartupEnabled</c> setting is <c>false</c>.</param>
        public static void ConsoleWaitForDebuggerAttached(bool force)
        {
            ConsoleWaitForDebuggerAttached(force, false);
        }

        /// <summary>
        /// Waits for a debugger to attach while tracing to the console.
        /// </summary>
        /// <param name="force">True to wait for a period even if the <c>DebuggerSupport.WaitForDebuggerOnStartupEnabled</c> setting is <c>false</c>.</param>
        /// <param name="keepListener">True to keep the console listener registered upon exit of this method.</param>
        public static void ConsoleWaitForDebuggerAttached(bool force, bool keepListener)
        {
            // -1 means "nothing to remove"; RestoreConsoleListener ignores any index below zero.
            int listenerIndex = -1;
            string origProviderType = TraceProviderFactory.ProviderType;

            try
            {
                // The provider type is switched before the listener is added and put back in the
                // finally block, so traces made while waiting go to the console and later callers
                // see the original type.
                TraceProviderFactory.ProviderType = typeof(ConsoleProvider).Name;
                listenerIndex = AddConsoleListener();
                // Forgetting the index keeps the listener registered after the finally block runs,
                // because -1 is never removed.
                if (keepListener) {
                    listenerIndex = -1;
                }
                WaitForDebuggerAttached(force);
            }
            finally {
                // Removal is by index, so a listener added or removed by another thread meanwhile
                // can shift which entry this index points to.
                RestoreConsoleListener(listenerIndex);
                TraceProviderFactory.ProviderType = origProviderType;
            }
        }

        /// <summary>
        /// Waits for a debugger to attach (for a period of time based on app setting:<c>DebuggerSupport.WaitForDebuggerTimeoutSeconds</c>) 
        /// before allowing process to return (and subsequently start the service).<para>
        /// 
        /// A sleep occurs between checks to minimize polling activity. This start/stop of the service can still occur reasonably quickly.
        /// 
        /// </para>
        /// </summary>
        public static void WaitForDebuggerAttached()
        {
            WaitForDebuggerAttached(false);
        }

        /// <summary>
        /// Waits for a debugger to attach (for a period of time based on app setting:<c>DebuggerSupport.WaitForDebuggerTimeoutSeconds</c>) 
        /// before allowing process to return.<para>
        /// 
        /// A sleep occurs between checks to minimize polling activity. This start/stop of the service can still occur reasonably quickly.
        /// 
        /// </para>
        /// </summary>
        /// <param name="force">True to wait for a period even if the <c>DebuggerSupport.WaitForDebuggerOnStartupEnabled</c> setting is <c>false</c>.</param>
        public static void WaitForDebuggerAttached(bool force)
        {
            // An already attached debugger skips all configuration reads and tracing.
            if (Debugger.IsAttached) {
                return;
            }

            // The enabled setting must equal "True" ignoring case; a missing or different value
            // counts as off unless force is set.
            bool isTurnedOnInAppSettings = force
                || string.Equals(bool.TrueString, ConfigurationManager.AppSettings["DebuggerSupport.WaitForDebuggerOnStartupEnabled"], System.StringComparison.OrdinalIgnoreCase);

            int totalWaitSeconds;
            // A missing or unparsable value falls back to the default timeout.
            if (!int.TryParse(ConfigurationManager.AppSettings["DebuggerSupport.WaitForDebuggerTimeoutSeconds"], out totalWaitSeconds))
                totalWaitSeconds = Constants.DefaultWaitForDebuggerTimeoutSeconds;
            int waitIntervalMilliseconds;
            // A missing, unparsable, zero or negative interval is replaced by the default of 1000
            // ms further down.
            int.TryParse(ConfigurationManager.AppSettings["DebuggerSupport.WaitForDebuggerIntervalMillieconds"], out waitIntervalMilliseconds);

            if (!isTurnedOnInAppSettings) {
                return;
            }

            // The timeout applies even when force is set: a timeout of 0 or less means no wait
            // at all.
            if (totalWaitSeconds <= 0)
            { return; }

            if (waitIntervalMilliseconds <= 0)
            { waitIntervalMilliseconds = Constants.DefaultWaitForDebuggerIntervalMillieconds; }


            Trace.TraceInformation(string.Format(CultureInfo.InvariantCulture,
                "Waiting for debugger to attach before starting the Service (will timeout in {0} seconds)", totalWaitSeconds));
            // Elapsed time is measured in UTC so clock changes for local time do not shorten or
            // stretch the wait.
            var startTime = System.DateTime.UtcNow;
            // The first check comes only after one full sleep, so the wait always lasts at least
            // one interval; with a 60 s timeout and 1000 ms interval the loop runs about 60 times.
            do {
                Thread.Sleep(waitIntervalMilliseconds);
                // The timeout is compared against the value reread on each pass, so lowering it in
                // the file can end the wait early.
                if ((System.DateTime.UtcNow - startTime).TotalSeconds >= totalWaitSeconds)
                {
                    Trace.TraceWarning("Waiting for debugger to attach before starting the Service has timed out");
                    return;
                }

                // Check for changes to the options in the configuration file
                ConfigurationManager.RefreshSection("appSettings");
                isTurnedOnInAppSettings = force
                    || string.Equals(bool.TrueString, ConfigurationManager.AppSettings["DebuggerSupport.WaitForDebuggerOnStartupEnabled"], System.StringComparison.OrdinalIgnoreCase);
                if (!isTurnedOnInAppSettings)
                {
                    Trace.TraceInformation("Waiting for debugger to attach before starting the Service is no longer enabled");
                    return;
                }
                if (!int.TryParse(ConfigurationManager.AppSettings["DebuggerSupport.WaitForDebuggerTimeoutSeconds"], out totalWaitSeconds))
                    totalWaitSeconds = Constants.DefaultWaitForDebuggerTimeoutSeconds;
                if (totalWaitSeconds <= 0) {
                    Trace.TraceInformation("Waiting for debugger to attach before starting the Service is no longer enabled");
                    return;
                }
                // Console input is checked only when forced; InvalidOperationException is
                // swallowed for processes with no console or with redirected input.
                try
                {
                    if (force && System.Console.KeyAvailable) {
                        if (System.Console.ReadKey(true).Key == System.ConsoleKey.Escape) {
                            Trace.TraceInformation("Waiting for debugger to attach was cancelled by [Escape] keystroke");
                            return;
                        }
                    }
                }
                catch (System.InvalidOperationException) {
                }
            }
            while (!Debugger.IsAttached);

            Trace.TraceInformation("Debugger has been attached");
        }

        private static string s_regBasePath = Constants.ObrotroDiagnosticsKey;

        public static class Constants
        {
            public const string ObrotroDiagnosticsKey = @"SOFTWARE\Obrotro\Diagnostics";

            public const string WaitForDebuggerOnStartupEnabled = "WaitForDebuggerOnStartupEnabled";
            public const string WaitForDebuggerTimeoutSeconds = "WaitForDebuggerTimeoutSeconds";
            public const string WaitForDebuggerIntervalMillieconds = "WaitForDebuggerIntervalMillieconds";

            public const int DefaultWaitForDebuggerTimeoutSeconds = 60;
            public const int DefaultWaitForDebuggerIntervalMillieconds = 1000;
        }

        /// <summary>
        /// Adds an console trace listener to the collection of trace listeners.
        /// </summary>
        /// <returns>The index of the added trace listener. This index can be used to remove the listener from the collection using RestoreConsoleListener().</returns>
        public static int AddConsoleListener()
        {
            if (FindTraceListenerByType(typeof(ConsoleProvider)) == -1)
            {
                // The listener is added only if no listener of exactly ConsoleProvider type is
                // present; otherwise -1 is returned so the caller removes nothing.
                return Trace.Listeners.Add(ConsoleProvider.Create("DebuggerSupport"));
            }
            return -1;
        }

        /// <summary>
        /// Removes a console trace listener from the collection of trace listeners.
        /// </summary>
        /// <param name="traceListenerIndex">The index of the trace listener to remove.</param>
        /// <returns><c>true</c> if the listener was removed. <c>false</c>, otherwise.</returns>
        public static bool RestoreConsoleListener(int traceListenerIndex)
        {
            // Out-of-range or negative indexes are ignored and return false rather than throwing.
            if (traceListenerIndex >= 0 && traceListenerIndex < Trace.Listeners.Count)
            {
                Trace.Listeners.RemoveAt(traceListenerIndex);
                return true;
            }
            return false;
        }

        private static int FindTraceListenerByType(System.Type traceListenerType)
        {
            for (int i = 0; i < Trace.Listeners.Count; i++)
            {
                // The match is on exact type, so a subclass of ConsoleProvider does not count as a
                // console listener.
                if (Trace.Listeners[i].GetType() == traceListenerType)
                {
                    return i;
                }
            }
            return -1;
        }

        private static string s_subkeyName;
    }
}
