namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// Directory lookups go through the local LDAP proxy service; the registry-based provider
    /// takes its controllers from the VDA's configured list instead.
    /// </summary>
    public class LinuxAgentADSupport : IAgentADSupport
    {
        public IAgentADSupportProvider CreateProvider()
        {
            return new LinuxAgentADSupportProvider();
        }

        public IAgentADSupportProvider CreateVdaRegistryBasedProvider()
        {
            return new LinuxVdaRegistryBasedADProvider();
        }
    }
}
