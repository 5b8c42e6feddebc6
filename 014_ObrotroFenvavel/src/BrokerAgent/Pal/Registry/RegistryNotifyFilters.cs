using System;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.Registry
{
    /// <summary>
    /// What WaitForKeyValuesChange watches; flags can be combined.
    /// </summary>
    [Flags]
    public enum RegistryNotifyFilters
    {
        ///<summary>A subkey is added or deleted.</summary>
        NameChange = 0x0001,
        ///<summary>The attributes of the key change.</summary>
        AttributeChange = 0x0002,
        ///<summary>A value of the key is added, deleted or changed.</summary>
        ValueChange = 0x0004,
        ///<summary>The security descriptor of the key changes.</summary>
        SecurityChange = 0x0008
    }
}
