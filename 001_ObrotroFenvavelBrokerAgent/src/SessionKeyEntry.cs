/*
 * Holds the launch state tracked for one session key: the candidate launch entries, the entry that
 * was exchanged, an expiry time, the state, the protocol and the connection mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class SessionKeyEntry
    {
        public IList<LaunchEntry> LaunchEntryList
            { get; private set; }

        public LaunchEntry ExchangedLaunchEntry
            { get; set; }

        public DateTime ExpirationTime
            { get; set; }

        public LaunchEntryState State
            { get; set; }

        public AgentProtocol PrepareProtocol
            { get; set; }

        public Guid SessionKey
            { get; set; }

        public AgentConnectionMode ConnectionMode
            { get; set; }

        public string LegacySessionId
            { get; private set; }

        public SessionKeyEntry(Guid sessionKey)
		{
            LaunchEntryList = new List<LaunchEntry>();
            ExchangedLaunchEntry = null;
            // MinValue makes IsExpired return true until a caller sets a real expiry.
            ExpirationTime = DateTime.MinValue;
            State = LaunchEntryState.NotExchanged;
            SessionKey = sessionKey;
            // The current UTC tick count as invariant decimal digits, fixed at construction.
            LegacySessionId = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
		}

        public bool IsExpired()
        {
            // The comparison is against UtcNow, so ExpirationTime has to be set as a UTC time.
            return ExpirationTime < DateTime.UtcNow;
        }
    }
}
