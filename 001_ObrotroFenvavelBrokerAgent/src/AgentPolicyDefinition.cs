using System;


namespace Obrotro.Fenvavel.BrokerAgent
{
    using CbpPolicyDefinition = Obrotro.Fenvavel.Protocol.Cbp.PolicyDefinition;
    using CbpPolicyScope = Obrotro.Fenvavel.Protocol.Cbp.PolicyScope;

    /// <summary>
    /// This stores all the policy information which broker sends. Simple policy definition and also result set policy definition.
    /// </summary>
    public class AgentPolicyDefinition
    {
        /// <summary>
        /// Lets the agent build a definition without a wire object, with all properties left at
        /// their defaults.
        /// </summary>
        public AgentPolicyDefinition() { }

        /// <summary>
        /// Converting Protocol.Cbp.PolicyDefinition to AgentPolicyDefinition so that any changes in Protocol.Cbp.PolicyDefinition
        /// does not breaks anything in MXA
        /// </summary>
        public AgentPolicyDefinition(CbpPolicyDefinition cbpPolicyDefinition)
        {
            Id = cbpPolicyDefinition.Id;
            Name = cbpPolicyDefinition.Name;
            // The array reference is assigned as is, so this object and the wire object share one
            // byte buffer.
            PolicyData = cbpPolicyDefinition.PolicyData;
            Priority = cbpPolicyDefinition.Priority;
            // A scope value outside these three cases matches nothing, so Scope keeps its default
            // value without an error.
            switch (cbpPolicyDefinition.Scope) {
                case CbpPolicyScope.Both:
                    Scope = AgentPolicyScope.Both;
                    break;
                case CbpPolicyScope.Computer:
                    Scope = AgentPolicyScope.Computer;
                    break;
                case CbpPolicyScope.User:
                    Scope = AgentPolicyScope.User;
                    break;
            }
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public byte[] PolicyData { get; set; }
        public int Priority { get; set; }
        public AgentPolicyScope Scope { get; set; }
        /// <summary>
        /// AgentAction is never set from the wire definition; the caller must assign it after
        /// conversion.
        /// </summary>
        public AgentPolicyAction AgentAction { get; set; }
    }

}
