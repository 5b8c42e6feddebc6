/*
 * Keeps the port, process number, password file path and session key of one shadowing server, and
 * offers two cleanup steps: deleting the password file, with IO errors traced instead of thrown,
 * and stopping the server by running a script with "--stopserver" and the process number.
 */
using System;
using System.IO;
using Obrotro.Fenvavel.Util;

namespace Obrotro.Dmc.Vda.Command.Implementation
{
    using Plugin = Obrotro.Fenvavel.BrokerAgent.Log.Plugin;

    /// <summary>
    /// Record of one VNC shadowing server started for a brokered session: its port, process and
    /// password file.
    /// </summary>
    public class ShadowSession
    {
        /// <summary>
        /// Every property has a private setter, so the values given here stay fixed for the life of
        /// the object.
        /// </summary>
        public ShadowSession(int portNumber, int processNumber, string password, string passwordFilePath, string sessionKey)
        {
            PortNumber = portNumber;
            ProcessNumber = processNumber;
            PasswordFilePath = passwordFilePath;
            SessionKey = sessionKey;
        }

        public int PortNumber { get; private set; }

        public int ProcessNumber { get; private set; }

        public string PasswordFilePath { get; private set; }

        public string SessionKey { get; private set; }

        /// <summary>
        /// Only IOException is caught, so UnauthorizedAccessException or an invalid path still
        /// reaches the caller; File.Delete does not throw for a file that is already gone, so a
        /// second call only repeats the attempt.
        /// </summary>
        public void DeletePasswordFile()
        {
            try
            {
                File.Delete(PasswordFilePath);
            }
            catch (IOException ex)
            {
                Plugin.TraceError(String.Format("ShadowSession.DeletePasswordFile: Unable to delete {0}: {1}", PasswordFilePath, ex.Message));
            }
        }

        /// <summary>
        /// Stops the server through the shadowing script ("--stopserver &lt;pid&gt;").
        /// </summary>
        public void KillShadowSession(string script)
        {
            string[] parameters = { "--stopserver", ProcessNumber.ToString() };
            // The script's exit value is only traced; it is not returned, so callers learn nothing
            // of the outcome.
            int ret = AgentUtils.ExecScriptWithExitValue(script, parameters);
            Plugin.TraceInformation(String.Format("ShadowSession.KillShadowSession: server {0} of session {1} stopped, result {2}", ProcessNumber, SessionKey, ret));
        }
    }
}
