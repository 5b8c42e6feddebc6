/*
 * Reads one integer setting from a value under HKEY_LOCAL_MACHINE and turns it into an enabled
 * flag plus an effective value. Refresh runs once from the constructor and again whenever a caller
 * wants to pick up registry changes. It first classifies the raw value into a State, logging a
 * warning for values outside the table above. It then resolves that State against the default
 * value and the disabled-by-default flag. Value and IsEnabled report only the outcome of the most
 * recent Refresh.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;
    using System.Globalization;
    using Obrotro.BrokerAgent.EventLog;
    using Obrotro.Fenvavel.BrokerAgent.EventLogManagement;
    using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
    using Microsoft.Win32;

    /// <summary>
    ///     The following table describes how the new group policy settings map onto the registry.
    ///     <table border="1">
    ///         <tr>
    ///             <td>State</td>
    ///             <td>Behavior</td>
    ///         </tr>
    ///         <tr>
    ///             <td>Enabled</td>
    ///             <td>Registry value is not -1</td>
    ///         </tr>
    ///         <tr>
    ///             <td>Disabled</td>
    ///             <td>Registry value is -1</td>
    ///         </tr>
    ///         <tr>
    ///             <td>Not Configured</td>
    ///             <td>Registry value is deleted</td>
    ///         </tr>
    ///     </table>
    /// </summary>
    public class GroupPolicySetting
    {
        /// <summary>
        /// -1 means explicitly disabled, both as stored registry data and as the effective Value of
        /// a disabled setting.
        /// </summary>
        public const int DisabledIndicator = -1;

        private readonly IAgentEventLogManager m_EventLogManager;
        private readonly int m_DefaultValue;
        /// <summary>
        /// When true, only an explicit positive registry value enables the setting; missing or
        /// None-kind values leave it disabled.
        /// </summary>
        private readonly bool m_DisabledByDefault;
        private readonly string m_RegistryKey;
        private readonly string m_ValueName;
        private bool m_IsEnabled;
        private int m_Value;
        /// <summary>
        /// Holds the explicit state from the latest Refresh, which assigns it before it is read.
        /// </summary>
        private State m_State = State.Disabled;
        private readonly bool m_TraceGroupPolicy;

        /// <summary>
        /// Inconsistent covers a wrong value type, zero, or a negative other than -1, and each of
        /// these ends disabled.
        /// </summary>
        private enum State
        {
            Inconsistent,
            Disabled,
            NotConfigured,
            UseDefault,
            Enabled
        }

        public GroupPolicySetting(IAgentEventLogManager eventLogManager, int defaultValue, bool disabledByDefault,
                                  string registryKey, string valueName, bool traceLoadBalancing)
        {
            m_EventLogManager = eventLogManager;
            m_DefaultValue = defaultValue;
            m_DisabledByDefault = disabledByDefault;
            m_RegistryKey = registryKey;
            m_ValueName = valueName;
            m_TraceGroupPolicy = traceLoadBalancing;

            // Refresh runs here so that Value and IsEnabled are valid as soon as the object
            // exists.
            Refresh();
        }

        public void Refresh()
        {
            // The key is opened read-only. A missing key leaves regValue at -1 and the state
            // NotConfigured.
            using (IRegistryKey settingKey = InformationManager.g_RegistryFactory.NewInstance().LocalMachine.OpenSubkey(m_RegistryKey, false))
            {
                // Starts at -1, so any path that never reads a DWORD carries the disabled marker.
                int regValue = DisabledIndicator;
                if (settingKey != null)
                {
                    try
                    {
                        RegistryValueKind valueType = settingKey.GetValueKind(m_ValueName);
                        // RegistryValueKind.None sends the setting to its default value without
                        // reading it.
                        if (RegistryValueKind.None == valueType)
                        {
                            m_State = State.UseDefault;
                        }
                        else if (RegistryValueKind.DWord != valueType)
                        {
                            m_State = State.Inconsistent;
                            // regValue is still -1 at this point, so the warning reports -1 rather
                            // than the stored data.
                            m_EventLogManager.DetectedWarning(EventLogGroup.LoadManagement,
                                EventIds.LoadManagementInconsistentValueType, m_ValueName, regValue);

                            if (m_TraceGroupPolicy)
                            {
                                Log.LoadBalancing.TraceError(
                                    "LoadManagement GroupPolicySetting:Refresh - Unexpected key type '{0}' for key {1}",
                                    valueType.ToString(), m_ValueName);
                            }
                        }
                        else
                        {
                            object valueObject = settingKey.GetValue(m_ValueName);
                            if (valueObject != null)
                            {
                                // Positive means enabled with that value, -1 means explicitly
                                // disabled, and 0 or any other negative is inconsistent. With
                                // stored data of -5, the setting ends disabled and a warning is
                                // logged.
                                regValue = Convert.ToInt32(valueObject, CultureInfo.InvariantCulture);
                                if (regValue > 0)
                                {
                                    m_State = State.Enabled;
                                }
                                else if (0 == regValue)
                                {
                                    m_State = State.Inconsistent;
                                    m_EventLogManager.DetectedWarning(EventLogGroup.LoadManagement,
                                        EventIds.LoadManagementInconsistentValue, m_ValueName, regValue);

                                    if (m_TraceGroupPolicy)
                                    {
                                        Log.LoadBalancing.TraceInformation(
                                            "LoadManagement GroupPolicySetting:Refresh - ValueName '{0}' has invalid value of {1}.", m_ValueName,
                                            regValue);
                                    }
                                }
                                else if (DisabledIndicator == regValue)
                                {
                                    m_State = State.Disabled;
                                }
                                else
                                {
                                    m_State = State.Inconsistent;
                                    m_EventLogManager.DetectedWarning(EventLogGroup.LoadManagement,
                                        EventIds.LoadManagementInconsistentValue, m_ValueName, regValue);

                                    if (m_TraceGroupPolicy)
                                    {
                                        Log.LoadBalancing.TraceError(
                                            "LoadManagement GroupPolicySetting:Refresh - ValueName '{0}' has invalid value of {1}.", m_ValueName,
                                            regValue);
                                    }
                                }
                            }
                            else
                            {
                                // The value can vanish between GetValueKind and GetValue, and that
                                // case counts as not configured rather than as an error.
                                m_State = State.NotConfigured;
                                if (m_TraceGroupPolicy)
                                {
                                    Log.LoadBalancing.TraceInformation(
                                        "LoadManagement GroupPolicySetting:Refresh - ValueName '{0}' has been deleted since we checked its value type.", m_ValueName);
                                }
                            }
                        }
                    }
                    catch (System.IO.IOException e)
                    {
                        // An IOException from the reads is taken as the value being absent, and
                        // this trace ignores the trace flag. Other exceptions escape and leave the
                        // previous Value and IsEnabled in place.
                        m_State = State.NotConfigured;
                        Log.LoadBalancing.TraceInformation(
                            "LoadManagement GroupPolicySetting:Refresh - ValueName '{0}' not present. Exception type='{1}, message='{2}'", 
                            m_ValueName, e.GetType(), e.Message);
                    }
                }
                else
                {
                    m_State = State.NotConfigured;
                    if (m_TraceGroupPolicy)
                    {
                        Log.LoadBalancing.TraceInformation("LoadManagement GroupPolicySetting:Refresh - Key '{0}' not present.", m_RegistryKey);
                    }
                }

                // Now evaluate the explicitly configured state and any default values.
                if (m_DisabledByDefault)
                {
                    // Settings that are disabled by default never use the default value.
                    if (m_State == State.Enabled)
                    {
                        m_IsEnabled = true;
                        m_Value = regValue;
                    }
                    else
                    {
                        m_IsEnabled = false;
                        m_Value = DisabledIndicator;
                    }
                }
                else
                {
                    // Otherwise a missing key, a missing value or a None-kind value all fall back
                    // to the default. With default 8 and nothing in the registry, IsEnabled is
                    // true and Value is 8, while Disabled or Inconsistent give false and -1.
                    switch (m_State)
                    {
                        case State.Enabled:
                            m_IsEnabled = true;
                            m_Value = regValue;
                            break;
                        case State.UseDefault:
                            m_IsEnabled = true;
                            m_Value = m_DefaultValue;
                            break;
                        case State.NotConfigured:
                            m_IsEnabled = true;
                            m_Value = m_DefaultValue;
                            break;
                        default:
                            m_IsEnabled = false;
                            m_Value = DisabledIndicator;
                            break;
                    }
                }

                // Unlike most traces here, this one is not gated by the trace flag; only the
                // NotConfigured case is left out.
                if (m_State != State.NotConfigured)
                {
                    Log.LoadBalancing.TraceInformation(
                        "LoadManagement GroupPolicySetting:Refresh - ValueName '{0}'. DisabledByDefault={1}, EffectiveEnabled={2}, ExplicitState={3}, Value={4}",
                        m_ValueName, m_DisabledByDefault.ToString(), m_IsEnabled.ToString(), m_State.ToString(), m_Value);
                }
            }
        }

        /// <summary>
        /// After a Refresh this is -1 when disabled, otherwise the positive registry value or the
        /// default.
        /// </summary>
        public int Value
        {
            get { return m_Value; }
        }

        public bool IsEnabled
        {
            get { return m_IsEnabled; }
            // A value set here lasts only until the next Refresh recomputes it from the registry.
            set { m_IsEnabled = value; }
        }
    }
}
