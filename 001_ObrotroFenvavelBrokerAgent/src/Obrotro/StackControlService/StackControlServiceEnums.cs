namespace Obrotro.StackControlService
{
    /// <summary>
    /// HDX transport selection.
    /// </summary>
    public enum HDX_OVER_UDP
    {
        /// <summary>
        /// These values match the enum of the same name in the callback namespace; a cast between
        /// the two relies on the numbers staying identical.
        /// </summary>
        USE_TCP = 0,
        USE_UDP = 1,
        UDP_WITH_FALLBACK_TO_TCP = 2,
    }

    /// <summary>
    /// Address types.
    /// </summary>
    public enum IP_ADDRESS_TYPE
    {
        IP_ADDRESS_TYPE_IPV4 = 0,
        IP_ADDRESS_TYPE_IPV6 = 1,
        IP_ADDRESS_TYPE_FQDN = 2,
    }
}
