/*
 * Request for the application prepare step, carrying only a list of ticket service references plus
 * any unrecognised elements in ExtensionData. TicketServices is written even when null, as a nil
 * element.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class PrepareAppRequest : IExtensibleDataObject
    {
        private IList<ServiceReference> ticketServices;
        
        ExtensionDataObject extData;
        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        [DataMember]
        public IList<ServiceReference> TicketServices
        {
            get { return ticketServices; }
            set { ticketServices = value; }
        }
    }
}
