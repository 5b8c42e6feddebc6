using System;

namespace Obrotro.ObrotroRegistryKey
{
    /// <summary>
    /// Flags can be combined, for example NameChange | ValueChange = 0x5 to watch both added
    /// subkeys and changed values.
    /// </summary>
    [Flags]
    public enum RegistryNotifyFilters
    {
        ///<summary>Notify the caller if a subkey is added or deleted.</summary>
        NameChange = 0x0001,
        ///<summary>Notify the caller of changes to the attributes of the key, such as the security descriptor information.</summary>
        AttributeChange = 0x0002,
        ///<summary>Notify the caller of changes to a value of the key. This can include adding or deleting a value, or changing an existing value.</summary>
        ValueChange = 0x0004,
        ///<summary>Notify the caller of changes to the security descriptor of the key.</summary>
        SecurityChange = 0x0008
    }
}
