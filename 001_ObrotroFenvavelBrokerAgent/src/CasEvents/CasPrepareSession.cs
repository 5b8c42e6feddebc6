using Obrotro.Xaxd.DistributedTracing;

namespace Obrotro.Fenvavel.BrokerAgent.CasEvents
{
    /// <summary>
    /// Log Prepare Session event.
    /// </summary>
    public sealed class CasPrepareSession : BaseCasActivity<CasPrepareSession>
    {
        /// <inheritdoc/>
        public override CasComponent Component => CasComponent.VDA;

        /// <inheritdoc/>
        public override CasComponent DestinationComponent => CasComponent.VDA;

        /// <inheritdoc/>
        public override string EventType => "PrepareSession";

        /// <inheritdoc/>
        public override string EventStartCode => "bka.prepare.session.start";

        /// <inheritdoc/>
        public override string EventStartMessage => "Start of Prepare Session Call";

        /// <inheritdoc/>
        public override string EventEndCode => "bka.prepare.session.end";

        /// <inheritdoc/>
        public override string EventEndMessage => "End of Prepare Session Call";

        /// <inheritdoc/>
        public override string ToString() => "bka.prepare.session";
    }

    /// <summary>
    /// Log Prepare session validation error event.
    /// </summary>
    public sealed class CasPrepareSessionValidationError : BaseCasActivityError<CasPrepareSessionValidationError>
    {
        /// <inheritdoc/>
        public override string EventErrorCode => "bka.prepare.session.failure.validation";

        /// <inheritdoc/>
        public override string EventErrorMessage => "Failed to validate prepare session request";
    }

    /// <summary>
    /// Log Prepare session rejected error event.
    /// </summary>
    public sealed class CasPrepareSessionRejectedError : BaseCasActivityError<CasPrepareSessionRejectedError>
    {
        /// <inheritdoc/>
        public override string EventErrorCode => "bka.prepare.session.failure.rejected";

        /// <inheritdoc/>
        public override string EventErrorMessage => "Failed to accept launch";
    }
}
