using System;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.LocalMappedAccount
{
    public static class NativeMethods
    {
        /// <summary>
        /// Absolute path; the library must exist there at run time, or the first call throws
        /// DllNotFoundException.
        /// </summary>
        public const string CtxUserOps_Lib = "/opt/Obrotro/VDA/lib64/libctxuserops.so";

        /// <summary>
        /// SetLastError lets callers read the native error through Marshal.GetLastWin32Error right
        /// after a call.
        /// </summary>
        [DllImport(CtxUserOps_Lib, SetLastError = true)]
        public static extern Int32 CtxLogInit();

        /// <summary>
        /// To add a Obrotro local user account
        /// </summary>
        /// <param name="UserName">user name</param>
        /// <param name="Password">user password</param>
        /// <param name="Comment">comment for user account</param>
        /// <param name="Uid">user id</param>
        /// <param name="Gid">primary group id of the user</param>
        /// <param name="HomeDir">home directory path, shall be null if no dir is required. 
        /// If not null, an empty home directory is created with permission mode 0770 and user and group ownership set to 
        /// <paramref type="Uid"/> and <paramref type="Gid"/> respectively</param>
        /// <param name="Shell">login shell of the user account</param>
        /// <param name="Result">double size integer to get error info with some detail numeric info</param>
        /// <returns></returns>
        [DllImport(CtxUserOps_Lib, SetLastError = true)]
        public static extern Boolean CTX_AddObrotroLocalUser(
            [In] string UserName, 
            [In] string Password, 
            [In] string Comment,
            [In] UInt32 Uid, 
            [In] UInt32 Gid,
            [In] string HomeDir, 
            [In] string Shell,
            [In][Out] ref Int32 Result
        );

        /// <summary>
        /// To add a Obrotro local user into groups.
        /// 
        /// Note: User groups here are configured since it could be useful later when windows VDA
        /// inside docker containers use these polices (like mount Univeral printer drivers).
        /// </summary>
        /// <param name="UserName">user name</param>
        /// <param name="Result">double size integer to get error info with some detail numeric info</param>
        /// <returns>bool</returns>
        [DllImport(CtxUserOps_Lib, SetLastError = true)]
        public static extern Boolean CTX_AddCtxUserToGroups(
            [In] string UserName, 
            [In][Out] ref Int32 Result
        );

        /// <summary>
        /// To remove a Citrux local user
        /// </summary>
        /// <param name="UserName">user name</param>
        /// <param name="DeleteHomeDir">flag to control whther delete the home directory</param>
        /// <param name="Result">double size integer to get error info with some detail numeric info</param>
        /// <returns></returns>
        [DllImport(CtxUserOps_Lib, SetLastError = true)]
        public static extern Boolean CTX_RemoveLocalUser(
            [In] string UserName, 
            [In] bool DeleteHomeDir, 
            [In][Out] ref Int32 Result
        );
  
    }  
}
