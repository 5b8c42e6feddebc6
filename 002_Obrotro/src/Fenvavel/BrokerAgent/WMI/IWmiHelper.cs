namespace Obrotro.Fenvavel.BrokerAgent.WMI
{
    public interface IWmiHelper
    {
        /// <summary>
        /// Fire accepts only registration events, while Publish and Revoke accept any
        /// IObrotroWmiObject.
        /// </summary>
        void Fire(IObrotroVdaRegistrationEvent evt);
        void Publish(IObrotroWmiObject obj);
        void Revoke(IObrotroWmiObject obj);
    }
}
