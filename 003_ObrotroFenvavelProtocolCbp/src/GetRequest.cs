/*
 * Describes a get request: a QueryExpression plus an optional query id, controller data, start
 * timestamp, sink services and three integer timing values, all plain properties serialized by the
 * DataContractSerializer. No member sets Order, so elements go out alphabetically: CallbackDelay,
 * ControllerData, KeepAlivePeriod, MinimumDelayBetweenCallbacks, Query, QueryId, SinkServices,
 * StartFromTimestamp. Renaming a property therefore moves its element and changes its wire name.
 */
namespace Obrotro.Fenvavel.Protocol.Cbp
{
    using System.Runtime.Serialization;


    #region Classes
    
    /// <summary>
    /// A get request.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="GetRequest", Namespace="http://schemas.obrotro.com/CBP")]
    public class GetRequest : object, System.Runtime.Serialization.IExtensibleDataObject
    {        
        private System.Runtime.Serialization.ExtensionDataObject extData;

        private QueryExpression query;

        private string queryId;

        private string controllerData;

        private string startFromTimestamp;

        private System.Collections.Generic.IList<ServiceReference> sinkServices;

        private int keepAlivePeriod;

        private int callbackDelay;

        private int minimumDelayBetweenCallbacks;
        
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
        /// Written even when null, as a nil element, because EmitDefaultValue keeps its default of
        /// true here.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public QueryExpression Query
        {
            get
            {
                return this.query;
            }
            set
            {
                this.query = value;
            }
        }
        
        /// <summary>
        /// The optional strings below are left out when null and read back as null when absent;
        /// nothing here checks their content.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, IsRequired=false)]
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
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, IsRequired=false)]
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
        /// Both delays are always written, so a value of 0 still appears on the wire; this type
        /// places no range on them.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int CallbackDelay
        {
            get
            {
                return this.callbackDelay;
            }
            set
            {
                this.callbackDelay = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int MinimumDelayBetweenCallbacks
        {
            get
            {
                return this.minimumDelayBetweenCallbacks;
            }
            set
            {
                this.minimumDelayBetweenCallbacks = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, IsRequired=false)]
        public string StartFromTimestamp
        {
            get
            {
                return this.startFromTimestamp;
            }
            set
            {
                this.startFromTimestamp = value;
            }
        }
        
        /// <summary>
        /// Left out entirely when null; an empty list is not the default and is still written, as
        /// an empty element.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, IsRequired=false)]
        public System.Collections.Generic.IList<ServiceReference> SinkServices
        {
            get
            {
                return this.sinkServices;
            }
            set
            {
                this.sinkServices = value;
            }
        }
        
        /// <summary>
        /// EmitDefaultValue=false compares against 0, so a KeepAlivePeriod of 0 is never written
        /// and a missing element reads back as 0; the receiver can't tell the two cases apart.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, IsRequired=false)]
        public int KeepAlivePeriod
        {
            get
            {
                return this.keepAlivePeriod;
            }
            set
            {
                this.keepAlivePeriod = value;
            }
        }
    }
    #endregion
}
