/*
 * Manages the lifecycle of one PipelineManager built from MonitorPlugin.config, which sits beside
 * the assembly. StartPlugin resets the flags and restart budget, subscribes HandlePluginException
 * to the static _exceptionHandler and calls Start. Start and Stop share a static lock, so pipeline
 * creation and disposal never overlap. Start failures, and anything invoked through
 * _exceptionHandler, lead either to a restart on a new thread while the budget lasts or to a stop.
 * Dispose or the finalizer stops the pipeline and unsubscribes the handler once.
 */
using Obrotro.Fenvavel.BrokerAgent;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Monitor.Pipeline;
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Obrotro.Monitor.VdaPlugin
{
    public class MonitorVdaPlugin : IDisposable
    {
        public delegate void PluginExceptionHandler(Object sender, Exception ex);
        public static readonly string PluginConfigName = "MonitorPlugin.config";

        private const string PluginCdfModuleName = "MonitorVdaPlugin";
        private const long RESTART_ATTEMPTS = 3;

        /// <summary>
        /// Static and shared by every instance: each StartPlugin call adds a subscription, and
        /// DisposePlugin removes one.
        /// </summary>
        public static PluginExceptionHandler _exceptionHandler = null;

        /// <summary>
        /// Static, so Start and Stop are serialized across all instances, not only within this one.
        /// </summary>
        private static object _startStopRootObject = new object();

        private bool _disposed = false;
        private PipelineManager _pipelineManager = null;
        /// <summary>
        /// Remaining restarts; StartPlugin sets it to three and HandlePluginException counts it
        /// down.
        /// </summary>
        private long _canRestart;
        private bool _stopReceived = false;

        ~MonitorVdaPlugin()
        {
            DisposePlugin();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            DisposePlugin();
        }

        /// <summary>
        /// We need to check if this exception is due to LIC changes or something else and act accordingly
        /// If it is something else we need to restart once and attempt to create the pipeline
        /// if it succeeds then it will reset the restart flag
        /// </summary>
        /// <param name="sender">plugin object</param>
        /// <param name="ex">Exception object</param>
        public void HandlePluginException(Object sender, Exception ex)
        {
            // A BadConfigurationException sets _stopReceived, which forces the stop branch and
            // also makes later Start calls do nothing.
            if (ex is Monitor.Diagnostics.Exceptions.ServiceNotRunningException)
            {
                return;  // Ignore this exception
            }
            else if (ex is Monitor.Diagnostics.Exceptions.BadConfigurationException)
            {
                _stopReceived = true;
            }

            // Example: after StartPlugin the budget is 3, so three failures trigger restarts and
            // the fourth stops the plugin. Restart and stop run on new threads, so a failing Start
            // does not recurse into another Start on the same stack.
            if (_canRestart > 0 && !_stopReceived) // Stop repeating if exception happens in Restart action.
            {
                Log.Plugin.TraceInformation("MonitorVdaPlugin attempting to restart ...");

                // Restart once in case WcfPipeline is still not ready.
                _canRestart = Interlocked.Decrement(ref _canRestart);
                (new Thread(RestartPlugin)).Start();
            }
            else
            {
                Log.Plugin.TraceInformation("MonitorVdaPlugin stopping ...");
                (new Thread(this.Stop)).Start();
            }
        }

        public void StartPlugin()
        {
            _disposed = false;
            _stopReceived = false;
            _canRestart = RESTART_ATTEMPTS;

            _exceptionHandler += HandlePluginException;

            Log.Plugin.TraceInformation("MonitorVdaPlugin create");

            _pipelineManager = null;
            this.Start();
        }

        public void StopPlugin()
        {
            this.Stop();
            Log.Plugin.TraceInformation("Monitor VDA plugin stopped successfully");
        }

        private void RestartPlugin()
        {
            this.Stop();
            this.Start();
        }

        private void Start()
        {
            if (!_stopReceived)
            {
                try
                {
                    lock (_startStopRootObject)
                    {
                        // The null check makes Start do nothing while a pipeline exists; Stop must
                        // clear the field before a new pipeline can be built.
                        if (_pipelineManager == null)
                        {
                            _pipelineManager = new PipelineManager();
                            string configFilePath = Path.Combine(
                                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                                PluginConfigName);
                            Log.Plugin.TraceInformation(configFilePath);
                            _pipelineManager.Setup(configFilePath, "unity");
                            _pipelineManager.Start();

                            Log.Plugin.TraceInformation("MonitorVdaPlugin started");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Plugin.TraceError("MonitorVdaPlugin cannot be started, {0}", ex.Message);
                    this.HandlePluginException(this, ex);
                }
            }
        }

        private void Stop()
        {
            lock (_startStopRootObject)
            {
                Log.Plugin.TraceInformation("Stop plugin received");
                if (_pipelineManager != null)
                {
                    try {
                        Log.Plugin.TraceInformation("Disposing pipeline");
                        _pipelineManager.Dispose();
                    }
                    catch (System.InvalidOperationException ex)
                    {
                        Log.Plugin.TraceError("Unexpected Condition found while disposing the PipelineManager. Message: {0}", ex.ToString());
                    }
                    // Cleared even when Dispose threw InvalidOperationException, so the next Start
                    // builds a fresh pipeline.
                    _pipelineManager = null;
                }
            }
        }

        private void DisposePlugin()
        {
            // Prevents a second run when Dispose is followed by the finalizer or called again;
            // StartPlugin clears the flag, so a restarted instance can be disposed again.
            if (!_disposed)
            {
                _disposed = true;
                this.Stop();
                _exceptionHandler -= HandlePluginException;
                Log.Plugin.TraceInformation("MonitorVdaPlugin terminated");
            }
        }

    }
}
