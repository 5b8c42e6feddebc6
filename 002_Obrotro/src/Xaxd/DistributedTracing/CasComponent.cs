/*
 * Names the components a CAS event can come from or go to.
 */
namespace Obrotro.Xaxd.DistributedTracing
{
    public enum CasComponent
    {
        VDA,
        HDX_Engine,
        FENVAVEL
    }
}
