namespace Obrotro.Fenvavel.BrokerAgent.WMI
{
    public interface IObrotroWmiObject
    {
        /// <summary>
        /// This is the common type that Publish and Revoke take, and callers set the ObjectId.
        /// </summary>
        string ObjectId { get; set; }
    }
}
