/*
 * Settable address, binding and contract of one registrar endpoint, with no validation.
 */
namespace Obrotro.Fenvavel.ADSupport
{
    public class RegistrarEndpointInfo : IAgentRegistrarEndpointInfo
    {
        public string Address { get; set; }
        public string Binding { get; set; }
        public string Contract { get; set; }
    }
}
