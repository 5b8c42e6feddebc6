using System;
using System.Globalization;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// The agent's audit trail (launch, ticketing, registration and status records), written to
    /// the agent trace with an "AO" tag and its outcome (INFO, ERROR, FAILURE).
    /// </summary>
    public static class AoTracing
    {
        private static volatile bool s_Initialized;

        /// <summary>
        /// Opens the audit trail; called once at program start, before the service starts.
        /// </summary>
        public static void InitAoCdfLog()
        {
            s_Initialized = true;
            Log.BrokerAgent.TraceInformation("AO INFO audit trail started, process {0}", Environment.ProcessId);
        }

        public static void AoTraceInfo(string format, params object[] args)
        {
            Log.BrokerAgent.TraceInformation("AO INFO {0}", Format(format, args));
        }

        public static void AoTraceError(string format, params object[] args)
        {
            Log.BrokerAgent.TraceError("AO ERROR {0}", Format(format, args));
        }

        public static void AoTraceFailure(string format, params object[] args)
        {
            Log.BrokerAgent.TraceError("AO FAILURE {0}", Format(format, args));
        }

        /// <summary>
        /// A bad format string still leaves a record (the raw format and its arguments).
        /// </summary>
        private static string Format(string format, object[] args)
        {
            if (!s_Initialized)
            {
                InitAoCdfLog();
            }
            try
            {
                return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                return format + " | " + string.Join(", ", args);
            }
        }
    }
}
