using Obrotro.Fenvavel.BrokerAgent.Accessors;
using Obrotro.Fenvavel.BrokerAgent.Log;
using System;
using System.IO;
using System.Reflection;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;


namespace Obrotro.GroupPolicy.Accessors
{
  /// <summary>
  /// Writes policy settings and session keys under the local machine registry of the platform
  /// registry layer. Each call opens its own key and closes it before returning.
  /// </summary>
  public class LinuxPolicyWriter : IPolicyWriter
  {
    private const string CtxSessionKey = @"Software\Obrotro\Ica\Session\CtxSessions";
    /// <summary>
    /// Read once per process, so every overload without a session id targets the session this
    /// process runs in.
    /// </summary>
    private static readonly int CurrentSessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;

    public void SetSetting(IPolicySettingsBase policySettings, string name, object value)
    {
      SetSetting(policySettings.GetType(), name, value);
    }

    public void SetSetting<T>(string name, object value) where T : IPolicySettingsBase
    {
      SetSetting(typeof(T), name, value);
    }

    public void SetSetting(Type policySettings, string name, object value)
    {
      SetSetting(policySettings, CurrentSessionId, name, value);
    }

    /// <summary>
    /// This method is used to wirte the specified policy values to the registry
    /// </summary>  
    /// <param name="policySettings">The policy setting name which could be "Obrotro.Fenvavel.BrokerAgent.Accessors.IVdaParametersAccessors", "Obrotro.Fenvavel.BrokerAgent.Accessors.ISessionParametersAccessors" or "Obrotro.Fenvavel.BrokerAgent.Accessors.IAgentParametersAccessors"</param>
    /// <param name="sessionId">The session </param>   
    /// <param name="name">The parameter name which could be found in the attribute of PolicySetting in "Obrotro.Fenvavel.BrokerAgent.Accessors.IVdaParametersAccessors", "Obrotro.Fenvavel.BrokerAgent.Accessors.ISessionParametersAccessors" or "Obrotro.Fenvavel.BrokerAgent.Accessors.IAgentParametersAccessors"</param>
    /// <param name="value">The parameter value</param>  
    /// <returns>Void</returns>
    public void SetSetting(Type policySettings, int sessionId, string name, object value)
    {
      Type classTypeForGetProperty;

      // Only these three accessor interfaces are mapped to a concrete class; any other type is
      // ignored without writing or throwing.
      if (policySettings == typeof(IVdaParametersAccessors))
      {
        classTypeForGetProperty = typeof(VdaParametersAccessors);                
      }
      else if (policySettings == typeof(ISessionParametersAccessors))
      {
        classTypeForGetProperty = typeof(SessionParametersAccessors);
        
      }
      else if (policySettings == typeof(IAgentParametersAccessors))
      {
        classTypeForGetProperty = typeof(AgentParametersAccessors);
      }
      else
      {
        return;
      }

      // GetInfo throws when the name matches no property, so an unknown name raises
      // ArgumentException instead of being skipped.
      PropertyInfo prop = GetInfo(classTypeForGetProperty, name);

      // The lookup runs on the concrete class, but the attribute is read from the property found
      // there.
      if (prop?.DeclaringType == null)
      {
        return;
      }
      
      PolicySettingsBase.PolicySettingAttribute attr = GetAttribute(prop);

      if (attr == null)
        throw new ArgumentException("Could not find [PolicySetting] on: " + prop.DeclaringType.Name + "." + prop.Name, "name");

      // The value is written under the session-specific path, with the attribute's Value as the
      // registry value name.
      WriteToRegistry(prop, attr.FullPath(sessionId), attr.Value, value);
    }

    public void SetSettingLocalDefault(IPolicySettingsBase policySettings, string name, object value)
    {
      SetSettingLocalDefault(policySettings.GetType(), name, value);
    }

    public void SetSettingLocalDefault<T>(string name, object value) where T : IPolicySettingsBase
    {
      SetSettingLocalDefault(typeof(T), name, value);
    }

    public void SetSettingLocalDefault(Type policySettings, string name, object value)
        {
            // Unlike SetSetting, the type is searched directly with no interface-to-class mapping,
            // so the attribute must sit on a property of the type passed in.
            PropertyInfo prop = GetInfo(policySettings, name);

            if (prop == null)
            {
                return;
            }
            
            PolicySettingsBase.PolicySettingAttribute attr = GetAttribute(prop);
            if (attr == null)
            {
                Tracer.Accessors.Error("Could not find [PolicySetting] on: {0}", prop.Name);
                throw new ArgumentException($"Could not find [PolicySetting] on: {prop.Name}", nameof(name));

            }

            // Writes under the shared local default path rather than a per-session path.
            WriteToRegistry(prop, attr.LocalDefaultPath, attr.Value, value);
        }

        /// <summary>
        /// This method is used to clean the specified policy values written to the registry
        /// </summary>  
        /// <param name="policySettings">The policy setting name which could be "Obrotro.Fenvavel.BrokerAgent.Accessors.IVdaParametersAccessors", "Obrotro.Fenvavel.BrokerAgent.Accessors.ISessionParametersAccessors" or "Obrotro.Fenvavel.BrokerAgent.Accessors.IAgentParametersAccessors"</param>
        /// <returns>Void</returns>
        public void CleanRegistry(IPolicySettingsBase policySettings)
    {
      CleanRegistry(policySettings.GetType());
    }

