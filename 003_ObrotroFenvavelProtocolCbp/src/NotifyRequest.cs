/*
 * Carries a notification for a query: its id, controller data, the current and previous timestamps
 * as strings, and a list of key/value properties. Every member is a plain DataMember, so each is
 * written even when null. In alphabetical order the elements run ControllerData,
 * PreviousTimeStamp, Properties, QueryId, TimeStamp. Unknown elements are kept in ExtensionData.
 */
namespace Obrotro.Fenvavel.Protocol.Cbp
{
    using System.Runtime.Serialization;
    
    
    #region Classes
    
    /// <summary>
    /// A notify request.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="NotifyRequest", Namespace="http://schemas.obrotro.com/CBP")]
    public class NotifyRequest : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extData;

        private string queryId;

        private string controllerData;

        private string timeStamp;

        private string previousTimeStamp;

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
        /// IsRequired keeps its default of false, so a message missing any of these elements still
        /// deserializes and leaves that member null.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string QueryId
        {
            get
            {
                return this.queryId;
            }
            set
            {
                this.queryId = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ControllerData
        {
            get
            {
                return this.controllerData;
            }
            set
            {
                this.controllerData = value;
            }
        }
        
        /// <summary>
        /// The element name follows the property name, so it is TimeStamp here but Timestamp in
        /// GetReply. XML names are case-sensitive, so the two can't be swapped.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TimeStamp
        {
            get
            {
                return this.timeStamp;
            }
            set
            {
                this.timeStamp = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PreviousTimeStamp
        {
            get
            {
                return this.previousTimeStamp;
            }
            set
            {
                this.previousTimeStamp = value;
            }
        }
        
        /// <summary>
        /// A list of pairs keeps its order and may hold the same key twice.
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
