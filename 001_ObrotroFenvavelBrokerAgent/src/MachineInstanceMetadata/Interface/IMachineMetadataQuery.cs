namespace Obrotro.Fenvavel.BrokerAgent.MachineInstanceMetadata.Interface
{
    #region Namespace Inclusion

    using System.Threading;
    using System.Threading.Tasks;

    #endregion

    /// <summary>
    /// Provider interface for machine metadata
    /// </summary>
    public interface IMachineMetadataQuery
    {
        /// <summary>
        /// Gets value indicating the endpoint of the machine metadata provider 
        /// </summary>
        string Name { get; }

        /// <summary>
        ///  Interface to start mahicne metadata query
        /// </summary>
        /// <param name="ct">Cancellation token to stop the queyr task</param>
        /// <returns>Async Task holding started query task </returns>
        Task<IMachineMetadata> StartMachineMetadataQuery(CancellationToken ct);
    }
}
