/*
 * Reply to a prepare request: a PrepareResult outcome with optional failure text, a COM error
 * code, addresses and rendezvous data. Members without Order are written first in name order
 * (Addresses, ComErrorCode, ExtendedPrepareFailResult, Result). HdxOverUdp, RendezvousVdaSupport,
 * RendezvousCapability and VdaUuid then follow by their Order values 2 to 5.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class PrepareReply : IExtensibleDataObject
    {
        private PrepareResult result;
        private string extendedPrepareFailResult;
        private int comErrorCode;
        private IList<Address> addresses;
        private String hdxOverUdp;
        private RendezvousSupport rendezvousVdaSupport;

        ExtensionDataObject extData;
        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        [DataMember]
        public PrepareResult Result
        {
            get { return result; }
            set { result = value; }
        }

        [DataMember(IsRequired = false)]
        public string ExtendedPrepareFailResult
        {
            get { return extendedPrepareFailResult; }
            set { extendedPrepareFailResult = value; }
        }

        /// <summary>
        /// ComErrorCode keeps the default EmitDefaultValue, so 0 is still written; IsRequired =
        /// false only lets readers accept a reply without it.
        /// </summary>
        [DataMember(IsRequired = false)]
        public int ComErrorCode
        {
            get { return comErrorCode; }
            set { comErrorCode = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue=false)]
        public IList<Address> Addresses
        {
            get { return addresses; }
            set { addresses = value; }
        }

        [DataMember(Order = 2, IsRequired = false, EmitDefaultValue = false)]
        public String HdxOverUdp
        {
            get { return hdxOverUdp; }
            set { hdxOverUdp = value; }
        }

        [DataMember(Order = 3, IsRequired = false, EmitDefaultValue = false)]
        public RendezvousSupport RendezvousVdaSupport
        {
            get { return rendezvousVdaSupport; }
            set { rendezvousVdaSupport = value; }
        }

        /// <summary>
        /// With EmitDefaultValue = false, a capability of 0 is omitted. A reader that finds no
        /// element leaves the property at 0, so 0 and absent look the same.
        /// </summary>
        [DataMember(Order = 4, IsRequired = false, EmitDefaultValue = false)]
        public int RendezvousCapability { get; set; }

        [DataMember(Order = 5, IsRequired = false, EmitDefaultValue = false)]
        public string VdaUuid { get; set; }

    }
}
