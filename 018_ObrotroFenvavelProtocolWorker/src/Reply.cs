namespace Obrotro.Fenvavel.Protocol.Worker
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// This class is used by several messages to provide a uniform structure for the reply messages indicating failed operations.
    /// </summary>
    [DataContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public class Reply : IExtensibleDataObject
    {
        /// <summary>
        /// The extension data object to use for extensibility.
        /// </summary>
        private ExtensionDataObject extData;

        /// <summary>
        /// A list of GUIDs of sessions that failed.
        /// </summary>
        private IList<string> failed;

        /// <summary>
        /// The recording status of the request.
        /// </summary>
        private bool recordingStatus;

        /// <summary>
        /// A list of GUIDs of sessions that failed.
        /// </summary>
        private IList<System.Guid> failedSessionKeys;

        /// <summary>
        /// A map of GUID of sessions to reason as to why an operation failed.
        /// </summary>
        private IDictionary<System.Guid, string> failedSessionKeysWithReason;

        /// <summary>
        /// Gets or sets the ExtensionData.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            // Holds members sent by a newer peer that this contract does not declare, so a round
            // trip through this class keeps them instead of dropping them.
            get { return this.extData; }
            set { this.extData = value; }
        }

        /// <summary>
        /// Gets or sets the list of session GUID strings that the operation failed on.
        /// </summary>
        [DataMember]
        public IList<string> Failed
        {
            // Carries session GUIDs as strings, while FailedSessionKeys carries the same kind of
            // key typed as Guid; both may be sent.
            get { return this.failed; }
            set { this.failed = value; }
        }

        /// <summary>
        /// Gets or sets the current recording status.
        /// </summary>
        [DataMember]
        public bool RecordingStatus
        {
            // A plain bool is always written, so false is sent even when no recording operation
            // was involved.
            get { return this.recordingStatus; }
            set { this.recordingStatus = value; }
        }

        /// <summary>
        /// Gets or sets the list of session keys that the operation failed on.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 2)]
        public IList<System.Guid> FailedSessionKeys
        {
            // Optional with no default emitted, so a null list is left out of the message and
            // older peers that lack this member still read the reply.
            get
            {
                return this.failedSessionKeys;
            }

            set
            {
                this.failedSessionKeys = value;
            }
        }

        /// <summary>
        /// Gets or sets the mapping of session keys to reason as to why the operation failed.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 3)]
        public IDictionary<System.Guid, string> FailedSessionKeysWithReason
        {
            // Same as FailedSessionKeys: a null map is omitted, and Order 3 places it after
            // FailedSessionKeys, ahead of any later-ordered members.
            get
            {
                return this.failedSessionKeysWithReason;
            }

            set
            {
                this.failedSessionKeysWithReason = value;
            }
        }
    }
}
