/*
 * Creates each of the four accessor kinds in three ways: for an int session id, for a Guid session
 * key, or with a LockSetting and a CacheSetting and no session argument. These overloads match the
 * three constructors of each Linux* accessor subclass one for one. A caller can therefore pick the
 * session or the locking and caching, but not both in the same call.
 */
using System;
using Obrotro.Fenvavel.BrokerAgent.Accessors;

namespace Obrotro.GroupPolicy.Accessors
{
    public interface IPolicySettingsFactory
    {
        ISessionParametersAccessors CreateSessionParametersAccessor(int sessionId);
        ISessionParametersAccessors CreateSessionParametersAccessor(Guid sessionKey);
        ISessionParametersAccessors CreateSessionParametersAccessor(LockSetting locking, CacheSetting caching);

        IVdaParametersAccessors CreateVdaParametersAccessors(int sessionId);
        IVdaParametersAccessors CreateVdaParametersAccessors(Guid sessionKey);
        IVdaParametersAccessors CreateVdaParametersAccessors(LockSetting locking, CacheSetting caching);

        IAgentParametersAccessors CreateAgentParametersAccessors(int sessionId);
        IAgentParametersAccessors CreateAgentParametersAccessors(Guid sessionKey);
        IAgentParametersAccessors CreateAgentParametersAccessors(LockSetting locking, CacheSetting caching);

        IVirtualDesktopAgentAccessors CreateVirtualDesktopAgentAccessors(int sessionId);
        IVirtualDesktopAgentAccessors CreateVirtualDesktopAgentAccessors(Guid sessionKey);
        IVirtualDesktopAgentAccessors CreateVirtualDesktopAgentAccessors(LockSetting locking, CacheSetting caching);
    }
}
