/*
 * Element and key names for workstation state, licensing, desktop group, farm and session
 * brokering data. Several string values differ from their constant names, so code that matches on
 * text must use the values.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public static class KeyName
    {
        public const string Workstation = "Workstation";
        public const string WorkstationStateValuesElement = "StateValues";
        public const string DesktopIdElement = "DesktopId";
        public const string ProductLicenseNameElement = "ProductLicenseName";
        public const string ProductEditionElement = "ProductEdition";
        public const string LicensingModelElement = "LicensingModel";
        public const string LicenseBurnInDateElement = "LicenseBurnInDate";
        public const string LicenseServerNameElement = "LicenseServerName";
        public const string LicenseServerPortElement = "LicenseServerPort";
        public const string HasValidLicenseElement = "HasValidLicense";
        /// <summary>
        /// GroupNameElement maps to DesktopGroup and GroupIdElement maps to DesktopGroupId, not to
        /// Group names.
        /// </summary>
        public const string GroupNameElement = "DesktopGroup";
        public const string FarmNameElement = "FarmName";
        public const string GroupIdElement = "DesktopGroupId";
        public const string FarmIdElement = "FarmId";
        public const string ProtocolElement = "Protocol";
        public const string Session = "Session";
        public const string SessionBrokering = "Brokering";
        /// <summary>
        /// These two extend the Brokering key with a dot and a sub-name.
        /// </summary>
        public const string SessionBrokeredUserSid = "Brokering.UserSid";
        public const string SessionBrokeringRef = "Brokering.ControllerSessionID";
    }
}
