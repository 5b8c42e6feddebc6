/*
 * Describes one controller found in Active Directory: its name, DNS name, distinguished name, SID
 * and list of registrar endpoints.
 */
namespace Obrotro.Fenvavel.ADSupport
{
    using System.Collections.Generic;
    using System.Security.Principal;

    public interface IAgentADControllerInfo
    {
        string ControllerName { get; set; }
        string ControllerDns { get; set; }
        string ControllerDN { get; set; }
        SecurityIdentifier ControllerSid { get; set; }
        List<IAgentRegistrarEndpointInfo> ControllerRegistrarInfo { get; }
    }
}
