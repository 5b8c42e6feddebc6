using System;

namespace Obrotro.ObrotroRegistryKey
{
    /// <summary>
    /// This flags are required to open a subkey or query values from the registry.
    /// </summary>
    /// <remarks>They are based off the selections available within
    /// RegistryKeyPermissionCheck and but are explicitly converted here (rather than
    /// cast) so that this implementation remains (relatively) portably independant
    /// from any future changes to that API.</remarks>
    [Flags]
    public enum RegistryAccessRights
    {
        ///<summary>Required to delete a key.</summary>
        Delete = 0x00010000,
        ///<summary>Required to read the security descriptor of a key.</summary>
        ReadControl = 0x00020000,
        ///<summary>Required to change permissions of a key.</summary>
        WriteAccessControl = 0x00040000,
        ///<summary>Required to change the owner key.</summary>
        WriteOwner = 0x00080000,
        ///<summary>Might be required to open an application so it can wait for or signal objects and threads.</summary>
        Synchronize = 0x00100000,
        ///<summary>Required to read the name/value pair(s) of a subkey.</summary>
        QueryValue = 0x00000001,
        ///<summary>Required to create, delete, or set pari(s) within a subkey.</summary>
        SetValue = 0x00000002,
        ///<summary>Required to create a subkey of a registry key.</summary>
        CreateSubKey = 0x00000004,
        ///<summary>Required to enumerate the subkeys of a key.</summary>
        EnumerateSubKey = 0x00000008,

        ///<summary>Required to register for notification of changes to a key. Intended for use in Win32 API only and should not be used when working with .NET RegistryKey.</summary>
        Notify = 0x0010,
        ///<summary>Required to create a symbolic link to a subkey. Intended for use in Win32 API only and should not be used when working with .NET RegistryKey.</summary>
        CreateLink = 0x0020,
        ///<summary>Indicates that an application on 64-bit Windows should operate on the 64-bit registry view.</summary>
        Wow6464 = 0x0100,
        ///<summary>Indicates that an application on 64-bit Windows should operate on the 32-bit registry view.</summary>
        Wow6432 = 0x0200,
        ///<summary>Mask of the registry view flags.</summary>
        Wow64Res = 0x0300,

        ///<summary>Combination of <see cref="ReadControl"/>, <see cref="QueryValue"/>, <see cref="EnumerateSubKey"/> and <see cref="Notify"/> flags.</summary>
        Read = (ReadControl | QueryValue | EnumerateSubKey | Notify),
        ///<summary>Combination of <see cref="ReadControl"/>, <see cref="SetValue"/> and <see cref="CreateSubKey"/> flags.</summary>
        Write = (ReadControl | SetValue | CreateSubKey),
        ///<summary>Combination of all standard and key specific access flags.</summary>
        AllAccess = Delete | ReadControl | WriteAccessControl | WriteOwner |
           QueryValue | SetValue | CreateSubKey | EnumerateSubKey |
           Notify | CreateLink
    }
}
