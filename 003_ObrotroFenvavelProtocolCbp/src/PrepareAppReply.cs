/*
 * Reply to an application prepare step: a result string and a list of addresses, with unrecognised
 * elements kept in ExtensionData.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class PrepareAppReply : IExtensibleDataObject
    {
        private string result;
        private IList<Address> addresses;

        /// <summary>
        /// Result is a free string rather than an enum. These two constants are the values the
        /// class itself defines for it, and nothing here stops other text from being set.
        /// </summary>
        public const string PrepareAppResultSuccess = "Success";
        public const string PrepareAppResultFailed = "Failed";
        
        ExtensionDataObject extData;
        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

        [DataMember]
        public string Result
        {
            get { return result; }
            set { result = value; }
        }

        [DataMember]
        public IList<Address> Addresses
        {
            get { return addresses; }
            set { addresses = value; }
        }        
    }
}
