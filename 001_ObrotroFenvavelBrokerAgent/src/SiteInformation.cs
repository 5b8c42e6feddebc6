namespace Obrotro.Fenvavel.BrokerAgent
{
    using System.Collections.Generic;
    using Obrotro.Fenvavel.Protocol.Cbp;

    /// <summary>
    /// Class to hold the site information which is sent in IMA Registration Request.
    /// </summary>
    public class SiteInformation
    {
        /// <summary>
        /// Nothing here sets these properties, so each stays null until assigned.
        /// </summary>
        public List<EndpointReference> ControllerList { get; set; }

        public string ListOfDdcs { get; set; }

        public string ListOfSids { get; set; }

        public FarmDiscoveryMethod FarmDiscoveryMethod { get; set; }

        public string WebSocketHostAddress { get; set; }
    }
}
