/*
 * Flag values for change notification, combinable with bitwise OR.
 */
using System;

namespace Obrotro.ObrotroRegistryKey
{
    [Flags]
    internal enum NotifyFilter
    {
        ChangeName = 1,
        ChangeAttributes = 2,
        ChangeLastSet = 4,
        ChangeSecurity = 8
    }
}
