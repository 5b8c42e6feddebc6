/*
 * Address, binding and contract text describing one registrar endpoint.
 */
namespace Obrotro.Fenvavel.ADSupport
{
    public interface IAgentRegistrarEndpointInfo
    {
        string Address { get; set; }
        string Binding { get; set; }
        string Contract { get; set; }
    }
}
