/*
 * Defines the QueryExpression contract that GetRequest.Query carries: a single list of strings,
 * serialized by the DataContractSerializer, with unknown elements kept in ExtensionData.
 */
namespace Obrotro.Fenvavel.Protocol.Cbp
{
    using System.Runtime.Serialization;
    
    
    #region Classes
    
    /// <summary>
    /// A query.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="QueryExpression", Namespace="http://schemas.obrotro.com/CBP")]
    public class QueryExpression : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extData;

        private System.Collections.Generic.IList<string> properties;
        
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
        /// As the only member, its position doesn't depend on Order=0. The list is written even
        /// when null, as a nil element, and it may hold repeated strings.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public System.Collections.Generic.IList<string> Properties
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
