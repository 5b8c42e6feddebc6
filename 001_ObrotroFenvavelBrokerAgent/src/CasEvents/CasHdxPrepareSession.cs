using Obrotro.Xaxd.DistributedTracing;

namespace Obrotro.Fenvavel.BrokerAgent.CasEvents
{
    /// <summary>
    /// Log Prepare Session event.
    /// </summary>
    public sealed class CasHdxPrepareSession : BaseCasActivity<CasHdxPrepareSession>
    {
        /// <inheritdoc/>
        public override CasComponent Component => CasComponent.VDA;

        /// <inheritdoc/>
        public override CasComponent DestinationComponent => CasComponent.HDX_Engine;

        /// <inheritdoc/>
        public override string EventType => "HdxPrepare";

        /// <inheritdoc/>
        public override string EventStartCode => "bka.hdx.prepare.start";

        /// <inheritdoc/>
        public override string EventStartMessage => "Start of HDX Prepare Call";

        /// <inheritdoc/>
        public override string EventEndCode => "bka.hdx.prepare.end";

        /// <inheritdoc/>
        public override string EventEndMessage => "End of HDX Prepare Call";

        /// <inheritdoc/>
        public override string ToString() => "bka.hdx.prepare";
    }

    /// <summary>
    /// Log Prepare Session error event.
    /// </summary>
    public sealed class CasHdxPrepareSessionError : BaseCasActivityError<CasHdxPrepareSessionError>
    {
        /// <inheritdoc/>
        public override string EventErrorCode => "bka.hdx.prepare.failure.general";

        /// <inheritdoc/>
        public override string EventErrorMessage => "HDX Prepare failure";
    }
}
