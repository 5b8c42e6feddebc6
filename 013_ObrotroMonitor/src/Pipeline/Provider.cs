using System;
using System.Collections.Generic;
using Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Monitor.Pipeline
{
    /// <summary>
    /// Base of every pipeline provider: it collects data and hands each container to the handlers
    /// of the sinks registered with it. A sink whose handler keeps failing (SinkManager's limit) is
    /// dropped from the provider.
    /// </summary>
    public abstract class Provider : IPipelineProvider, IDisposable
    {
        private readonly List<SinkManager> _sinks = new List<SinkManager>();

        public string Name { get; set; }

        public string PipelineName { get; set; }

        public void RegisterSink(IPipelineSink sink)
        {
            lock (_sinks)
            {
                _sinks.Add(new SinkManager(sink));
            }
        }

        public abstract void StartDataMonitor();

        public abstract void StopDataMonitor();

        /// <summary>
        /// Passes the container to every registered sink in turn; an exception in one sink is
        /// traced and does not keep the data from the others.
        /// </summary>
        protected void SendData(IDataContainer data)
        {
            SinkManager[] sinks;
            lock (_sinks)
            {
                sinks = _sinks.ToArray();
            }
            foreach (var sinkManager in sinks)
            {
                try
                {
                    sinkManager.Sink.EventHandler(this, data);
                }
                catch (Exception e)
                {
                    Plugin.TraceError("Provider '{0}': sink '{1}' failed: {2}", Name, sinkManager.Sink.Name, e.Message);
                    if (!sinkManager.CheckErrors())
                    {
                        Plugin.TraceError("Provider '{0}': sink '{1}' keeps failing and is removed", Name, sinkManager.Sink.Name);
                        lock (_sinks)
                        {
                            _sinks.Remove(sinkManager);
                        }
                    }
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
