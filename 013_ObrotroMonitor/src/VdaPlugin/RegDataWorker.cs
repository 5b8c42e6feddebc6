/*
 * Reads session data from a registry key under the local machine hive that holds one value per
 * session. GetUserSessions turns each value name into a Guid session key, and GetSessionId looks
 * up a key's value by its upper-case braced name and returns the integer data. Both methods open
 * the key on each call and close it before returning, so no registry handle is shared between
 * calls.
 */
using System;
using System.Collections.Generic;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.Fenvavel.BrokerAgent.Log;
using System.Threading;
using Obrotro.Fenvavel.BrokerAgent.Pal;
using Registry = Obrotro.Fenvavel.BrokerAgent.Pal.Registry.Registry;

namespace Obrotro.Monitor.VdaPlugin
{
    public abstract class RegDataWorker
    {
        protected RegDataWorker()
        {
        }

        public List<Guid> GetUserSessions()
        {
            List<Guid> sessionKeyList = new List<Guid>();
            string[] keyValueNames = null;

            IRegistry reg = new Registry();
            IRegistryKey regK = null;

            // A missing key yields an empty list, never null; a value name that is not a valid
            // GUID throws, is caught below, and leaves only the keys parsed before it.
            regK = reg.LocalMachine.OpenSubkey(@"Software\Obrotro\Ica\Session\CtxSessions");
            if (regK != null)
            {
                try
                {
                    keyValueNames = regK.GetValueNames();
                    if ((keyValueNames != null) && (keyValueNames.Length != 0))
                    {
                        foreach (string keyValueName in keyValueNames)
                        {
                            sessionKeyList.Add(new Guid(keyValueName));
                        }
                    }
                }
                catch (Exception exp)
                {
                    Plugin.TraceInformation("RegDataWorker: Exception thrown when query user session(s), errors: {0}", exp.Message);
                    Plugin.TraceError("Exception: ", exp);
                }
                finally
                {
                    if (regK != null)
                        regK.Close();
                }
            }
            else
            {
                Plugin.TraceInformation("No Sessions found.");
            }

            return sessionKeyList;
        }

        public int GetSessionId(Guid SessionKey)
        {
            IRegistry reg = new Registry();
            IRegistryKey regK = null;
            // Stays 0 when the key is Guid.Empty or the registry key is missing, so callers get 0
            // rather than an exception in those cases.
            int sessionId = 0;

            regK = reg.LocalMachine.OpenSubkey(@"Software\Obrotro\Ica\Session\CtxSessions");
            if (SessionKey != Guid.Empty && regK != null)
            {
                Plugin.TraceInformation("Get SessionKey: {0}", SessionKey);
                // For example, a1b2c3d4-0000-0000-0000-000000000001 becomes
                // {A1B2C3D4-0000-0000-0000-000000000001}, matching the braced upper-case value
                // names.
                string keyValueName = '{' + SessionKey.ToString().ToUpper() + '}';
                // Throws if the value is absent or its data is not an
                // int; regK is then left unclosed.
                sessionId = ((int)regK.GetValue(keyValueName));
            }

            if (regK != null)
                regK.Close();

            return sessionId;
        }
    }
}
