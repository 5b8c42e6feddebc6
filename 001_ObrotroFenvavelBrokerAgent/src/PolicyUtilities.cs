using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.Fenvavel.BrokerAgent
{
	/// <summary>
	/// Holds the policy writer and policy settings factory used by the agent.
	/// </summary>
	public static class PolicyUtilities
	{
		/// <summary>
		/// Both fields start null and are set elsewhere; readers must not touch them before that.
		/// </summary>
		public static IPolicyWriter PolicyWriter;
		public static IPolicySettingsFactory PolicySettingsFactory;
	}
}
