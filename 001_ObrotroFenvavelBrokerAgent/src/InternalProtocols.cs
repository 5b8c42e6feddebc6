/*
 * Names of the two internal protocols, ICA and RDP, as plain strings.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public static class InternalProtocols
    {
        public const string IcaProtocol = "ICA";

        public const string RdpProtocol = "RDP";
    }
}
