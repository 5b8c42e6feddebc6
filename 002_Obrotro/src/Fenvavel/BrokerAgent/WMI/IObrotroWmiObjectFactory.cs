namespace Obrotro.Fenvavel.BrokerAgent.WMI
{
    public interface IObrotroWmiObjectFactory
    {
        IObrotroVdaParameters CreateObrotroVdaParameters();
        IObrotroPreviousVdaParameters CreateObrotroPreviousVdaParameters();
        IObrotroVersionInformation CreateObrotroVersionInformation();
        /// <summary>
        /// This is the only create call with an argument: the registration type the event carries.
        /// </summary>
        IObrotroVdaRegistrationEvent CreateObrotroVdaRegistrationEvent(VdaRegistrationType type);
    }
}
