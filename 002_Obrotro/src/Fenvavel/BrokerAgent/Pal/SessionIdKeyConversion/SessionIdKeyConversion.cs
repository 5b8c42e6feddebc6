using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using System;
using System.Globalization;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.SessionIdKeyConversion
{
    /// <summary>
    /// Maps session numbers to session keys using two registry views, and treats a mapping as valid
    /// only when it round-trips in both directions.
    /// </summary>
    public class SessionIdKeyConversion : ISessionIdKeyConversion
    {
        /// <summary>
        /// Holds one value per session, named by the braced upper-case key, whose data is the
        /// session number.
        /// </summary>
        private const string m_ctxSessionKey
            = @"Software\Obrotro\Ica\Session\CtxSessions";

        /// <summary>
        /// Per-session keys live under this prefix followed by the session number and a Connection
        /// subkey.
        /// </summary>
        private const string m_ctxSessionParam
            = @"Software\Obrotro\Ica\Session\";

        /// <summary>
        /// Convert SessionId to SessionKey
        /// </summary>
        /// <param name="windowsSessionId"> Windows session id </param>
        /// <returns> If succeed, returns corresponding guid,
        /// else returns Guid.Empty</returns>
        public Guid SessionIdToSessionKey(int windowsSessionId)
        {
            // Throws if the session's key cannot be opened or its stored value does not parse as a
            // Guid; only a round-trip mismatch yields Guid.Empty.
            Guid result = SessionIdToSessionKeyInternal(windowsSessionId);
            if (Guid.Empty != result)
            {
                // The reverse lookup guards against stale entries: for example, session 3 storing
                // key K while K maps to session 5 gives Guid.Empty.
                if(windowsSessionId != SessionKeyToSessionIdInternal(result))
                {
                    result = Guid.Empty;
                }
            }

            return result;
        }

        /// <summary>
        /// Convert SessionId to SessionKey
        /// </summary>
        /// <param name="windowsSessionId"> Windows session id </param>
        /// <returns> Returns corresponding guid</returns>
        private Guid SessionIdToSessionKeyInternal(int windowsSessionId)
        {
            // Session 3 gives Software\Obrotro\Ica\Session\3\Connection\.
            string regPath = m_ctxSessionParam + windowsSessionId.ToString(CultureInfo.InvariantCulture) + @"\Connection\";

            IRegistryKey regKey = (new RegistryFactory().NewInstance())
                .LocalMachine.OpenSubkey(regPath);

            if (null == regKey)
            {
                // The message names only the prefix, not the full path that failed to open.
                throw new ArgumentException("Could not open key " + m_ctxSessionParam,
                    "windowsSessionId");
            }

            string ctxSessionKeyValue =
                regKey.GetValue("CtxSessionKey") as string;

            regKey.Close();

            // A missing value yields null here, and Guid.Parse throws in that case instead of
            // returning Guid.Empty.
            return Guid.Parse(ctxSessionKeyValue);
        }

        /// <summary>
        /// Convert  SessionKey  to SessionId
        /// </summary>
        /// <param name="sessionKey"> Session key </param>
        /// <returns> If succeed, returns corresponding session id,
        /// else returns -1</returns>
         public int SessionKeyToSessionId(Guid sessionKey)
        {
            // Throws for Guid.Empty or a missing entry, so -1 is returned only when the round-trip
            // check fails.
            int result = SessionKeyToSessionIdInternal(sessionKey);
            if (-1 != result)
            {
                if(SessionIdToSessionKeyInternal(result) != sessionKey)
                {
                    result = -1;
                }
            }

            return result;
        }

        /// <summary>
        /// Convert  SessionKey  to SessionId
        /// </summary>
        /// <param name="sessionKey"> Session key </param>
        /// <returns> Returns corresponding session id</returns>
        private int SessionKeyToSessionIdInternal(Guid sessionKey)
        {
            int windowsSessionId = -1;

            // Guid.Empty is rejected up front because it is also the "not found" result of the
            // opposite conversion.
            if(sessionKey == Guid.Empty)
                throw new ArgumentNullException("sessionKey");
            
            IRegistryKey regKey = (new RegistryFactory().NewInstance())
                .LocalMachine.OpenSubkey(m_ctxSessionKey);

            if (null == regKey)
            {
                throw new ArgumentException("Could not open key " + m_ctxSessionKey, 
                    "m_ctxSessionKey");
            }

            // The value name is the Guid in braces and upper case, for example "{0A1B...}", so
            // lookups depend on exactly this formatting.
            string ctxItemPath = "{" + sessionKey.ToString().ToUpper() + "}";

            // The cast throws if the value is missing or is not stored as an int.
            windowsSessionId = (int)regKey.GetValue(ctxItemPath);

            regKey.Close();

            return windowsSessionId;
        }
    }
}
