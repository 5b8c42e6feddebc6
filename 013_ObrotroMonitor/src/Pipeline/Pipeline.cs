using System;

namespace Obrotro.Monitor.Pipeline
{
    /// <summary>
    /// A pipeline as built from MonitorPlugin.config: one provider feeding its sinks.
    /// </summary>
    public class Pipeline : IPipeline
    {
        public string Name { get; set; }

        public IPipelineProvider Provider { get; set; }

        public IPipelineSink[] Sinks { get; set; }

        /// <summary>
        /// Names the provider after this pipeline and registers each sink with it.
        /// </summary>
        public void SetupDataflow()
        {
            Provider.PipelineName = Name;
            foreach (var sink in Sinks ?? new IPipelineSink[0])
            {
                Provider.RegisterSink(sink);
            }
        }

        public void StartDataMonitor()
        {
            Provider.StartDataMonitor();
        }

        public void StopDataMonitor()
        {
            Provider.StopDataMonitor();
        }

        public void Dispose()
        {
            (Provider as IDisposable)?.Dispose();
            foreach (var sink in Sinks ?? new IPipelineSink[0])
            {
                (sink as IDisposable)?.Dispose();
            }
        }
    }
}
