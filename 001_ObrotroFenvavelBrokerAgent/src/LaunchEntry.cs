/*
 * Tracks one pending launch for a session key. It stores the ticket and launch-ref hashes and the
 * prepare request, and records state, start time and account. The expiry deadline is fixed once at
 * construction and checked by IsExpired.
 */
using System;
using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class LaunchEntry
    {
        public SessionKeyEntry SessionKeyEntry { get; private set; }
        public Guid SessionKey { get; private set; }
        public string TicketHash { get; private set; }
        public string LaunchRefHash { get; private set; }
        public LaunchEntryState EntryState { get; set; }
        public PrepareRequest LaunchPrepareRequest { get; private set; }
        public DateTime LaunchStartTime { get; set; }
        public DateTime ExpirationTime { get; private set; }
        public LocalAccount LocalAccount { get; set; }

        /// <summary>
        /// The deadline counts from construction time in UTC, not from launchStartTime, so an older
        /// start time does not shorten it.
        /// </summary>
        public LaunchEntry(SessionKeyEntry sessionKeyEntry, Guid sessionKey, string ticketHash, string launchRefHash, PrepareRequest prepareRequest, DateTime launchStartTime, TimeSpan expirationTime)
        {
            this.SessionKeyEntry = sessionKeyEntry;
            this.SessionKey = sessionKey;
            this.TicketHash = ticketHash;
            this.LaunchRefHash = launchRefHash;
            // Each entry begins NotExchanged. EntryState, LaunchStartTime and LocalAccount are the
            // only members settable afterwards.
            this.EntryState = LaunchEntryState.NotExchanged;
            this.LaunchPrepareRequest = prepareRequest;
            this.LaunchStartTime = launchStartTime;
            // A span that pushes past DateTime.MaxValue, such as TimeSpan.MaxValue, throws
            // ArgumentOutOfRangeException, which is rethrown as LaunchStoreException naming the
            // span.
            try
            {
                ExpirationTime = DateTime.UtcNow + expirationTime;
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new LaunchStoreException("LaunchExpirationTime = " + expirationTime);
            }
        }

        public bool IsExpired()
        {
            // The comparison is strict, so at the exact deadline instant the entry still counts as
            // unexpired.
            return (ExpirationTime < DateTime.UtcNow);
        }
    }
}
