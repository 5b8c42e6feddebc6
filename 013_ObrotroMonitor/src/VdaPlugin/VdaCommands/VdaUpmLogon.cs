/*
 * Carries one session's logon stage timestamps, which VdaLogonDuration.LoadPayload copies into its
 * nullable fields. Every property is a non-nullable DateTime, so a stage never set holds
 * DateTime.MinValue rather than null.
 */
using System.Xml.Serialization;
using NameSpace = Obrotro.Monitor.Common.Extensions;
using System;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    /// <summary>
    /// Session payload carrying the timestamps of the profile, group policy, logon script and user init stages of a logon.
    /// </summary>
    public class VdaUpmLogon : VdaSessionPayload
    {


        public System.DateTime ProfileLoadStart
        {
            get; set;
        }

        public System.DateTime ProfileLoaded
        {
            get; set;
        }

        public System.DateTime GroupPolicyStart
        {
            get; set;
        }

        public System.DateTime GroupPolicyComplete
        {
            get; set;
        }

        public System.DateTime LogonScriptStart
        {
            get; set;
        }

        public System.DateTime LogonScriptComplete
        {
            get; set;
        }

        public System.DateTime DesktopReady
        {
            get; set;
        }

        public System.DateTime SessionValidate
        {
            get; set;
        }

        public System.DateTime UserInitStart
        {
            get; set;
        }

        public System.DateTime UserInitComplete
        {
            get; set;
        }
        /// <summary>
        /// When not DateTime.MinValue, VdaLogonDuration uses this value for its ProfileLoadStart in
        /// place of ProfileLoadStart here.
        /// </summary>
        public System.DateTime UPMStart
        {
            get; set;
        }

    }
}
