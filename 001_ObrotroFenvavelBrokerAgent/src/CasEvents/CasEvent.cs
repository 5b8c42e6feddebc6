namespace Obrotro.Fenvavel.BrokerAgent.CasEvents
{
    /// <summary>
    /// Base Cas event record.
    /// </summary>
    public class CasEvent
    {
        /// <summary>
        /// Gets or sets the event version.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the transaction id.
        /// </summary>
        public string TransactionId { get; set; }

        /// <summary>
        /// Gets or sets the component.
        /// </summary>
        public string Component { get; set; }

        /// <summary>
        /// Gets or sets the event time.
        /// </summary>
        public string Time { get; set; }

        /// <summary>
        /// Gets or sets the event code.
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets the event type.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the event message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the session launch flag.
        /// </summary>
        public string SessionLaunch { get; set; } = "yes";
    }
}
