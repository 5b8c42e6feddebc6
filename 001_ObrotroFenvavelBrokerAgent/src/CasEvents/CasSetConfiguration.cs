using Obrotro.Xaxd.DistributedTracing;

namespace Obrotro.Fenvavel.BrokerAgent.CasEvents
{
    /// <summary>
    /// Log Set Configuration event.
    /// </summary>
    public sealed class CasSetConfiguration : BaseCasActivity<CasSetConfiguration>
    {
        /// <inheritdoc/>
        public override CasComponent Component => CasComponent.VDA;

        /// <inheritdoc/>
        public override CasComponent DestinationComponent => CasComponent.VDA;

        /// <inheritdoc/>
        public override string EventType => "SetConfiguration";

        /// <inheritdoc/>
        public override string EventStartCode => "bka.set.configuration.start";

        /// <inheritdoc/>
        public override string EventStartMessage => "Start of Set Configuration Call";

        /// <inheritdoc/>
        public override string EventEndCode => "bka.set.configuration.end";

        /// <inheritdoc/>
        public override string EventEndMessage => "End of Set Configuration Call";

        /// <inheritdoc/>
        public override string ToString() => "bka.set.configuration";
    }

    /// <summary>
    /// Log Set Configuration error event.
    /// </summary>
    public sealed class CasSetConfigurationPolicyError : BaseCasActivityError<CasSetConfigurationPolicyError>
    {
        /// <inheritdoc/>
        public override string EventErrorCode => "bka.set.configuration.failure.policy";

        /// <inheritdoc/>
        public override string EventErrorMessage => "Failed to configure vda policy";
    }

    /// <summary>
    /// Log Unknown error event.
    /// </summary>
    public sealed class CasSetConfigurationUnknownError : BaseCasActivityError<CasSetConfigurationUnknownError>
    {
        /// <inheritdoc/>
        public override string EventErrorCode => "bka.set.configuration.failure";

        /// <inheritdoc/>
        public override string EventErrorMessage => "Failed to configure vda";
    }
}
