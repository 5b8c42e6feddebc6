using System;
using Obrotro.Monitor.Pipeline;
/// <summary>
/// Base class for event payload which is emmitted due to an event in the provider like creation of a new application, increase in user access to an application.
/// </summary>
namespace Obrotro.Monitor.Pipeline.BaseClasses
{
    /// <summary>
    /// Abstract base for event payloads. The two constants name the service and resource kind that
    /// must match the management stack's resource configuration.
    /// </summary>
    public abstract class EventPayload
    {
        /// <summary>
        /// Logical service for which Application Monitoring Agent will push all information related to Application Data.
        /// It is needed for compressed monitor data resource configuration on management stack. 
        /// Its value has to be "monitormicroservice".
        /// </summary>
        public const string Monitormicroservice = "monitormicroservice";
        /// <summary>
        /// Resource kind which will hold all Application Monitoring Data. 
        /// It is needed for compressed monitor data resource configuration on management stack. 
        /// Its value has to be "ApplicationMonitorData".
        /// </summary>
        public const string ApplicationMonitorData = "ApplicationMonitorData";

        /// <summary>
        /// Time at which event has occured. Time should be in UTC.
        /// </summary>
        public DateTime EventTime { get; set; }


        /// <summary>
        /// Time which denote equivalence of a null value.
        /// </summary>
        public readonly static DateTime NullDate = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
