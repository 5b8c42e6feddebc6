using System.Collections.ObjectModel;
using Obrotro.Fenvavel.BrokerAgent.Log;
using Obrotro.Monitor.Pipeline;
/// <summary>
/// Provider which as soon as a new event has occured like creation of applicaiton, increase in user base from event(user logon) emits the event.
/// </summary>
namespace Obrotro.Monitor.Pipeline.BaseClasses
{
    /// <summary>
    /// Base for providers that push data when events happen rather than polling. Subclasses
    /// implement ProcessNewData and use the queue settings below.
    /// </summary>
    public abstract class ListenerProvider : Provider
    {
        /// <summary>
        /// Max size of the output collection.
        /// </summary>
        public int MaxOutCollectionSize { get; set; }

        /// <summary>
        /// Timeout in ms for pushing data to the output queue if it is full.
        /// </summary>
        public int OutQueueTimeout { get; set; }

        /// <summary>
        /// This method is called as soon as a new event has occured. It should push the event to according payload queue.
        /// </summary>
        /// <param name="data">Data in the form of collection of Event Payload.</param>
        public abstract void ProcessNewData(Collection<EventPayload> data);
    }
}
