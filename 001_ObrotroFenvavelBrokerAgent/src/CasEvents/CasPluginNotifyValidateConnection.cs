using Obrotro.Xaxd.DistributedTracing;

namespace Obrotro.Fenvavel.BrokerAgent.CasEvents
{
    /// <summary>
    /// Log Plugin validate connection event.
    /// </summary>
    public sealed class CasPluginNotifyValidateConnection : BaseCasActivity<CasPluginNotifyValidateConnection>
    {
        /// <inheritdoc/>
        public override CasComponent Component => CasComponent.VDA;

        /// <inheritdoc/>
        public override CasComponent DestinationComponent => CasComponent.VDA;

        /// <inheritdoc/>
        public override string EventType => "PluginValidate";

        /// <inheritdoc/>
        public override string EventStartCode => "bka.plugin.validate.start";

        /// <inheritdoc/>
        public override string EventStartMessage => "Start of Plugin Notification";

        /// <inheritdoc/>
        public override string EventEndCode => "bka.plugin.validate.end";

        /// <inheritdoc/>
        public override string EventEndMessage => "End of Plugin Notification";

        /// <inheritdoc/>
        public override string ToString() => "bka.plugin.validate";

        /// <inheritdoc/>
        public override bool Verbose => true;
    }
}
