/*
 * Offers SetSetting, SetSettingLocalDefault and CleanRegistry for an accessor given as an
 * instance, a generic type argument or a Type. A session id can be passed only to the Type-based
 * SetSetting and CleanRegistry. Values travel as object, so the implementer does any typing.
 * WriteSessionKey takes a Guid with an int session id, the two forms the accessor constructors
 * accept, and DeleteSessionKey takes the Guid alone.
 */
using System;

namespace Obrotro.GroupPolicy.Accessors
{
    public interface IPolicyWriter
    {
        void SetSetting(IPolicySettingsBase policySettings, string name, object value);
        void SetSetting<T>(string name, object value) where T : IPolicySettingsBase;
        void SetSetting(Type policySettings, string name, object value);
        void SetSetting(Type policySettings, int sessionId, string name, object value);

        void SetSettingLocalDefault(IPolicySettingsBase policySettings, string name, object value);
        void SetSettingLocalDefault<T>(string name, object value) where T : IPolicySettingsBase;
        void SetSettingLocalDefault(Type policySettings, string name, object value);

        void CleanRegistry(IPolicySettingsBase policySettings);
        void CleanRegistry<T>() where T : IPolicySettingsBase;
        void CleanRegistry(Type policySettings);
        void CleanRegistry(Type policySettings, int sessionId);

        void RereadSettings(IPolicySettingsBase policySettings);

        void WriteSessionKey(Guid sessionKey, int sessionId);
        void DeleteSessionKey(Guid sessionKey);
    }
}
