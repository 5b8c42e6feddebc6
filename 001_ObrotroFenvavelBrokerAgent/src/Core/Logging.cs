/*
 * Reads on/off switches for two message logs from values in the local-machine registry, and
 * formats their trace lines. LoggingSwitch.Read supplies each switch to a Lazy<bool>, so
 * CbpLogging and BrokerAgentLogging each consult the registry at most once per process and keep
 * that answer until restart. Each public Log method hands its arguments to a private Write. Write
 * uses CallerMemberName to label the line with the calling method's name and LoggingSwitch.Format
 * to render the arguments. The Log methods write unconditionally; IsEnabled is exposed separately
 * for callers to test.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Reads the switches of the agent's message logs (DWORD values under the agent key, non-zero
    /// is on). Read once, on first use.
    /// </summary>
    internal static class LoggingSwitch
    {
        private const string AgentKey = "Software\\Obrotro\\VirtualDesktopAgent";

        public static bool Read(string valueName)
        {
            try
            {
                // When the shared registry is not yet set, Read returns false without touching the
                // registry. Because the switches cache that result in a Lazy, a switch first read
                // at that point stays off for the rest of the process.
                IRegistry registry = InformationManager.g_Registry;
                if (registry == null)
                {
                    return false;
                }
                // OpenSubkey yields null when the key is absent, and the null check below turns
                // that into off. A using block accepts a null resource.
                using (IRegistryKey key = registry.LocalMachine.OpenSubkey(AgentKey))
                {
                    object value = key != null ? key.GetValue(valueName) : null;
                    // Convert.ToInt32 accepts both a DWORD and a numeric string. 0 gives off, and
                    // 1 or any other non-zero number gives on. Text that is not a number throws
                    // and is caught below as off.
                    return value != null && Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as missing rights or an unconvertible value, is traced and
                // read as off rather than passed to the first caller of IsEnabled.
                Log.BrokerAgent.TraceError("LoggingSwitch.Read({0}): {1}", valueName, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// "name: a, b, c" with byte arrays shown as hex and nulls as &lt;null&gt;.
        /// </summary>
        public static string Format(string name, object[] args)
        {
            // Example: Format("LogCbpGet", new object[] { null, new byte[] { 10, 255 }, 3 }) gives
            // "LogCbpGet: <null>, 0A-FF, 3", and a null args array gives "LogCbpGet: ". Invariant
            // culture keeps numbers and dates the same whatever the machine's locale.
            return name + ": " + string.Join(", ", (args ?? new object[0]).Select(a =>
                a == null ? "<null>" : a is byte[] ? BitConverter.ToString((byte[])a) : Convert.ToString(a, CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// Logs each CBP exchange (the message, its key fields and the outcome) to the CBP trace when
    /// CbpLogging is switched on.
    /// </summary>
    public static class CbpLogging
    {
        /// <summary>
        /// Lazy defers the registry read until IsEnabled is first asked. Its default thread-safe
        /// mode runs the read once, even when several threads ask together.
        /// </summary>
        private static readonly Lazy<bool> s_IsEnabled = new Lazy<bool>(() => LoggingSwitch.Read("CbpLogging"));

        public static bool IsEnabled
        {
            get { return s_IsEnabled.Value; }
        }

        /// <summary>
        /// CallerMemberName fills name with the calling method's name, so a call from LogCbpPing is
        /// labelled "LogCbpPing". Passing name explicitly would replace that label.
        /// </summary>
        private static void Write(TracePrefix prefix, object[] args, [CallerMemberName] string name = "")
        {
            Log.CBP.TraceInformation("{0} {1}", prefix, LoggingSwitch.Format(name, args));
        }

        public static void LogCbpCancelLaunch(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpExecuteCommands(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpGet(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        /// <summary>
        /// Unlike the params overloads, the typed ones fix the order of the fields: the array order
        /// below is the order they appear after the label.
        /// </summary>
        public static void LogCbpNotifyApp(TracePrefix traceMarker, string sessionBrokeringMode, string cbpDdcVersion, string computerSid, Guid sessionKey, int appEvent, string browserName, long sequenceNumber,
                                           string sessionApplications, string userSid, bool success, bool notified, bool isInitialised, string appState, bool appChangeIsSkipped)
        {
            Write(traceMarker, new object[] { sessionBrokeringMode, cbpDdcVersion, computerSid, sessionKey, appEvent, browserName, sequenceNumber, sessionApplications, userSid, success, notified, isInitialised, appState, appChangeIsSkipped });
        }

        public static void LogCbpNotifyConnectEvent(TracePrefix traceMarker, string sessionBrokeringMode, string cbpDdcVersion, string computerSid, string protocol, bool success, bool notified)
        {
            Write(traceMarker, new object[] { sessionBrokeringMode, cbpDdcVersion, computerSid, protocol, success, notified });
        }

        public static void LogCbpNotifyListenerStateChange(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpNotifySessionEvent(TracePrefix traceMarker, string sessionEvent, string sessionBrokeringMode, string cbpDdcVersion, string computerSid, Guid sessionKey, long sequenceNumber,
                                                    string userSid, string terminateReasonCode, bool success, bool notified, bool isInitialised)
        {
            Write(traceMarker, new object[] { sessionEvent, sessionBrokeringMode, cbpDdcVersion, computerSid, sessionKey, sequenceNumber, userSid, terminateReasonCode, success, notified, isInitialised });
        }

        public static void LogCbpNotifyUserToken(TracePrefix traceMarker, string sessionBrokeringMode, string cbpDdcVersion, string computerSid, Guid sessionKey, long sequenceNumber, string userSid,
                                                 bool success, bool notified, bool isInitialised)
        {
            Write(traceMarker, new object[] { sessionBrokeringMode, cbpDdcVersion, computerSid, sessionKey, sequenceNumber, userSid, success, notified, isInitialised });
        }

        public static void LogCbpPing(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpPing2(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpPrepareAppSession(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpPrepareRendezvouSession(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpPrepareSession(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpQueryAllFtas(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpQueryAllSessions(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpQueryAllStartMenuShortcuts(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpQueryStartMenuShortcutIcon(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpQueryUsers(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpSet(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpTest(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpValidate(TracePrefix prefix, params object[] args) { Write(prefix, args); }
        public static void LogCbpValidateApp(TracePrefix prefix, params object[] args) { Write(prefix, args); }
    }

    /// <summary>
    /// Logs service start and stop, the application and icon caches and plugin loading to the
    /// agent trace when BrokerAgentLogging is switched on.
    /// </summary>
    public static class BrokerAgentLogging
    {
        /// <summary>
        /// This switch is read separately from the CBP switch, so each log can be turned on alone.
        /// </summary>
        private static readonly Lazy<bool> s_IsEnabled = new Lazy<bool>(() => LoggingSwitch.Read("BrokerAgentLogging"));

        public static bool IsEnabled
        {
            get { return s_IsEnabled.Value; }
        }

        /// <summary>
        /// Lines are labelled the same way as in the CBP Write, but with no prefix and sent to the
        /// agent trace. LogServiceStart, for instance, writes just "LogServiceStart: ".
        /// </summary>
        private static void Write(object[] args, [CallerMemberName] string name = "")
        {
            Log.BrokerAgent.TraceInformation("{0}", LoggingSwitch.Format(name, args));
        }

        public static void LogServiceStart() { Write(new object[0]); }
        public static void LogServiceStop() { Write(new object[0]); }
        public static void LogAppCacheAddition(params object[] args) { Write(args); }
        public static void LogAppCacheUpdate(params object[] args) { Write(args); }
        public static void LogAppCacheHit(params object[] args) { Write(args); }
        public static void LogAppCacheMiss(params object[] args) { Write(args); }
        public static void LogAppCacheRemoval(params object[] args) { Write(args); }
        public static void LogIconsCacheAdd(params object[] args) { Write(args); }
        public static void LogIconsCacheCleanup(params object[] args) { Write(args); }
        public static void LogPluginLoaded(params object[] args) { Write(args); }
    }
}
