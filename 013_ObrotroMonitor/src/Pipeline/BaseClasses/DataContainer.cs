using Obrotro.Monitor.Pipeline;
namespace Obrotro.Monitor.Pipeline.BaseClasses
{
    /// <summary>
    /// Container that holds application monitoring data and provider information for the data.
    /// </summary>
    public class DataContainer : IDataContainer
    {
        public DataContainer(string pipelineName, string providerName)
        {
            // Both names are stored as given. Null or empty is accepted here without any check.
            PipelineName = pipelineName;
            ProviderName = providerName;
        }
        /// <summary>
        /// Pipeline name which the data comes from.
        /// </summary>
        public string PipelineName { get; set; }
        /// <summary>
        /// Provider name which generates the data.
        /// </summary>
        public string ProviderName { get; set; }
    }
}
