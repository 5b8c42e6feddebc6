namespace Obrotro.Fenvavel.BrokerAgent.WMI
{
    public interface IObrotroVersionInformation : IObrotroWmiObject
    {
        /// <summary>
        /// The version details come as one XML string, not as separate properties.
        /// </summary>
        string VdaVersionInformationXml { get; set; }
    }
}
