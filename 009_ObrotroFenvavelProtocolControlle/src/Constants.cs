//------------------------------------------------------------------------------
// <summary>
// Constants shared by the controller contracts
// </summary>
//------------------------------------------------------------------------------
namespace Obrotro.Fenvavel.Protocol.Controller
{
    /// <summary>
    /// Constants shared by the controller contracts
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// XML namespace of the protocol contracts
        /// </summary>
        internal const string TRINITY_NAMESPACE = "http://schemas.vendor.example/CBP";
    }
}
