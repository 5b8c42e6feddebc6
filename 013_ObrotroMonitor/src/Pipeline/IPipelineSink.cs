namespace Obrotro.Monitor.Pipeline
{
    /// <summary>
    /// This interface specifies the events a given object that implements this interface must support
    /// </summary>
    public interface IPipelineSink : INamed
    {
        /// <summary>
        /// EventHandler property is used to get a reference to handler that will be used by the provider object to send events
        /// </summary>
        ProviderHandler EventHandler { get; }
    }
}
