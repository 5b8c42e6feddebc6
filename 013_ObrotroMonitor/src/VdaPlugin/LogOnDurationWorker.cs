/*
 * Reads logon timestamps for a session from registry values under the local machine key
 * Software\Obrotro\Ica\Session\{id}\Connection and builds a VdaLogonDuration from them, at most
 * once per session. GetLogOnDuration turns the session key into a numeric id. It skips the session
 * when LogOnReadFlag is already present and requires both SessionValidate and DesktopReady. It
 * then writes the flag through SetReadFlag before reading the optional timestamps. GetSessionValue
 * opens and closes a registry key for each value, and registry errors reach the caller only as a
 * null value.
 */
using System;
using System.Globalization;
using Obrotro.Fenvavel.BrokerAgent;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Monitor.Pipeline;
using Obrotro.Monitor.VdaPlugin.VdaCommands;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// LogOnDurationWorker class that reads logon duration data of a session from the registry
    /// </summary>
    public class LogOnDurationWorker : RegDataWorker
    {
        #region public methods

        /// <summary>
        /// retrieve logon duration related data from the VDA
        /// </summary>
        /// <param name="SessionKey">Session Key</param>
        /// <returns>Obrotro.Monitor.VdaPlugin.VdaCommands.VdaLogonDuration</returns>
        public VdaLogonDuration? GetLogOnDuration(Guid SessionKey)
        {
            // Stays null unless both required timestamps are present, so null covers a bad key, an
            // already reported session and incomplete data alike.
            VdaLogonDuration? _logonDuration = null;
            int _sessionId = 0;

            // The empty Guid is rejected before any id lookup or registry access.
            if (SessionKey == System.Guid.Empty)
            {
                Log.Plugin.TraceInformation("Invalid SessionKey: {0}", SessionKey);
                return null;
            }

            // The numeric id names the registry subkey, so id 3 reads from
            // Software\Obrotro\Ica\Session\3\Connection.
            _sessionId = this.GetSessionId(SessionKey);

            //Check if the LogOn data has been already collacted since last time.
            var logOnReadFlag = this.GetSessionValue(_sessionId, "LogOnReadFlag");
            // Any non-blank flag value counts as already collected. SetReadFlag writes "true", so
            // a session is returned once and later calls give null.
            if (!string.IsNullOrWhiteSpace(logOnReadFlag))
            {
                Log.Plugin.TraceInformation("LogOnDurationWorker: VdaLogonDuration has been collected.");
                return null;
            }

            //Get and check all frames in Session.
            var sessionValidate = this.GetSessionValue(_sessionId, "SessionValidate");
            var sessionReslutionReady = this.GetSessionValue(_sessionId, "DesktopReady");

            // Both SessionValidate and DesktopReady must be non-blank. If either is missing,
            // nothing is written and null is returned, so a later call can still collect the
            // session once the values appear.
            if (!string.IsNullOrWhiteSpace(sessionValidate))
            {
                if (!string.IsNullOrWhiteSpace(sessionReslutionReady))
                {
                    //Set flag to mark that this ICA Session has been collacted.
                    SetReadFlag(_sessionId);

                    // The read flag is written before these values are parsed, so a conversion
                    // failure below still leaves the session marked as collected.
                    var logonScriptStart = this.GetSessionValue(_sessionId, "LogonScriptStart");
                    var logonScriptComplete = this.GetSessionValue(_sessionId, "LogonScriptComplete");
                    var hdxStart = this.GetSessionValue(_sessionId, "HdxStart");
                    var hdxEnd = this.GetSessionValue(_sessionId, "HdxEnd");
                    var grouppolicyStart = this.GetSessionValue(_sessionId, "GroupPolicyStart");
                    var grouppolicyComplete = this.GetSessionValue(_sessionId, "GroupPolicyComplete");

                    // The two required values are parsed with the invariant culture. The optional
                    // ones are null only when their registry value is absent. The profile-load and
                    // user-init fields are always left null because no registry value is read for
                    // them.
                    _logonDuration = new VdaLogonDuration()
                    {
                        SessionId = _sessionId.ToString(),
                        SessionKey = SessionKey,
                        ProfileLoadStart = null,
                        ProfileLoaded = null,
                        UserInitStart = null,
                        UserInitComplete = null,
                        DesktopReady = Convert.ToDateTime(sessionReslutionReady, CultureInfo.InvariantCulture) as DateTime?,
                        SessionValidate = Convert.ToDateTime(sessionValidate, CultureInfo.InvariantCulture) as DateTime?,
                        LogonScriptStart = (logonScriptStart == null) ? null : Convert.ToDateTime(logonScriptStart, CultureInfo.InvariantCulture) as DateTime?,
                        LogonScriptComplete = (logonScriptComplete == null) ? null : Convert.ToDateTime(logonScriptComplete, CultureInfo.InvariantCulture) as DateTime?,
                        HdxStart = (hdxStart == null) ? null : Convert.ToDateTime(hdxStart, CultureInfo.InvariantCulture) as DateTime?,
                        HdxEnd = (hdxEnd == null) ? null : Convert.ToDateTime(hdxEnd, CultureInfo.InvariantCulture) as DateTime?,
                        GroupPolicyStart = (grouppolicyStart == null) ? null : Convert.ToDateTime(grouppolicyStart, CultureInfo.InvariantCulture) as DateTime?,
                        GroupPolicyComplete = (grouppolicyComplete == null) ? null : Convert.ToDateTime(grouppolicyComplete, CultureInfo.InvariantCulture) as DateTime?,
                    };
                }
                else
                {
                    Log.Plugin.TraceInformation("LogOnDurationWorker :No valid logon data.");
                }
            }
            else
            {
                Log.Plugin.TraceInformation("LogOnDurationWorker :No valid logon data.");
            }

            return _logonDuration;
        }

        /// <summary>
        /// Returns null when the subkey or value is missing or when any exception occurs. That
        /// includes a non-string registry value, whose cast is inside the try block. Each call
        /// creates its own registry instance and key handle.
        /// </summary>
        public string? GetSessionValue(int SessionId, string Key)
        {
            Obrotro.Fenvavel.BrokerAgent.Pal.Registry.IRegistry RegistryInstance = new Obrotro.Fenvavel.BrokerAgent.Pal.Registry.Registry();
            Obrotro.Fenvavel.BrokerAgent.Pal.Registry.IRegistryKey? registryKey = null;
            string? value = null;
            try
            {
                // Opened without the writable argument, unlike in SetReadFlag.
                registryKey = RegistryInstance.LocalMachine.OpenSubkey(string.Format("Software\\Obrotro\\Ica\\Session\\{0}\\Connection", SessionId));
                if (registryKey != null)
                {
                    value = (string)registryKey.GetValue(Key, null);
                }
                else
                {
                    Log.Plugin.TraceInformation("{0} not found", Key);
                }
            }
            catch (Exception ex)
            {
                Log.Plugin.TraceInformation("GetSessionValue: Exception thrown when get {0} value with sessionId: {1}, errors: {2}", Key, SessionId, ex.Message);
                Log.Plugin.TraceError("Exception: ", ex);
            }
            finally
            {
                // Runs on every path, so the handle is closed after a successful read, a missing
                // value and an exception alike.
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }

            //Clean the text to be formated.
            if (value != null && value.Length > 0)
            {
                // Strips embedded line breaks and tabs so the text can be converted to a date, for
                // example "value\r\n" becomes "value".
                value = value.Replace("\n", "").Replace("\t", "").Replace("\r", "");
            }

            Log.Plugin.TraceInformation("GetSessionValue get {0} value {1}.", Key, value);
            return value;
        }

        /// <summary>
        /// Opens the session's Connection subkey as writable and stores the string "true" under
        /// LogOnReadFlag. A missing subkey or any exception is only logged, so GetLogOnDuration
        /// still returns the duration it built, but the session is then not marked as collected.
        /// </summary>
        private void SetReadFlag(int SessionId)
        {
            Obrotro.Fenvavel.BrokerAgent.Pal.Registry.IRegistry RegistryInstance = new Obrotro.Fenvavel.BrokerAgent.Pal.Registry.Registry();
            Obrotro.Fenvavel.BrokerAgent.Pal.Registry.IRegistryKey? registryKey = null;
            Log.Plugin.TraceInformation("SetReadFlag start.");
            try
            {
                registryKey = RegistryInstance.LocalMachine.OpenSubkey(string.Format("Software\\Obrotro\\Ica\\Session\\{0}\\Connection", SessionId), true);
                if (registryKey != null)
                {
                    registryKey.SetValue("LogOnReadFlag", "true");
                }
                else
                {
                    Log.Plugin.TraceInformation("Session {0} not found", SessionId);
                }
            }
            catch (Exception ex)
            {
                Log.Plugin.TraceInformation("SetReadFlag: Exception thrown with sessionId: {0}.", SessionId);
                Log.Plugin.TraceError("Exception: {0}", ex);
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }

            Log.Plugin.TraceInformation("SetReadFlag finished.");
        }
        #endregion
    }
}
