using System;
using System.Threading;
using Obrotro.Monitor.VdaPlugin.VdaCommands;

namespace Obrotro.Monitor.VdaPlugin
{
    /// <summary>
    /// Base for timer-driven providers. A subclass assigns dataCollection, and only an explicit
    /// Dispose releases it.
    /// </summary>
    abstract class AutoReconnetBaseProvider : IDisposable
    {
        public Timer dataCollection;
        public abstract bool IsInitialized { get; }
        public abstract VdaEventPayload Aggregate { get; }

        /// <summary>
        /// Collect function invoked with the constant frequency.
        /// </summary>
        /// <param name="state"> Infomration sent to this tap.</param>
        public abstract void OnCollect(object state);

        protected bool isSimulationMode;
        private bool isDisposed;

        /// <summary>
        /// Dispose function virtual implementation
        /// </summary>
        /// <param name="disposing">True when called by external classes and false when called by GC</param>
        private void Dispose(bool disposing)
        {
            // The flag turns repeated Dispose calls into no-ops.
            if (!isDisposed)
            {
                // The timer is touched only on explicit disposal, because a finalizer must not use
                // other managed objects.
                if (disposing)
                {
                    if (dataCollection != null)
                    {
                        dataCollection.Dispose();
                        dataCollection = null;
                    }
                }

                isDisposed = true;
            }
        }

        /// <summary>
        /// Releases the data collection timer.
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            // Cleanup has already run, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer of the provider.
        /// </summary>
        ~AutoReconnetBaseProvider()
        {
            Dispose(false);
        }
    }
}
