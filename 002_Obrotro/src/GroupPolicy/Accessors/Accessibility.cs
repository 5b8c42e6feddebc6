/*
 * Internal enum of five access levels, with explicit values running consecutively from 5 through
 * 9.
 */
using Microsoft.Win32;

namespace Obrotro.GroupPolicy.Accessors
{
    enum Accessibility
    {
        Public = 0x0005,
        ProtectedInternal = 0x0006,
        Internal = 0x0007,
        Protected = 0x0008,
        Private = 0x0009
    }
}
