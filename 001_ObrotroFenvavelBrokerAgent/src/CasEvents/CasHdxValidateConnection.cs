using Obrotro.Xaxd.DistributedTracing;

namespace Obrotro.Fenvavel.BrokerAgent.CasEvents
{
    /// <summary>
    /// Log HDX Validate connection event.
    /// </summary>
    public sealed class CasHdxValidateConnection : BaseCasActivity<CasHdxValidateConnection>
    {
        /// <inheritdoc/>
        public override CasComponent Component => CasComponent.VDA;

        /// <inheritdoc/>
        public override CasComponent DestinationComponent => CasComponent.VDA;

        /// <inheritdoc/>
        public override string EventType => "HdxValidate";

        /// <inheritdoc/>
        public override string EventStartCode => "bka.hdx.validate.start";

        /// <inheritdoc/>
        public override string EventStartMessage => "Start of Validate Connection";

        /// <inheritdoc/>
        public override string EventEndCode => "bka.hdx.validate.end";

        /// <inheritdoc/>
        public override string EventEndMessage => "End of Validate Connection";

        /// <inheritdoc/>
        public override string ToString() => "bka.hdx.validate";
    }

    /// <summary>
    /// Log HDX Validate connection no ticket event.
    /// </summary>
    public sealed class CasHdxValidateConnectionNoTicketError : BaseCasActivityError<CasHdxValidateConnectionNoTicketError>
    {
        /// <inheritdoc/>
        public override string EventErrorCode => "bka.hdx.validate.failure.ticket_not_found";

        /// <inheritdoc/>
        public override string EventErrorMessage => "Validate connection ticket not found";
    }
}
