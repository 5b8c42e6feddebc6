using System;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// This interface defines the contract between the NotificationManager and the
    /// implementation of notify event entries.  The NotificationManager walks the
    /// event notification queue and on gaining access to each entry calls an interface
    /// method for each of these method.
    ///
    /// This interface presupposes that the implementation declared the data and that
    /// the implementation will then also contain the code to send the actual notification
    /// </summary>
    public interface INotifyEventEntry
    {
        /// <summary>
        /// The notifying session key included in the NotifyEntry
        /// </summary>
        Guid SessionKey { get; }


    }
}
