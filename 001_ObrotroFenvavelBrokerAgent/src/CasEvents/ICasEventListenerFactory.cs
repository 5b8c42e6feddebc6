namespace Obrotro.Fenvavel.BrokerAgent.CasEvents
{
    /// <summary>
    /// Interface Cas event listener factory.
    /// </summary>
    public interface ICasEventListenerFactory
    {
        /// <summary>
        /// Creates the cas event listener.
        /// </summary>
        /// <param name="informationManager">The information manager.</param>
        /// <returns>Cas Listner instance.</returns>
        ICasEventListener CreateCasEventListener(IInformationManager informationManager);
    }
}
