/*
 * A settings object that raises PropertyChanged and PropertyChangeCompleted and can be told to
 * reread its settings.
 */
using System;
using System.ComponentModel;

namespace Obrotro.GroupPolicy.Accessors
{
    public interface IPolicySettingsBase : INotifyPropertyChanged
    {
        event EventHandler<PropertyChangeCompletedEventArgs> PropertyChangeCompleted;

        void RereadSettings();
    }
}
