namespace Obrotro.Fenvavel.BrokerAgent.WMI
{
    /// <summary>
    /// This does not extend IObrotroWmiObject, so it goes to IWmiHelper.Fire and cannot be
    /// published.
    /// </summary>
    public interface IObrotroVdaRegistrationEvent
    {
        int EventType { get; set; }
    }
}
