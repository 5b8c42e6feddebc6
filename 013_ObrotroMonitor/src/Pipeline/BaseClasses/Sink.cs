using System;
using System.Threading;
using Obrotro.Monitor.Pipeline;

namespace Obrotro.Monitor.Pipeline.BaseClasses
{
    /// <summary>
    /// Sink is the lowest level consumer of application monitoring data. It reads emmitted events from provider and takes apprporiate action based on event.
    /// </summary>
    public abstract class Sink : IPipelineSink, INamed
    {
        private string _name;
        /// <summary>
        /// Sink name.
        /// </summary>
        public string Name
        {
            // A blank name reads as "[Unnamed]", matching the label the pipeline manager uses when
            // logging.
            get { return string.IsNullOrWhiteSpace(_name) ? "[Unnamed]" : _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Associates the consumer sink with the event raised by provider.
        /// </summary>
        public ProviderHandler EventHandler
        {
            get
            {
                // Each get builds a new delegate bound to this instance. Equal delegates still
                // unsubscribe correctly.
                return OnEvent;
            }
        }

        /// <summary>
        /// Callback for the event raised by provider.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="payload"></param>
        protected abstract void OnEvent(object sender, IDataContainer payload);
    }
}
