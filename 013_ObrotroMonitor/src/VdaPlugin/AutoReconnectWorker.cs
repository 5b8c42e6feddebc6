/*
 * Reads an integer setting for one session from the local machine registry. The session key is
 * first mapped to a session id through the inherited GetSessionId, and that id picks the session's
 * Connection subkey. The named value is returned, or -1 when the subkey or value is missing or any
 * exception occurs. Any subkey that was opened is closed in the finally block.
 */
using System;
using FenvavelTrace = Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;

namespace Obrotro.Monitor.VdaPlugin
{
    public class AutoReconnectWorker : RegDataWorker
    {
        public int GetAutoReconnect(Guid sessionKey, string keyName)
        {
            IRegistry registry = new Obrotro.Fenvavel.BrokerAgent.Pal.Registry.Registry();
            IRegistryKey subKey = null;
            int Value = -1;
            try
            {
                var sessionId = GetSessionId(sessionKey);

                subKey = registry.LocalMachine.OpenSubkey(string.Format(@"Software\Obrotro\Ica\Session\{0}\Connection", sessionId));
                if (subKey != null)
                {
                    // A value stored under a registry type other than an integer fails this cast,
                    // and through the catch that also gives -1.
                    Value = (int)subKey.GetValue(keyName, -1);
                }
                else
                {
                    FenvavelTrace.Plugin.TraceInformation("{0} not found", keyName);
                }
            }
            catch (Exception ex)
            {
                FenvavelTrace.Plugin.TraceInformation("AutoReconnectWorker: Exception thrown when get {0} value with sessionId: {1}, errors: {2}", keyName, sessionKey, ex.Message);
                FenvavelTrace.Plugin.TraceError("Exception: ", ex);
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
            }

            return Value;
        }
    }
}
