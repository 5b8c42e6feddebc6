using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Metadata values as JSON text; a null member is unchanged since it was last sent.
    /// </summary>
    public class ActualMetadata
    {
        public string MachineMetaData { get; set; }

        public string SessionMetaData { get; set; }
    }

    /// <summary>
    /// Metadata that other components write into the registry for the controller: machine values
    /// under Metadata\Machine of the agent key, per-session values under Metadata\Sessions\{key}.
    /// The heartbeat sends what changed since the last accepted send.
    /// </summary>
    public sealed class VdaMetadata : IVdaMetadata
    {
        private const string MetadataKey = "Software\\Obrotro\\VirtualDesktopAgent\\Metadata";
        private const string MachineKey = MetadataKey + "\\Machine";
        private const string SessionsKey = MetadataKey + "\\Sessions";

        private readonly IInformationManager m_InformationManager;
        private readonly object m_Lock = new object();
        private string m_LastSentMachineMetadata;
        private string m_LastSentSessionMetadata;
        private bool m_Disposed;

        public VdaMetadata(IInformationManager informationManager)
        {
            m_InformationManager = informationManager;
        }

        /// <summary>
        /// Null when neither the machine nor the session values changed since the last send.
        /// </summary>
        public ActualMetadata QueryVdaMetaDataValues()
        {
            string machine = Serialize(ReadValues(MachineKey));
            var sessions = new SortedDictionary<string, SortedDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            WithKey(SessionsKey, false, key =>
            {
                foreach (string sessionKey in key.GetSubkeyNames())
                {
                    sessions[sessionKey] = ReadValues(SessionsKey + "\\" + sessionKey);
                }
            });
            string session = sessions.Count > 0 ? JsonConvert.SerializeObject(sessions) : null;

            lock (m_Lock)
            {
                var result = new ActualMetadata
                {
                    MachineMetaData = machine != m_LastSentMachineMetadata ? machine ?? string.Empty : null,
                    SessionMetaData = session != m_LastSentSessionMetadata ? session ?? string.Empty : null
                };
                return result.MachineMetaData == null && result.SessionMetaData == null ? null : result;
            }
        }

        public void VdaMetaDataValuesLastSent(ActualMetadata lastSendVdaMetaData)
        {
            if (lastSendVdaMetaData == null)
            {
                return;
            }
            lock (m_Lock)
            {
                if (lastSendVdaMetaData.MachineMetaData != null)
                {
                    m_LastSentMachineMetadata = lastSendVdaMetaData.MachineMetaData.Length == 0 ? null : lastSendVdaMetaData.MachineMetaData;
                }
                if (lastSendVdaMetaData.SessionMetaData != null)
                {
                    m_LastSentSessionMetadata = lastSendVdaMetaData.SessionMetaData.Length == 0 ? null : lastSendVdaMetaData.SessionMetaData;
                }
            }
        }

        /// <summary>
        /// The key is created for the session's user-side components to fill; the user token is
        /// not needed for access on this platform.
        /// </summary>
        public void CreateSessionMetaDataRegistryKey(Guid sessionKey, IntPtr userToken)
        {
            WithKey(null, true, root =>
            {
                using (root.CreateSubkey(SessionsKey + "\\" + sessionKey.ToString("D")))
                {
                }
            });
        }

        public void RemoveSessionMetaDataRegistryKey(Guid sessionKey)
        {
            WithKey(SessionsKey, true, key =>
            {
                if (key.GetSubkeyNames().Contains(sessionKey.ToString("D"), StringComparer.OrdinalIgnoreCase))
                {
                    key.DeleteSubkeyTree(sessionKey.ToString("D"));
                }
            });
        }

        private static string Serialize(SortedDictionary<string, string> values)
        {
            return values.Count > 0 ? JsonConvert.SerializeObject(values) : null;
        }

        private static SortedDictionary<string, string> ReadValues(string path)
        {
            var values = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            WithKey(path, false, key =>
            {
                foreach (string name in key.GetValueNames())
                {
                    object value = key.GetValue(name);
                    if (value != null)
                    {
                        values[name] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            });
            return values;
        }

        /// <summary>
        /// Runs action on the key (LocalMachine itself when path is null); a missing key or a
        /// registry failure is traced and skipped.
        /// </summary>
        private static void WithKey(string path, bool writable, Action<IRegistryKey> action)
        {
            try
            {
                IRegistry registry = InformationManager.g_Registry;
                if (registry == null)
                {
                    return;
                }
                if (path == null)
                {
                    action(registry.LocalMachine);
                    return;
                }
                using (IRegistryKey key = registry.LocalMachine.OpenSubkey(path, writable))
                {
                    if (key != null)
                    {
                        action(key);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("VdaMetadata: registry access to {0} failed: {1}", path ?? "HKLM", ex.Message);
            }
        }

        public void Dispose()
        {
            m_Disposed = true;
        }
    }
}
