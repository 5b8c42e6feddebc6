/*
 * Abstract base for providers that gather resource data and expose it as one aggregated payload.
 * Subclasses supply whether they are initialized, whether collection can run, the aggregate
 * itself, and OnCollect, whose object-state signature matches a Threading.Timer callback. The
 * three feature flags are set true in the constructor, and the machine and process flags always
 * return true. Disposing releases the shared timer field.
 */
using Obrotro.Monitor;
using System;
using System.Threading;
using Obrotro.Monitor.VdaPlugin.VdaCommands;

namespace Obrotro.Monitor.VdaPlugin
{
    internal abstract class ResourceDataProvider : IDisposable
    {
        /// <summary>
        /// Set to null on dispose, so code that reads it afterwards sees null rather than a
        /// disposed timer.
        /// </summary>
        public System.Threading.Timer dataCollection;
        protected bool isSimulationMode;
        protected string simulationDataFile;
        private bool isDisposed;

        public abstract bool IsInitialized { get; }

        public abstract VdaEventPayload Aggregate { get; }

        public abstract bool CanCollect { get; }
        public bool ResourceUtilizationFeatureEnabled { get; private set; }
        public bool ProactiveNotificationsV2FeatureEnabled { get; private set; }
        public bool DiskOperationsFeatureEnabled { get; private set; }
        public bool MachineDataCollectionEnabled
        {
            get { return true; }
        }
        public bool ProcessDataCollectionEnabled
        {
            get { return true; }
        }

        public ResourceDataProvider()
        {
            // Resource utilization monitoring feature is always enabled.
            this.ResourceUtilizationFeatureEnabled = true;
            // Proactive notification v2 is always enabled.
            this.ProactiveNotificationsV2FeatureEnabled = true;
            // Disk operations monitoring feature is always enabled.
            this.DiskOperationsFeatureEnabled = true;
        }

        public abstract void OnCollect(object state);

        /// <summary>
        /// The body runs only once; the timer is released only on an explicit Dispose, not from the
        /// finalizer.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                if (disposing)
                {
                    if (dataCollection != null)
                    {
                        dataCollection.Dispose();
                        dataCollection = null;
                    }
                }
                this.isDisposed = true;
            }
        }

        public virtual void Dispose()
        {
            Dispose(true);
            // The timer is already released, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        ~ResourceDataProvider()
        {
            Dispose(false);
        }
    }
}
