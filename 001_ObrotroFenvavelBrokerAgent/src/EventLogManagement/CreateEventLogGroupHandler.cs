using System;
using System.Collections.Generic;

namespace Obrotro.Fenvavel.BrokerAgent.EventLogManagement
{
    /// <summary>
    ///  Given an existing config file name and a "unique" prefix string, create
    ///  a unique event log.
    /// </summary>
    /// <param name="prefix">String uniquely identifying the calling context as a daemon</param>
    /// <param name="instanceName">Stack instance name</param>
    /// <param name="manager">Event Log Manager to which the list of event logs should be added</param>
    public delegate void CreateEventLogGroupHandler(string prefix, string instanceName, IAgentEventLogManager manager);

    /// <summary>
    /// Define the various suppress/allow operations on a specified event returned by the management
    /// interface.
    /// </summary>
    public enum AgentSuppressEventArg
    {
        /// <summary>
        /// The zero value, applying no argument-based matching.
        /// </summary>
        None = 0,
        SameAsSuppressedEvent   // Suppress/allow logging of events that have the same arguments except the first as the event specified.
    }

    /// <summary>
    /// Is the supplied event the same as the suppressed event.
    /// </summary>
    [Flags]
    public enum AgentEventComparisonCriteria
    {
        None = 0x0,
        EventId = 0x1,
        EventArgs = 0x2,
        /// <summary>
        /// Combines both bits, so All = 0x3.
        /// </summary>
        All = EventId | EventArgs
    }
}
