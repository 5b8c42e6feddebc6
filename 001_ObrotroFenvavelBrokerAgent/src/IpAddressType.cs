/*
 * Kinds of address form. None is the zero default.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public enum IpAddressType
    {
        None,
        Ipv4,
        Ipv6,
        FQDN,
    }
}
