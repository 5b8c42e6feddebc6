/*
 * Builds a Unity container from either the application's configuration or a named section of a
 * given config file, resolves every registered IPipeline, calls SetupDataflow on each and keeps
 * them in a list. Setup must run before Start and Stop, which walk that list in order, and Dispose
 * stops everything, disposes each pipeline and then the container. The container is guarded by a
 * lock object, while the pipeline list is used without locking.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using System.Linq;
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Monitor.Diagnostics.Exceptions;
using Unity;
using Unity.Extension;
using Unity.Resolution;
using Microsoft.Practices.Unity.Configuration;

namespace Obrotro.Monitor.Pipeline
{
    /// <summary>
    /// Manages the list of pipelines, including container resolution, instantiation, setup and execution.
    /// </summary>
    public sealed class PipelineManager : IDisposable
    {
        /// <summary>
        /// Created lazily by the first Setup call, reused by later ones, and nulled again by
        /// Dispose.
        /// </summary>
        private IUnityContainer _container;
        private readonly object _containerRoot = new object();

        private IList<IPipeline> _pipelines;
        private bool _disposed;

        public PipelineManager()
        {
            _pipelines = new List<IPipeline>();
        }
        /// <summary>
        /// Gets Provider Object of respective ProviderName provided in argument.
        /// </summary>
        /// <param name="providerName"></param>
        /// <returns></returns>
        public Provider GetProviderByName(string providerName)
        {
            // Compares the argument with each pipeline's Name using case-sensitive ordinal Equals;
            // no match makes Find return null so the .Provider access throws
            // NullReferenceException, and a provider that is not a Provider comes back null.
            return (_pipelines as List<IPipeline>).Find(x => x.Name.Equals(providerName)).Provider as Provider;
        }

        public void Setup()
        {
            // Both arguments null selects the default Unity section of the application's own
            // configuration file.
            Setup(null, null);
        }

        /// <summary>
        /// Given a configuration provides container resolution, instantiation and setup.
        /// </summary>
        public void Setup(string configFilePath, string configSection)
        {
            IEnumerable<IPipeline> pipelines = null;
            lock (_containerRoot)
            {
                // Configuration is loaded only on the first call, and later calls go straight to
                // resolution against the existing container.
                if (_container == null)
                {
                    _container = new UnityContainer();

                    _container.AddExtension(new Diagnostic());

                    Plugin.TraceInformation("Loading Pipeline Configurations based on MS Unity");

                    if (String.IsNullOrEmpty(configFilePath) && String.IsNullOrEmpty(configSection))
                    {
                        _container.LoadConfiguration();
                    }
                    else
                    {
                        // Whitespace-only values pass the IsNullOrEmpty test above but fail here,
                        // so (" ", null) throws for configFilePath.
                        if (String.IsNullOrWhiteSpace(configFilePath))
                        {
                            throw new ArgumentNullException("configFilePath");
                        }
                        if (String.IsNullOrWhiteSpace(configSection))
                        {
                            throw new ArgumentNullException("configSection");
                        }
                        ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap
                        {
                            ExeConfigFilename = configFilePath
                        };
                        Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                        UnityConfigurationSection section = (UnityConfigurationSection)configuration.GetSection(configSection);
                        _container.LoadConfiguration(section);
                    }
                }
                // Resolution and ToList run while holding the lock, so they cannot overlap Dispose
                // tearing down the container.
                pipelines = _container.ResolveAll<IPipeline>().ToList();
            }

            Plugin.TraceInformation("Loaded a total of {0} pipelines.", pipelines.Count());

            foreach (var pipeline in pipelines)
            {
                Plugin.TraceInformation("Setting up pipeline '{0}'.", (!String.IsNullOrWhiteSpace(pipeline.Name)) ? pipeline.Name : "[Unnamed]");
                // If SetupDataflow throws, this pipeline and the ones after it are not added,
                // while earlier ones stay in the list.
                pipeline.SetupDataflow();
                // Appends without clearing, so a second Setup call adds whatever the container
                // resolves on top of the existing entries.
                _pipelines.Add(pipeline);
            }
        }

        /// <summary>
        /// Starts data monitoring and collection. Needs to be called after the setup.
        /// </summary>
        public void Start()
        {
            Plugin.TraceInformation("Starting data monitoring and collection.");
            foreach (var pipeline in _pipelines)
            {
                // An exception from one pipeline ends the loop and leaves the later pipelines
                // unstarted.
                pipeline.StartDataMonitor();
            }
        }

        /// <summary>
        /// Stops the data monitoring, collecting and processing.
        /// </summary>
        public void Stop()
        {
            Plugin.TraceInformation("Stopping data monitoring and collection.");
            foreach (var pipeline in _pipelines)
            {
                pipeline.StopDataMonitor();
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        private void Dispose(bool dispose)
        {
            if (!_disposed)
            {
                if (dispose)
                {
                    // Stops every pipeline's monitor before any pipeline or the container is
                    // disposed.
                    Stop();
                    foreach (var pipeline in _pipelines)
                    {
                        pipeline.Dispose();
                    }
                    lock (_containerRoot)
                    {
                        Plugin.TraceInformation("Disposing Unity Container from thread {0}", Thread.CurrentThread.ManagedThreadId);
                        if (_container != null)
                        {
                            _container.Dispose();
                            _container = null;
                        }
                    }
                }
                // Any later Dispose call becomes a no-op once this is set.
                _disposed = true;
            }
        }
    }
}
