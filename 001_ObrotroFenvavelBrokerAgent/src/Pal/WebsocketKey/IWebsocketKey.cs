namespace Obrotro.Fenvavel.BrokerAgent.Pal.WebsocketKey
{
    /// <summary>
    /// API to trigger NGS Key Update.
    /// </summary>
    public interface IWebsocketKey
    {
        /// <summary>
        /// Triggers the websocket key update.
        /// </summary>
        void TriggerWebsocketKeyUpdate();
    }
}
