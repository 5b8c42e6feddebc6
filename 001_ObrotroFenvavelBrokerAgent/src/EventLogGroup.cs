/*
 * Names the groups that the agent's event log manager files events under, plus helpers that build
 * one group name per controller.
 */
using System.Resources;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public static class EventLogGroup
    {
        internal const string AgentStatus = "AgentStatus";
        public const string AgentStartupErrors = "AgentStartUpErrors";
        internal const string NotRegisteredWithAnyControllers = "NotRegisteredWithAnyControllers";
        internal const string OU = "OU";
        internal const string Wcf = "Wcf";
        internal const string UnauthorizedController = "UnauthorizedController";
        internal const string ControllerList = "ControllerList";
        internal const string PorticaConnection = "PortIcaConnection";
        internal const string BrokeredSessionState = "BrokeredSessionState";
        internal const string PolicyEvaluation = "PolicyEvaluation";
        internal const string LoadManagement = "LoadManagement";

        internal const string RegistrationPrefix = "Registration";
        internal const string DnsResolvePrefix = "DnsResolve";
        internal const string AuthorizationPrefix = "ControllerAuthorization";

        /// <summary>
        /// The prefix and the address are joined with no separator, so address ctl01 gives group
        /// Registrationctl01. Each distinct controller address therefore gets its own group.
        /// </summary>
        internal static string PerControllerRegistration(string controllerAddress)
        {
            return RegistrationPrefix + controllerAddress;
        }

        internal static string PerControllerNameResolve(string controllerAddress)
        {
            return DnsResolvePrefix + controllerAddress;
        }

        /// <summary>
        /// Keyed by controller SID instead of by address, unlike the two helpers above.
        /// </summary>
        internal static string PerControllerAuthorization(string controllerSid)
        {
            return AuthorizationPrefix + controllerSid;
        }
    }
}
