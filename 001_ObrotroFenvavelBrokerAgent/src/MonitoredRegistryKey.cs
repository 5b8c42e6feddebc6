/*
 * Wraps one registry key so callers can wait for value changes on it, turning the Win32 one-shot
 * notification into a repeatable cycle. A long-running task waits on an internal notify event that
 * RegNotifyChangeKeyValue signals, and passes each signal on by setting the public ChangeEvent and
 * raising PropertyChanged. Callers re-arm by calling EventReceived and then Monitor, which
 * registers again. When the key is missing or was deleted, Monitor instead tries to reopen it and
 * wakes the task, so the caller comes back around. Dispose stops the task by setting the exit flag
 * and waking it.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Threading;
using Obrotro.Fenvavel.BrokerAgent.EventLogManagement;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class MonitoredRegistryKey : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Auto-reset, so each signal is consumed by one wait; the owner waits on it through
        /// ChangeEvent.
        /// </summary>
        readonly AutoResetEvent m_ChangeEvent = new AutoResetEvent(false);
        /// <summary>
        /// Signalled by the registry; the background task waits on it and passes each signal on
        /// to ChangeEvent and to PropertyChanged subscribers.
        /// </summary>
        readonly AutoResetEvent m_NotifyEvent = new AutoResetEvent(false);
        private bool m_Disposed;
        private readonly IRegistryKey m_RootKey;
        private readonly string m_KeyName;
        private IRegistryKey m_Key;
        private readonly object m_Lock = new object();
        private readonly IAgentEventLogManager m_EventLogManager;
        /// <summary>
        /// Set before registering and cleared by EventReceived or by a failed registration, so
        /// Monitor registers at most once per received change.
        /// </summary>
        private bool m_ChangeEventRegistered;
        /// <summary>
        /// Written by Dispose and read by the background task's loop.
        /// </summary>
        private bool m_Exiting;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Re-arms through EventReceived and Monitor only when there are subscribers; with none,
        /// the owner has to call both itself, as the PVD monitor loop does. Handlers get the open
        /// key as sender and the key name as property name.
        /// </summary>
        private void OnPropertyChanged()
        {
            PropertyChangedEventHandler eventInstance = PropertyChanged;
            if (eventInstance != null)
            {
                Log.BrokerAgent.TraceInformation("MonitoredRegistryKey::OnPropertyChanged - Entered - Key={0}, KeyName={1}", m_Key, m_KeyName);
                eventInstance(m_Key, new PropertyChangedEventArgs(m_KeyName));
                EventReceived();
                Monitor();
            }
        }

        public MonitoredRegistryKey(IAgentEventLogManager eventLogManager, IRegistryKey root, string keyName)
        {
            Log.BrokerAgent.TraceInformation("MonitoredRegistryKey::MonitoredRegistryKey - Entered - Key={0}, KeyName={1}", root, keyName);
            m_EventLogManager = eventLogManager;
            m_RootKey = root;
            m_KeyName = keyName;

            // This thread listens for change notification.
            System.Threading.Tasks.Task.Factory.StartNew(this.MonitorRegistryKey, System.Threading.Tasks.TaskCreationOptions.LongRunning);

            // The task starts before the key is opened, but it only acts once the notify event is
            // set, which happens later through Monitor.
            OpenKey();
        }

        private bool OpenKey()
        {
            bool ret;
            // An already-open key is reused and counts as success.
            if (null == m_Key)
            {
                try
                {
                    // Opened read-only. A missing key returns null, which gives false with no
                    // warning, while the three caught exception types are traced and reported as
                    // warnings.
                    m_Key = m_RootKey.OpenSubkey(m_KeyName, false);
                    ret = (null != m_Key);
                }
                catch (ArgumentNullException exc)
                {
                    ret = false;
                    Log.BrokerAgent.TraceInformation("LoadManagement MonitoredRegistryKey:OpenKey - Could not open key '{0}'. Exception message {1}, type {2}.", m_KeyName, exc.Message, exc.GetType());
                    m_EventLogManager.DetectedWarning("LoadManagement", Obrotro.BrokerAgent.EventLog.EventIds.OpenSubKeyFailed, m_KeyName, exc.Message, exc.GetType());
                }
                catch (ObjectDisposedException exc)
                {
                    ret = false;
                    Log.BrokerAgent.TraceInformation("LoadManagement MonitoredRegistryKey:OpenKey - Could not open key '{0}'. Exception message {1}, type {2}.", m_KeyName, exc.Message, exc.GetType());
                    m_EventLogManager.DetectedWarning("LoadManagement", Obrotro.BrokerAgent.EventLog.EventIds.OpenSubKeyFailed, m_KeyName, exc.Message, exc.GetType());
                }
                catch (SecurityException exc)
                {
                    ret = false;
                    Log.BrokerAgent.TraceInformation("LoadManagement MonitoredRegistryKey:OpenKey - Could not open key '{0}'. Exception message {1}, type {2}.", m_KeyName, exc.Message, exc.GetType());
                    m_EventLogManager.DetectedWarning("LoadManagement", Obrotro.BrokerAgent.EventLog.EventIds.OpenSubKeyFailed, m_KeyName, exc.Message, exc.GetType());
                }
            }
            else
            {
                ret = true;
            }

            return ret;
        }

        private void MonitorRegistryKey()
        {
            while (!m_Exiting)
            {
                // Blocks until the registry signals a change, Monitor wakes it after opening or
                // losing the key, or Dispose wakes it.
                m_NotifyEvent.WaitOne();

                // Checked again after waking, so the wake-up from Dispose raises no events on a
                // key being torn down.
                if (!m_Exiting)
                {
                    m_ChangeEvent.Set();
                    OnPropertyChanged();
                }
            }
        }

        public void Monitor(bool monitorSubKeys = false)
        {
            if (null == m_Key)
            {
                if (OpenKey())
                {
                    // Kicks over and detects the new m_Key.  Will re-register for changes if we open this registry key and it is deleted.
                    m_NotifyEvent.Set();
                    return;
                }
            }
            else
            {
                if (!m_ChangeEventRegistered)
                {
                    m_ChangeEventRegistered = true;
                    // Asynchronous registration for value changes only, covering subkeys when
                    // monitorSubKeys is true. A result of 0 means success, and the notify event is
                    // then set once on the next change.
                    uint monitorResult = WinApi32.RegNotifyChangeKeyValue(m_Key.Handle,
                                                                          monitorSubKeys,
                                                                          WinApi32.RegistryNotifyFilters.ValueChange,
                                                                          m_NotifyEvent.SafeWaitHandle,
                                                                          true);
                    if (0 != monitorResult)
                    {
                        // A key deleted since it was opened is dropped and the task woken, so the
                        // caller sees a change and its next Monitor call tries to reopen the key.
                        if (WinApi32.ERROR_KEY_DELETED == monitorResult)
                        {
                            m_Key.Dispose();
                            m_Key = null;
                            m_NotifyEvent.Set();

                            Log.BrokerAgent.TraceInformation("LoadManagement MonitoredRegistryKey:Monitor - Key '{0}' deleted since it was opened.", m_KeyName);
                        }
                        else
                        {
                            Log.BrokerAgent.TraceInformation("LoadManagement MonitoredRegistryKey:Monitor - RegNotifyChangeKeyValue returned error code '{0}' for key '{1}'", monitorResult, m_KeyName);
                            m_EventLogManager.DetectedWarning("LoadManagement", Obrotro.BrokerAgent.EventLog.EventIds.RegistryErrorCode, monitorResult, m_KeyName);
                        }

                        // Cleared on any failure, so the next Monitor call tries again.
                        m_ChangeEventRegistered = false;
                    }
                }
            }
        }

        public void EventReceived()
        {
            m_ChangeEventRegistered = false;
        }

        public AutoResetEvent ChangeEvent
        {
            get
            {
                return m_ChangeEvent;
            }
        }

        ~MonitoredRegistryKey()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            lock (m_Lock)
            {
                if (!m_Disposed)
                {
                    // The finalizer path only marks the object disposed and touches neither the
                    // key nor the events.
                    if (disposing)
                    {
                        m_Exiting = true;
                        if (null != m_Key)
                        {
                            m_Key.Dispose();
                            m_Key = null;
                        }

                        if (null != m_ChangeEvent)
                        {
                            // Give the monitor thread an opportunity to exit.
                            m_NotifyEvent.Set();
                            m_NotifyEvent.Dispose();
                            // Setting ChangeEvent also releases a thread blocked waiting on it.
                            m_ChangeEvent.Set();
                            m_ChangeEvent.Dispose();
                        }

                    }
                    m_Disposed = true;
                }
            }
        }
    }
}
