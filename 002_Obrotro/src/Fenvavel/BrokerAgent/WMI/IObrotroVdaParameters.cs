namespace Obrotro.Fenvavel.BrokerAgent.WMI
{
    /// <summary>
    /// It extends IObrotroWmiObject, so it can be handed to IWmiHelper.Publish and Revoke.
    /// </summary>
    public interface IObrotroVdaParameters : IObrotroWmiObject
    {
        string ProductEdition { get; set; }
        string Desktopid { get; set; }
        string ProductLicenseName { get; set; }
        string LicensingModel { get; set; }
        string LicenseBurninDate { get; set; }
        string LicenseServerName { get; set; }
        int LicenseServerport { get; set; }
        bool HasValidLicense { get; set; }
        string DesktopKind { get; set; }
        string[] DesktopTags { get; set; }
        string DesktopGroupName { get; set; }
        string DesktopGroupId { get; set; }
        string FarmName { get; set; }
        string FarmId { get; set; }
        string BrokerVersion { get; set; }
        string DesktopCatalogId { get; set; }
        string DesktopCatalogName { get; set; }
        /// <summary>
        /// IsRegistered is an int, while HasValidLicense, InHighAvailabilityMode and ImageOutOfDate
        /// are bool. DesktopTags is the only array.
        /// </summary>
        int IsRegistered { get; set; }
        string RegisteredTime { get; set; }
        string CbpVersion { get; set; }
        bool InHighAvailabilityMode { get; set; }
        string HypervisorConnectionName { get; set; }
        string HypervisorConnectionId { get; set; }
        string AssignmentType { get; set; }
        string AgentOperationMode { get; set; }
        string BrokeredSessionMode { get; set; }
        string RegisteredDdcFqdn { get; set; }
        bool ImageOutOfDate { get; set; }
        string SiteDiscoveryMethod { get; set; }
        string DefinedFeatures { get; set; }
        string EnabledFeatures { get; set; }
    }
}
