/*
 * Ping2Request carries a WorkerId, a list of per-rule load figures, state and maintenance strings,
 * session limits, progress and error figures, metadata strings, idle times per session Guid and
 * optional VdaInfo. Ping2Reply returns a bool result, minimum and maximum heartbeat periods, a
 * threshold and optional status fields. Key validation rides along, with a KeyValidationRequest
 * going out and a KeyValidationResult coming back. CommandQueueMessage is the shared envelope for
 * commands in both directions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class Ping2Request : IExtensibleDataObject
    {
        private VdaInfo vdaInfo;

        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string WorkerId { get; set; }

        [DataMember]
        public IList<LoadRuleIndex> Load { get; set; }

        [DataMember]
        public string WorkerState { get; set; }

        [DataMember]
        public string RdsMaintenanceMode { get; set; }

        [DataMember]
        public int MaxNumberOfSessions { get; set; }

        [DataMember]
        public int ConcurrentLogonsTolerance { get; set; }

        /// <summary>
        /// EmitDefaultValue = false drops the element when the list is null, while an empty list is
        /// still written. A receiver that sees no element gets null, not an empty list.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public IList<CommandQueueMessage> Messages { get; set; }

        [DataMember]
        public int PvdPercentDone { get; set; }

        [DataMember]
        public string PvdErrorText { get; set; }

        [DataMember]
        public int PvdEstimatedTimeToCompletion { get; set; }

        [DataMember]
        public string MachineMetaData { get; set; }

        [DataMember]
        public string SessionMetaData { get; set; }

        [DataMember(IsRequired = false)]
        public KeyValidationRequest KeyValidationRequest { get; set; }

        /// <summary>
        /// Serialized as a sequence of key and value entries keyed by session Guid. A null
        /// dictionary is written as a nil element.
        /// </summary>
        [DataMember]
        public IDictionary<Guid, int> SessionIdleTimes { get; set; }

        /// <summary>
        /// Gets or sets the VDA information.
        /// </summary>
        /// <value>
        /// The VDA information.
        /// </value>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public VdaInfo VdaInfo
        {
            get
            {
                return this.vdaInfo;
            }

            set
            {
                this.vdaInfo = value;
            }
        } 
        
        /// <summary>
        /// Left out when null, and IsRequired = false lets messages that never contain it still
        /// deserialize.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string AzureADJoinedMode { get; set; }

    }

    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class Ping2Reply : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public bool Result { get; set; }

        [DataMember]
        public int MinHeartbeatPeriod { get; set; }

        [DataMember]
        public int MaxHeartbeatPeriod { get; set; }

        [DataMember]
        public int UpdateThreshold { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public IList<CommandQueueMessage> Messages { get; set; }

        /// <summary>
        /// Nullable so three states survive: null is omitted, while false and true are both
        /// written, because the default of bool? is null.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public bool? ImageOutOfDate { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public KeyValidationResult KeyValidationResult { get; set; }

        /// <summary>
        /// False equals the default and is never written, so a reader cannot tell false from a
        /// sender that omits the element.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public bool IsVdaInfoUpdateSuccessful { get; set; }
    }

    /// <summary>
    /// Lacks IExtensibleDataObject, so unknown elements inside a command are dropped when it is
    /// read and written again. A null Payload is omitted.
    /// </summary>
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class CommandQueueMessage
    {
        [DataMember]
        public string ComponentName { get; set; }

        [DataMember]
        public string CommandName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public byte[] Payload { get; set; }
    }
}
