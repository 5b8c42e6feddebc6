using System;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Bound to a session by id or by key (then locking and caching are left to Init), or to this
    /// process's session with the locking and caching given.
    /// </summary>
    public class LinuxAgentParametersAccessors : AgentParametersAccessors
    {
        public LinuxAgentParametersAccessors(int sessionId)
        {
            ExplicitSession = sessionId;
            Init();
        }

        public LinuxAgentParametersAccessors(Guid sessionKey)
        {
            ExplicitSessionKey = sessionKey;
            Init();
        }

        public LinuxAgentParametersAccessors(LockSetting locking, CacheSetting caching)
        {
            Locking = locking;
            Caching = caching;
            Init();
        }
    }

    /// <summary>
    /// Bound to a session by id or by key (then locking and caching are left to Init), or to this
    /// process's session with the locking and caching given.
    /// </summary>
    public class LinuxSessionParametersAccessors : SessionParametersAccessors
    {
        public LinuxSessionParametersAccessors(int sessionId)
        {
            ExplicitSession = sessionId;
            Init();
        }

        public LinuxSessionParametersAccessors(Guid sessionKey)
        {
            ExplicitSessionKey = sessionKey;
            Init();
        }

        public LinuxSessionParametersAccessors(LockSetting locking, CacheSetting caching)
        {
            Locking = locking;
            Caching = caching;
            Init();
        }
    }

    /// <summary>
    /// Bound to a session by id or by key (then locking and caching are left to Init), or to this
    /// process's session with the locking and caching given.
    /// </summary>
    public class LinuxVdaParametersAccessors : VdaParametersAccessors
    {
        public LinuxVdaParametersAccessors(int sessionId)
        {
            ExplicitSession = sessionId;
            Init();
        }

        public LinuxVdaParametersAccessors(Guid sessionKey)
        {
            ExplicitSessionKey = sessionKey;
            Init();
        }

        public LinuxVdaParametersAccessors(LockSetting locking, CacheSetting caching)
        {
            Locking = locking;
            Caching = caching;
            Init();
        }
    }

    /// <summary>
    /// Bound to a session by id or by key (then locking and caching are left to Init), or to this
    /// process's session with the locking and caching given.
    /// </summary>
    public class LinuxVirtualDesktopAgentAccessors : VirtualDesktopAgentAccessors
    {
        public LinuxVirtualDesktopAgentAccessors(int sessionId)
        {
            ExplicitSession = sessionId;
            Init();
        }

        public LinuxVirtualDesktopAgentAccessors(Guid sessionKey)
        {
            ExplicitSessionKey = sessionKey;
            Init();
        }

        public LinuxVirtualDesktopAgentAccessors(LockSetting locking, CacheSetting caching)
        {
            Locking = locking;
            Caching = caching;
            Init();
        }
    }
}
