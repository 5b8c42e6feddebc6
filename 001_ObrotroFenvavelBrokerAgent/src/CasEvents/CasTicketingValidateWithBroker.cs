using Obrotro.Xaxd.DistributedTracing;

namespace Obrotro.Fenvavel.BrokerAgent.CasEvents
{
    /// <summary>
    /// Log Ticketing validate with broker event.
    /// </summary>
    public sealed class CasTicketValidateWithBroker : BaseCasActivity<CasTicketValidateWithBroker>
    {
        /// <inheritdoc/>
        public override CasComponent Component => CasComponent.VDA;

        /// <inheritdoc/>
        public override CasComponent DestinationComponent => CasComponent.FENVAVEL;

        /// <inheritdoc/>
        public override string EventType => "TicketingValidate";

        /// <inheritdoc/>
        public override string EventStartCode => "bka.ticketing.validate.start";

        /// <inheritdoc/>
        public override string EventStartMessage => "Start of broker ticket validation";

        /// <inheritdoc/>
        public override string EventEndCode => "bka.ticketing.validate.end";

        /// <inheritdoc/>
        public override string EventEndMessage => "End of broker ticket validation";

        /// <inheritdoc/>
        public override string ToString() => "bka.ticketing.validate";
    }

    /// <summary>
    /// Log Ticketing validate with broker unlicensed event.
    /// </summary>
    public sealed class CasTicketValidateWithBrokerUnlicensed : BaseCasActivityError<CasTicketValidateWithBrokerUnlicensed>
    {
        /// <inheritdoc/>
        public override string EventErrorCode => "bka.ticketing.validate.failure.unlicensed";

        /// <inheritdoc/>
        public override string EventErrorMessage => "Session couldn't be licensed";
    }

    /// <summary>
    /// Log Ticketing validate with broker failed event.
    /// </summary>
    public sealed class CasTicketValidateWithBrokerFailed : BaseCasActivityError<CasTicketValidateWithBrokerFailed>
    {
        /// <inheritdoc/>
        public override string EventErrorCode => "bka.ticketing.validate.failure.general";

        /// <inheritdoc/>
        public override string EventErrorMessage => "General failure validating ticket with broker";
    }
}
