namespace Obrotro.Monitor.Pipeline
{
    /// <summary>
    /// This interface is a place holder to also store the object providers.
    /// </summary>
    public interface IDataContainer
    {
        /// <summary>
        /// Together these let a sink trace which pipeline and provider sent a payload.
        /// </summary>
        string PipelineName { get; set; }
        string ProviderName { get; set; }
    }


    /// <summary>
    /// This delegate provides the signature that must be used while creating a provider event.
    /// </summary>
    /// <param name="sender">sender object represents the provider</param>
    /// <param name="payload">object payload represents a data container or structure being passed to the sink.</param>
    public delegate void ProviderHandler(object sender, IDataContainer payload);
}
