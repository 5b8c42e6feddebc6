namespace Obrotro.Monitor.Pipeline
{
    /// <summary>
    /// This interface specifies functions and properties that a Pipeline object should implement.
    /// This is required/used by the PipelineManager
    /// </summary>
    public interface IPipeline : INamed, System.IDisposable
    {   
        /// <summary>
        /// This function stops the data gathering process in each provider.
        /// </summary>
        void StopDataMonitor();

        /// <summary>
        /// This function starts the data gathering process in each provider and hence begins the monitoring process.
        /// </summary>
        void StartDataMonitor();

        /// <summary>
        /// This method OPTIONALLY links up any event handlers in the pipeline after creation
        /// Generally this is called if the pipeline was created with no sinks/providers
        /// </summary>
        void SetupDataflow();

        /// <summary>
        /// This property provides a reference to the provider object in the pipeline.
        /// </summary>
        IPipelineProvider Provider
        {
            // There is one provider and possibly many sinks, and the provider pushes events to
            // each sink's handler.
            set;
            get;
        }

        /// <summary>
        /// This property provides a reference to the sink objects in the pipeline.
        /// </summary>
        IPipelineSink[] Sinks
        {
            // May be empty at creation, and SetupDataflow links them later.
            set;
            get;
        }
    }
}
