/*
 * Implements IPolicySettingsFactory by building the Linux accessor classes. There are four
 * accessor kinds: session parameters, VDA parameters, agent parameters and virtual desktop agent.
 * Each kind has three overloads, selected by a numeric session id, a session key GUID, or explicit
 * locking and caching settings. The factory keeps no state, and each call passes its arguments
 * straight to the matching constructor and returns a new instance.
 */
using System;
using Obrotro.Fenvavel.BrokerAgent.Accessors;

namespace Obrotro.GroupPolicy.Accessors
{
    public class LinuxPolicySettingsFactory : IPolicySettingsFactory
    {
        #region IPolicySettingsFactory Members

        /// <summary>
        /// Every overload below follows this one: one argument set goes to one constructor, with no
        /// checks or caching here, so the constructor alone handles invalid ids, keys or settings.
        /// </summary>
        public ISessionParametersAccessors CreateSessionParametersAccessor(int sessionId)
        {
            return new LinuxSessionParametersAccessors(sessionId);
        }

        public ISessionParametersAccessors CreateSessionParametersAccessor(Guid sessionKey)
        {
            return new LinuxSessionParametersAccessors(sessionKey);
        }

        /// <summary>
        /// Nothing in this overload identifies a session, so the accessor it returns is not tied to
        /// an explicit session by this factory.
        /// </summary>
        public ISessionParametersAccessors CreateSessionParametersAccessor(LockSetting locking, CacheSetting caching)
        {
            return new LinuxSessionParametersAccessors(locking, caching);
        }


        public IVdaParametersAccessors CreateVdaParametersAccessors(int sessionId)
        {
            return new LinuxVdaParametersAccessors(sessionId);
        }

        public IVdaParametersAccessors CreateVdaParametersAccessors(Guid sessionKey)
        {
            return new LinuxVdaParametersAccessors(sessionKey);
        }

        public IVdaParametersAccessors CreateVdaParametersAccessors(LockSetting locking, CacheSetting caching)
        {
            return new LinuxVdaParametersAccessors(locking, caching);
        }


        public IAgentParametersAccessors CreateAgentParametersAccessors(int sessionId)
        {
            return new LinuxAgentParametersAccessors(sessionId);
        }

        public IAgentParametersAccessors CreateAgentParametersAccessors(Guid sessionKey)
        {
            return new LinuxAgentParametersAccessors(sessionKey);
        }

        public IAgentParametersAccessors CreateAgentParametersAccessors(LockSetting locking, CacheSetting caching)
        {
            return new LinuxAgentParametersAccessors(locking, caching);
        }


        public IVirtualDesktopAgentAccessors CreateVirtualDesktopAgentAccessors(int sessionId)
        {
            return new LinuxVirtualDesktopAgentAccessors(sessionId);
        }

        public IVirtualDesktopAgentAccessors CreateVirtualDesktopAgentAccessors(Guid sessionKey)
        {
            return new LinuxVirtualDesktopAgentAccessors(sessionKey);
        }

        public IVirtualDesktopAgentAccessors CreateVirtualDesktopAgentAccessors(LockSetting locking, CacheSetting caching)
        {
            return new LinuxVirtualDesktopAgentAccessors(locking, caching);
        }

        #endregion
    }
}
