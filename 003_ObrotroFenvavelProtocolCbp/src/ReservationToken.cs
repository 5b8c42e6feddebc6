/*
 * Pairs a string token with an integer timeout as a DataContractSerializer contract. Elements are
 * written alphabetically, Timeout before Token, and unknown ones are kept in ExtensionData.
 */
namespace Obrotro.Fenvavel.Protocol.Cbp
{
    using System.Runtime.Serialization;
    
    
    #region Classes
    
    /// <summary>
    /// A reservation token.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="ReservationToken", Namespace="http://schemas.obrotro.com/CBP")]
    public class ReservationToken : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extData;

        private string token;

        private int timeout;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extData;
            }
            set
            {
                this.extData = value;
            }
        }
        
        /// <summary>
        /// A null Token is left out of the message, while Timeout is always written, even as 0. A
        /// missing element of either kind reads back as null or 0.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public string Token
        {
            get
            {
                return this.token;
            }
            set
            {
                this.token = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Timeout
        {
            get
            {
                return this.timeout;
            }
            set
            {
                this.timeout = value;
            }
        }
    }
    #endregion
}
