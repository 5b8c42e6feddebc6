namespace Obrotro.Xaxd.DistributedTracing.Exporter.Cas
{
    /// <summary>
    /// One CAS event as sent to the broker (serialized as camelCase JSON by the dispatcher).
    /// </summary>
    public class CasEventPayload
    {
        public string EventType { get; set; }
        public string TransactionId { get; set; }
        public string Timestamp { get; set; }
        public string Component { get; set; }
        public string VdaMachineName { get; set; }
        public string VdaMachineSID { get; set; }
        public string SenderId { get; set; }
        public string SenderName { get; set; }
        public string SenderVersion { get; set; }
        public string SenderPlatform { get; set; }
    }
}
