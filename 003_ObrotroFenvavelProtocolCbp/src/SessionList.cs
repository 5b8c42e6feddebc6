/*
 * Holds a list of session strings, optionally a list of session Guids, a maximum wait time, an
 * optional reason and an OnlyIfSessionIdle flag. The unordered members go first as MaximumWaitTime
 * then Sessions. SessionKeys, Reason and OnlyIfSessionIdle follow by their Order values 2, 3 and
 * 4.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class SessionList : IExtensibleDataObject
    {
        ExtensionDataObject extData;
        IList<string> sessions;
        IList<Guid> sessionKeys;
        int maximumWaitTime;
        string reason;

        public ExtensionDataObject ExtensionData
        {
            get
            {
                return extData;
            }

            set
            {
                extData = value;
            }
        }

        [DataMember]
        public IList<string> Sessions
        {
            get
            {
                return sessions;
            }

            set
            {
                sessions = value;
            }
        }

        /// <summary>
        /// Always written, including 0, and no range is enforced here.
        /// </summary>
        [DataMember]
        public int MaximumWaitTime
        {
            get
            {
                return maximumWaitTime;
            }

            set
            {
                maximumWaitTime = value;
            }
        }

        /// <summary>
        /// Omitted when null, so a reader of a message without it gets null rather than an empty
        /// list.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 2)]
        public IList<Guid> SessionKeys
        {
            get
            {
                return sessionKeys;
            }

            set
            {
                sessionKeys = value;
            }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 3)]
        public string Reason
        {
            get
            {
                return reason;
            }

            set
            {
                reason = value;
            }
        }

        /// <summary>
        /// False is the default and is never emitted, so only true appears on the wire.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 4)]
        public bool OnlyIfSessionIdle { get; set; }
    }
}
