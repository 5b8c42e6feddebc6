/*
 * Carries the names changed in one reread pass to PropertyChangeCompleted subscribers.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.GroupPolicy.Accessors
{
    public class PropertyChangeCompletedEventArgs : EventArgs
    {
        public IEnumerable<string> PropertiesChanged { get; internal set; }
    }
}
