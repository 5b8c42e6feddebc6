/*
 * Reads a session's round-trip time from the local machine registry. The session key is mapped to
 * a numeric session id through the inherited GetSessionId, and IcaRTT is read from that session's
 * Connection subkey.
 */
using System;
using Obrotro.Fenvavel.BrokerAgent;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;

namespace Obrotro.Monitor.VdaPlugin
{
    public class IcaRttWorker : RegDataWorker
    {
        public IcaRttWorker() : base()
        {
        }

        public int GetIcaRTT(Guid SessionKey)
        {
            // -1 is returned when the key or value is missing or when any step throws, so callers
            // must treat a negative value as no data.
            int icaRtt = -1;
            var registry = new Registry();
            IRegistryKey subKey = null;
            try
            {
                int sessionId = GetSessionId(SessionKey);

                subKey = registry.LocalMachine.OpenSubkey($@"Software\Obrotro\Ica\Session\{sessionId}\Connection");
                if (subKey != null)
                {
                    icaRtt = (int)subKey.GetValue("IcaRTT", -1);
                }
                else
                {
                    Log.Plugin.TraceInformation($"IcaRTT not found");
                }
            }
            catch (Exception ex)
            {
                Log.Plugin.TraceInformation("IcaRttWorker: Exception thrown when get IcaRTT value with sessionId: {0}, errors: {1}", SessionKey, ex.Message);
                Log.Plugin.TraceError("Exception: ", ex);
            }
            finally
            {
                // Closed in finally so the subkey is released even when the read throws.
                if (subKey != null)
                {
                    subKey.Close();
                }
            }
            Log.Plugin.TraceInformation($"IcaRttWorker.GetIcaRTT: {icaRtt} ms");
            return icaRtt;
        }
    }
}
