/*
 * Creates Active Directory support providers, including a registry-based one.
 */
namespace Obrotro.Fenvavel.ADSupport
{
    using System.Security.Principal;

    public interface IAgentADSupport
    {
        IAgentADSupportProvider CreateProvider();

        IAgentADSupportProvider CreateVdaRegistryBasedProvider();
    }
}
