namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Connect Object
    /// </summary>
    public class Connect
    {
        /// <summary>
        /// FQDN Property for CAS
        /// </summary>
        public string ngsFqdn
        {
            // Property names are lower camel case so they bind directly to the keys of the
            // rendezvous JSON payload parsed in Rendezvous.Connect.
            get;
            set;
        }

        /// <summary>
        /// Port number to connect to Ngs
        /// </summary>
        public int ngsPort
        {
            get;
            set;
        }

        /// <summary>
        /// Connection Protocol to NGS, ICA or RDP
        /// </summary>
        public int ngsProtocol
        {
            // Passed unchanged to PrepareRendezvousConnection; this class does no range check on
            // it.
            get;
            set;
        }

        /// <summary>
        /// Connection token from controller
        /// </summary>
        public string ngsToken
        {
            get;
            set;
        }

        /// <summary>
        /// Connection transaction id control
        /// </summary>
        public string ngsTransactionId
        {
            // Optional; an empty or non-Guid value leaves the trace activity keyed by Guid.Empty.
            get;
            set;
        }
    }
}
