/*
 * Carries an error back to the caller as a reason and a message text, serialized by the
 * DataContractSerializer under the shared CBP contract namespace. Elements it doesn't know are
 * kept in ExtensionData, so a read-and-rewrite round trip doesn't drop them.
 */
namespace Obrotro.Fenvavel.Protocol.Cbp
{
    using System.Runtime.Serialization;
    
    
    #region Classes
    
    /// <summary>
    /// A fault.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="Fault", Namespace="http://schemas.obrotro.com/CBP")]
    public class Fault : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extData;

        private ErrorType reason;

        private string message;
        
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
        /// The serializer doesn't run constructors when it reads a message, so this one only serves
        /// code that builds a fault and fills the properties afterwards.
        /// </summary>
        public Fault()
        {
        }

        public Fault(ErrorType reason, string message)
        {
            this.reason = reason;
            this.message = message;
        }
        
        /// <summary>
        /// No member sets Order, so Message is written before Reason alphabetically, and both are
        /// written even when null or at their default.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ErrorType Reason
        {
            get
            {
                return this.reason;
            }
            set
            {
                this.reason = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Message
        {
            get
            {
                return this.message;
            }
            set
            {
                this.message = value;
            }
        }
    }
    
    #endregion
}
