using Obrotro.Xaxd.DistributedTracing;

namespace Obrotro.Fenvavel.BrokerAgent.CasEvents
{
    /// <summary>
    /// Log Plugin prepare session event.
    /// </summary>
    public sealed class CasPluginNotifyPrepareSession : BaseCasActivity<CasPluginNotifyPrepareSession>
    {
        /// <inheritdoc/>
        public override CasComponent Component => CasComponent.VDA;

        /// <inheritdoc/>
        public override CasComponent DestinationComponent => CasComponent.VDA;

        /// <inheritdoc/>
        public override string EventType => "PluginPrepare";

        /// <inheritdoc/>
        public override string EventStartCode => "bka.plugin.notify.start";

        /// <inheritdoc/>
        public override string EventStartMessage => "Start of Plugin Notification";

        /// <inheritdoc/>
        public override string EventEndCode => "bka.plugin.notify.end";

        /// <inheritdoc/>
        public override string EventEndMessage => "End of Plugin Notification";

        /// <inheritdoc/>
        public override string ToString() => "bka.plugin.notify";

        /// <inheritdoc/>
        public override bool Verbose => true;
    }
}
