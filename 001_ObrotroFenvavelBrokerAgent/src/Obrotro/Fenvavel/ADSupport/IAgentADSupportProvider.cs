/*
 * Queries the directory for this computer's SID and parent OU, a computer's attributes by SID,
 * object DNs by GUID, and farms by GUID or DN; it is disposable.
 */
namespace Obrotro.Fenvavel.ADSupport
{
    using System;
    using System.Security.Principal;

    public interface IAgentADSupportProvider : IDisposable
    {
        string FindThisComputerSid();
        Guid? FindThisComputerParentOU();

        AgentComputerAttributes FindAttributesForComputerSid(string computerSid);

        IAgentADFarm Farm { get; }
        IAgentADFarm FindFarmByGuid(string farmGuid);
        IAgentADFarm FindFarmByDN(string distinguishedName);

        string FindObjectDN(string objectGuid);
    }
}
