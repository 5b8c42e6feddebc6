namespace Obrotro.Fenvavel.Protocol.Worker
{
    /// <summary>
    /// Collection of a few constants
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// Every contract, fault and data type here shares this namespace; changing it breaks wire
        /// compatibility with existing peers.
        /// </summary>
        internal const string TRINITY_NAMESPACE = "http://schemas.obrotro.com/CBP";
    }
}