        /// <summary>
        /// This method is used to clean all written policy values
        /// </summary>
        /// <typeparam name="T">The base definition of policy values</typeparam>
        /// <returns>Void</returns>
        public void CleanRegistry<T>() where T : IPolicySettingsBase
    {
      CleanRegistry(typeof(T));
    }

        /// <summary>
        /// This method is used to clean the specified policy values written to the registry
        /// </summary>  
        /// <param name="policySettings">The policy setting name which could be "Obrotro.Fenvavel.BrokerAgent.Accessors.IVdaParametersAccessors", "Obrotro.Fenvavel.BrokerAgent.Accessors.ISessionParametersAccessors" or "Obrotro.Fenvavel.BrokerAgent.Accessors.IAgentParametersAccessors"</param>
        /// <returns>Void</returns>
        public void CleanRegistry(Type policySettings)
    {
      CleanRegistry(policySettings, CurrentSessionId);
    }

        /// <summary>
        /// This method is used to clean the specified policy values written to the registry
        /// </summary>  
        /// <param name="policySettings">The policy setting name which could be "Obrotro.Fenvavel.BrokerAgent.Accessors.IVdaParametersAccessors", "Obrotro.Fenvavel.BrokerAgent.Accessors.ISessionParametersAccessors" or "Obrotro.Fenvavel.BrokerAgent.Accessors.IAgentParametersAccessors"</param>
        /// <param name="sessionId">The session </param>  
        /// <returns>Void</returns>
        public void CleanRegistry(Type policySettings, int sessionId)
    {
      // Properties without a PolicySetting attribute are skipped. Both the session path and,
      // unless suppressed, the local default path are cleared for each attributed property.
      foreach (PropertyInfo prop in policySettings.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty))
      {
        PolicySettingsBase.PolicySettingAttribute attr = GetAttribute(prop);
        if (attr == null)
          continue;
        DeleteValue(attr.Value, attr.FullPath(sessionId));
        if (!attr.SuppressLocalDefault)
          DeleteValue(attr.Value, attr.LocalDefaultPath);
      }
    }

    /// <summary>
    /// Removes the named value under the path. A
    /// missing path is a no-op.
    /// </summary>
    private void DeleteValue(string valueName, string path)
    {
      var localMachine = new Obrotro.Fenvavel.BrokerAgent.Pal.Registry.Registry().LocalMachine;
      var key = localMachine.OpenSubkey(path, true);
      if (key != null)
      {
        key.DeleteValue(valueName);
        key.Close();
      }
    }

    public void RereadSettings(IPolicySettingsBase policySettings)
    {
      policySettings.RereadSettings();
    }

    public void WriteSessionKey(Guid sessionKey, int sessionId)
    {
      // An empty Guid would collide with other empty keys, so it is rejected.
      if (sessionKey == Guid.Empty)
        throw new ArgumentNullException(nameof(sessionKey));
      var localMachine = new Obrotro.Fenvavel.BrokerAgent.Pal.Registry.Registry().LocalMachine;
      var key = localMachine.CreateSubkey(CtxSessionKey);
      if (key == null)
      {
        throw new IOException($"CreateSubkey error: sessionId = {sessionId}");
      }

      // The "B" format gives the braced form, for example "{00000000-...}" style with braces, and
      // the same format must be used in DeleteSessionKey to find the value again.
      key.SetValue(sessionKey.ToString("B"), sessionId);
      key.Close();
    }

    public void DeleteSessionKey(Guid sessionKey)
    {
      if (sessionKey == Guid.Empty)
        throw new ArgumentNullException(nameof(sessionKey));
      var localMachine = new Obrotro.Fenvavel.BrokerAgent.Pal.Registry.Registry().LocalMachine;
      var key = localMachine.OpenSubkey(CtxSessionKey, true);
      if (key != null)
      {
        // Nothing is done when the CtxSessions key is absent.
        key.DeleteValue(sessionKey.ToString("B"));
        key.Close();
      }
    }

    private static PropertyInfo GetInfo(Type policySettings, string name)
    {
      // Look for exact name
      PropertyInfo prop = policySettings.GetProperty(name);
      if (prop != null)
        return prop;

      // Look for case-insensitive name
      foreach (PropertyInfo propNext in policySettings.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty))
        if (propNext.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
          return propNext;

      throw new ArgumentException("Could not find property: " + policySettings.Name + "." + name, "name");
    }

    private static PolicySettingsBase.PolicySettingAttribute GetAttribute(PropertyInfo prop)
    {
      // Inherited attributes are not considered, and only the first matching attribute is used.
      object[] attrs = prop.GetCustomAttributes(typeof(PolicySettingsBase.PolicySettingAttribute), false);
      if (attrs.Length == 0)
        return null;

      return (PolicySettingsBase.PolicySettingAttribute)attrs[0];
    }

    private static void WriteToRegistry(PropertyInfo prop, string keyPath, string valueName, object value)
    {
      var localMachine = new Obrotro.Fenvavel.BrokerAgent.Pal.Registry.Registry().LocalMachine;
      // CreateSubkey opens the key if it already exists, so repeated writes overwrite the value.
      IRegistryKey key = localMachine.CreateSubkey(keyPath);
      if (key == null)
      {
        throw new IOException($"CreateSubkey error: keyPath = {keyPath}, valueName = {valueName}, value = {value}");
      }

      key.SetValue(valueName, value);
      key.Close();
    }
  }
}
