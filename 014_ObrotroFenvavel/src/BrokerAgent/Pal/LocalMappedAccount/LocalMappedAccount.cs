using System;
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.LocalMappedAccount
{
    /// <summary>
    /// this class creates and removes Obrotro users according to user name/pwd
    /// </summary>
    public class LocalMappedAccount: ILocalMappedAccount
    {
        static readonly string RegistryRoot = @"Software/Obrotro/VirtualDesktopAgent/LocalMappedAccount";
        static readonly string ToggleKeyName = "CreateWithUidGid";

        static bool QueryLocalMappedAccountSetting()
        {
            var setting = false;
            try
            {
                try
                {
                    using (var key = new Registry.Registry().LocalMachine.OpenSubkey(RegistryRoot))
                    {
                        if (key == null)
                        {
                            return setting;
                        }
                        try
                        {
                            // A missing value converts to 0, which turns the setting off. Only a
                            // value greater than 0 turns it on.
                            setting = Convert.ToInt64(key.GetValue(ToggleKeyName)) > 0;
                        }
                        finally
                        {
                            key.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.BrokerAgent.TraceError($"LocalMappedAccount:QueryLocalMappedAccountSetting: Failed with exception: {ex.GetBaseException()}");
                    Log.BrokerAgent.TraceInformation("Exception: {0}", ex);
                }
            }
            finally
            {
                Log.BrokerAgent.TraceExit($"LocalMappedAccount:QueryLocalMappedAccountSetting: get setting [{setting}] from database.");
            }
            return setting;
        }

        bool QueryUidGidForUsername(string pUsername, ref UInt32 uid, ref UInt32 gid, ref string homedir, ref string shell)
        {
            var strs = Util.AgentUtils.ExecScriptMultiline("/var/xdl/getuidgid.sh", new[]{pUsername});

            foreach (string s in strs)
            {
                // Each script line is expected to be "name:value". An id line is matched by the
                // name it starts with, other lines by the substring they contain, and uid is tested
                // before the others. Lines are split on ':' and only the second part is kept.
                if (s.TrimStart().StartsWith("uid"))
                {
                    UInt32.TryParse(s.Split(':')[1],out uid);
                }
                else if (s.TrimStart().StartsWith("gid"))
                {
                    UInt32.TryParse(s.Split(':')[1],out gid);
                }
                else if (s.Contains("homedir"))
                {
                    homedir = s.Split(':')[1].Trim();
                }
                else if (s.Contains("shell"))
                {
                    shell = s.Split(':')[1].Trim();
                }
                else
                {
                    Log.BrokerAgent.TraceError($"LocalMappedAccount:QueryUidGidForUsername: Invalid line: {s}");
                }
            }
            Log.BrokerAgent.TraceExit($"LocalMappedAccount:QueryUidGidForUsername: get uid {uid}, gid {gid}, homedir {homedir} and shell {shell} for user:{pUsername}");
            // The id lookup succeeds only if a uid above 0 and a gid other than 0 were both
            // parsed. A parse that fails leaves the id as 0, which makes the lookup fail.
            return uid > 0 && gid!= 0;
        }

        /// <summary>
        /// constructor
        /// </summary>
        public LocalMappedAccount()
        {
            // The native logging is initialised once for each instance, before any native account
            // call.
            NativeMethods.CtxLogInit();
        }

        /// <summary>
        /// Used to add Obrotro user to the Linux system. 
        /// </summary>
        /// <param name="pUserName">User name of sAMAccountName for the user account.</param>
        /// <param name="pPassword">The password for the user account to create.</param>
        /// <param name="pComment">A string that contains a comment to associate with the account. Can be empty.</param>
        /// <param name="pResult">A pointer to an output-only integer. The return value from the adduser is stored here.</param>
        /// <returns>Method return false if an error occurs, otherwise return true.</returns>
        public bool AddObrotroLocalUser(
            string pUserName,
            string pPassword,
            string pComment,
            ref int pResult)
        {
            Log.BrokerAgent.TraceEntryExit("LocalMappedAccount:AddObrotroLocalUser - Add user account: {0}", pUserName);
            UInt32 uid = 0;
            UInt32 gid = 0;
            string homedir = string.Empty;
            string shell = string.Empty;
            // Directory ids are required only when the setting is on. If it is off, uid and gid
            // stay 0 and homedir and shell stay empty when passed to the native call.
            if (QueryLocalMappedAccountSetting() && !QueryUidGidForUsername(pUserName, ref uid, ref gid, ref homedir, ref shell))
            {
                Log.BrokerAgent.TraceError($"LocalMappedAccount:AddObrotroLocalUser, Failed to get uid and gid for user {pUserName}");
                // pResult is set to 1 here because the native call is never made.
                pResult = 1;
                return false;
            }

            var rz = NativeMethods.CTX_AddObrotroLocalUser(
                pUserName,
                pPassword,
                pComment,
                uid,
                gid,
                homedir,
                shell,
                ref pResult);
            Log.BrokerAgent.TraceEntryExit("LocalMappedAccount:AddObrotroLocalUser, result {0}", pResult);
            return rz;
        }

        /// <summary>
        /// Used to add Obrotro user to the Linux system's required local Obrotro group. 
        /// </summary>
        /// <param name="pUserName">User name of sAMAccountName for the user account.</param>
        /// <param name="pResult">The return value</param>
        public bool AddCtxUserToGroups(
            string pUserName,
            ref int pResult)
        {
            Log.BrokerAgent.TraceEntryExit("LocalMappedAccount:AddCtxUserToGroups - Add user account: {0} to group", pUserName);

            var rz = NativeMethods.CTX_AddCtxUserToGroups(
                pUserName,
                ref pResult);
            Log.BrokerAgent.TraceEntryExit("LocalMappedAccount:AddCtxUserToGroups, result {0}", pResult);
            return rz;
        }

        /// <summary>
        /// Used to remove Obrotro user from Linux system
        /// </summary>
        /// <param name="pUserName">User name of sAMAccountName for the user account.</param>
        /// <param name="pResult">The return value</param>
        public bool RemoveLocalUser(
            string pUserName,
            ref int pResult)
        {
            Log.BrokerAgent.TraceEntryExit("LocalMappedAccount:RemoveLocalUser - Remove user account: {0}", pUserName);
            var rz = NativeMethods.CTX_RemoveLocalUser(
                pUserName,
                !QueryLocalMappedAccountSetting(),
                ref pResult);
            Log.BrokerAgent.TraceEntryExit("LocalMappedAccount:RemoveLocalUser, result {0}", pResult);
            return rz;
        }
    }
}
