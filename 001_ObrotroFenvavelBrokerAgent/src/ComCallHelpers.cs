/*
 * Holds the Windows COM constants, flag enums and ole32/oleaut32 imports used to register and
 * revoke class objects, set security on proxies, and load or unregister type libraries. Each
 * import uses PreserveSig = false, so the interop marshaller turns a failing HRESULT into an
 * exception and callers never see a status code. CoRegisterClassObject writes a cookie to
 * lpdwRegister, and CoRevokeClassObject needs that cookie later.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    public static class ComCallHelpers
    {
        // Just some constants from winnt.h
        public const int AclRevision = 2;

        [Flags]
        internal enum ClassContexts
        {
            InProcServer = 0x1,
            InProcHandler = 0x2,
            LocalServer = 0x4,
            InProcServer16 = 0x8,
            RemoteServer = 0x10,
            InProcHandler16 = 0x20,
            Reserved1 = 0x40,
            Reserved2 = 0x80,
            Reserved3 = 0x100,
            Reserved4 = 0x200,
            NoCodeDownload = 0x400,
            Reserved5 = 0x800,
            NoCustomMarshal = 0x1000,
            EnableCodeDownload = 0x2000,
            NoFailureLog = 0x4000,
            DisableAaa = 0x8000,
            EnableAaa = 0x10000,
        }

        internal const int RegisterKindRegister = 1;

        internal class HResult
        {
            public const int S_Ok = 0;
            /// <summary>
            /// The unchecked cast keeps the bit pattern: 0x80040110 has its top bit set, so it is
            /// larger than int.MaxValue and is stored as a negative int.
            /// </summary>
            public const int ClassENoAggregation = unchecked((int)0x80040110);

            private HResult()
            {
            }
        }

        [Flags]
        internal enum ComClassRegisterSettings
        {
            /// <summary>
            /// SingleUse is zero, so it means that no bits are set and cannot be tested with
            /// HasFlag or a bitwise AND.
            /// </summary>
            SingleUse = 0x0,
            MultipleUse = 0x1,
            MultiSeparate = 0x2,
            Suspended = 0x4,
            Surrogate = 0x8,
        }

        internal static class NativeMethods
        {
            [DllImport("ole32.dll", PreserveSig = false)]
            public static extern void CoRegisterClassObject(
                [In] ref Guid rclsid,
                IntPtr pUnkn,
                ClassContexts dwClsContext,
                ComClassRegisterSettings flags,
                out uint lpdwRegister);

            /// <summary>
            /// Takes the cookie that CoRegisterClassObject wrote to lpdwRegister.
            /// </summary>
            [DllImport("ole32.dll", PreserveSig = false)]
            public static extern void CoRevokeClassObject(uint dwRegister);

            [DllImport("ole32.dll", PreserveSig = false)]
            public static extern void CoSetProxyBlanket(
                IntPtr pProxy,
                int dwAuthnSvc,
                int dwAuthzSvc,
                IntPtr pServerPrincName,
                int pAuthnLevel,
                int pImpLevel,
                IntPtr pAuthInfo,
                int capabilities);

            [DllImport("oleaut32.dll", PreserveSig = false)]
            public static extern void LoadTypeLibEx([In, MarshalAs(UnmanagedType.BStr)] string fullPath, int registerKind, [MarshalAs(UnmanagedType.Interface)] out ITypeLib typeLibrary);

            [DllImport("oleaut32.dll", PreserveSig = false)]
            public static extern void UnRegisterTypeLib(ref Guid tlbId, short versionMajor, short versionMinor, int localeId, SYSKIND systemKind);
        } 
    } 
}
