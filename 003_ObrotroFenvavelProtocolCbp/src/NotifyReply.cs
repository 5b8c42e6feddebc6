/*
 * Answers a notify request with a cancel flag and a keep-alive period, serialized by the
 * DataContractSerializer with an explicit member order and with unknown elements kept in
 * ExtensionData.
 */
namespace Obrotro.Fenvavel.Protocol.Cbp
{
    using System.Runtime.Serialization;
    
    
    #region Classes
    
    /// <summary>
    /// A notify reply.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="NotifyReply", Namespace="http://schemas.obrotro.com/CBP")]
    public class NotifyReply : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extData;

        private bool cancelRegistration;

        private int keepAlivePeriod;
        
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
        /// Order=0 and Order=1 fix CancelRegistration before KeepAlivePeriod, and both are written
        /// even when false or 0.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order=0)]
        public bool CancelRegistration
        {
            get
            {
                return this.cancelRegistration;
            }
            set
            {
                this.cancelRegistration = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=1)]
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

        /// <summary>
        /// This is the only constructor, so code must supply both values. The serializer builds
        /// instances without calling constructors, so reading still works without a parameterless
        /// one.
        /// </summary>
        public NotifyReply(bool cancelRegistration, int keepAlivePeriod)
        {
            this.cancelRegistration = cancelRegistration;
            this.keepAlivePeriod = keepAlivePeriod;
        }
    }
    #endregion
}
