/*
 * Plain holder for one directory controller's names, SID and registrar endpoints. The endpoint
 * list is created once and filled in place, and it cannot be replaced.
 */
using System.Collections.Generic;
using System.Security.Principal;

namespace Obrotro.Fenvavel.ADSupport
{
    public class ADControllerInfo : IAgentADControllerInfo
    {
        private readonly List<IAgentRegistrarEndpointInfo> m_ControllerRegistrarInfo = new List<IAgentRegistrarEndpointInfo>();

        public string ControllerName { get; set; }
        public string ControllerDns { get; set; }
        public string ControllerDN { get; set; }
        public SecurityIdentifier ControllerSid { get; set; }
        public List<IAgentRegistrarEndpointInfo> ControllerRegistrarInfo => m_ControllerRegistrarInfo;
    }
}
