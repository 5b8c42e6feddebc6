namespace Obrotro.Monitor.Pipeline
{
    /// <summary>
    /// This interface specifies properties and methods that should be implemented by the pipeline's provider.
    /// </summary>
    public interface IPipelineProvider : INamed
    {
        /// <summary>
        /// This function sets up the pipeline's sink object.
        /// Normally this is called during the pipeline start up.
        /// </summary>
        /// <param name="sink">sink is the object provided by the pipeline.</param>
        void RegisterSink(IPipelineSink sink);

        /// <summary>
        /// This function starts the data gathering process and hence initiates the monitoring process.
        /// </summary>
        void StartDataMonitor();

        /// <summary>
        /// This function stops the data gathering process.
        /// </summary>
        void StopDataMonitor();

        /// <summary>
        /// This property sets the pipeline name as created from the pipeline manager.
        /// Used by the pipeline object.
        /// </summary>
        string PipelineName
        {
            // Set by the pipeline manager before the pipeline uses it.
            set;
            get;
        }
    }
}
