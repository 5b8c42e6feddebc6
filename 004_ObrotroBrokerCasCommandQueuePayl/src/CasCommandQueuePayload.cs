/*
 * Defines the protobuf-net wire contract for one broker command-queue message, where each property
 * is bound to a fixed field number.
 */
using ProtoBuf;


namespace Obrotro.Broker.CasCommandQueuePayload
{
    [ProtoContract]  // https://protobuf-net.github.io/protobuf-net/v3/compatibility
    [CompatibilityLevel(CompatibilityLevel.Level300)]   
    public class CasCommandQueuePayload
    {
        [ProtoMember(1)]
        public string EventType { get; set; }

        [ProtoMember(2)]
        public string ProductHeader { get; set; }

        /// <summary>
        /// this is deprecated: use JsonPayload
        /// </summary>
        [System.Obsolete("Use the string property JsonPayload", true)]
        [ProtoMember(3)]
        public byte[] JsonUtf8Payload { get; set; }

        [ProtoMember(4)]
        public string JsonPayload { get; set; }
    }
}
