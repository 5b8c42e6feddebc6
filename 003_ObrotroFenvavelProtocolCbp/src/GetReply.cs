/*
 * Answers a get request with an optional timestamp and a list of string key/value properties, as a
 * DataContractSerializer contract that keeps unknown elements in ExtensionData for round trips.
 */
namespace Obrotro.Fenvavel.Protocol.Cbp
{
    using System.Runtime.Serialization;
    
    
    #region Classes
    
    /// <summary>
    /// A get reply.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="GetReply", Namespace="http://schemas.obrotro.com/CBP")]
    public class GetReply : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extData;

        private string timestamp;

        private System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, string>> properties;
        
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
        /// EmitDefaultValue=false drops the element when Timestamp is null, and IsRequired=false
        /// lets a reply without it read back as null; the string is neither parsed nor checked
        /// here.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, IsRequired=false)]
        public string Timestamp
        {
            get
            {
                return this.timestamp;
            }
            set
            {
                this.timestamp = value;
            }
        }
        
        /// <summary>
        /// Unlike a dictionary, the list keeps its order and allows a repeated key; a null list is
        /// still written, as a nil element.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, string>> Properties
        {
            get
            {
                return this.properties;
            }
            set
            {
                this.properties = value;
            }
        }
    }
    #endregion
}
