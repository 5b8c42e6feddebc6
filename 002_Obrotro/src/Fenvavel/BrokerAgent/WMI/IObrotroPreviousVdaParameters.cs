namespace Obrotro.Fenvavel.BrokerAgent.WMI
{
    /// <summary>
    /// This mirrors IObrotroVdaParameters member for member, with a "Previous" prefix and the same
    /// types and casing (PreviousDesktopid, PreviousLicenseServerport). A property added to one
    /// needs its twin in the other.
    /// </summary>
    public interface IObrotroPreviousVdaParameters : IObrotroWmiObject
    {
        string PreviousProductEdition { get; set; }
        string PreviousDesktopid { get; set; }
        string PreviousProductLicenseName { get; set; }
        string PreviousLicensingModel { get; set; }
        string PreviousLicenseBurninDate { get; set; }
        string PreviousLicenseServerName { get; set; }
        int PreviousLicenseServerport { get; set; }
        bool PreviousHasValidLicense { get; set; }
        string PreviousDesktopKind { get; set; }
        string[] PreviousDesktopTags { get; set; }
        string PreviousDesktopGroupName { get; set; }
        string PreviousDesktopGroupId { get; set; }
        string PreviousFarmName { get; set; }
        string PreviousFarmId { get; set; }
        string PreviousBrokerVersion { get; set; }
        string PreviousDesktopCatalogId { get; set; }
        string PreviousDesktopCatalogName { get; set; }
        /// <summary>
        /// This is an int, as in the current set, even though the neighbouring flags are bool.
        /// </summary>
        int PreviousIsRegistered { get; set; }
        string PreviousRegisteredTime { get; set; }
        string PreviousCbpVersion { get; set; }
        bool PreviousInHighAvailabilityMode { get; set; }
        string PreviousHypervisorConnectionName { get; set; }
        string PreviousHypervisorConnectionId { get; set; }
        string PreviousAssignmentType { get; set; }
        string PreviousAgentOperationMode { get; set; }
        string PreviousBrokeredSessionMode { get; set; }
        string PreviousRegisteredDdcFqdn { get; set; }
        bool PreviousImageOutOfDate { get; set; }
        string PreviousSiteDiscoveryMethod { get; set; }
        string PreviousDefinedFeatures { get; set; }
        string PreviousEnabledFeatures { get; set; }
    }
}
