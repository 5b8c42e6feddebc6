/*
 * Merges the separate logon payloads of one session into a single record. LoadPayload is called
 * once per partial payload: a VdaUpmLogon fills the stage timestamps, a VdaEuemLogonClientStartup
 * fills COCD and HdxStart, and a VdaEuemLogonServerStartup fills HdxEnd and the three server
 * durations. Every field is nullable, so a part that was never loaded stays null. The
 * GetSerializationType override makes VdaPayloadToString serialize with this concrete type rather
 * than the abstract base.
 */
using System.Xml.Serialization;
using NameSpace = Obrotro.Monitor.Common.Extensions;
using System;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    /// <summary>
    /// Session payload combining the logon stage timestamps and the client and server startup durations of a logon.
    /// </summary>
    public class VdaLogonDuration : VdaSessionPayload
    {
        public System.DateTime? ProfileLoadStart
        {
            get; set;
        }

        public System.DateTime? ProfileLoaded
        {
            get; set;
        }

        public System.DateTime? GroupPolicyStart
        {
            get; set;
        }

        public System.DateTime? GroupPolicyComplete
        {
            get; set;
        }

        public System.DateTime? LogonScriptStart
        {
            get; set;
        }

        public System.DateTime? LogonScriptComplete
        {
            get; set;
        }

        public System.DateTime? DesktopReady
        {
            get; set;
        }

        public System.DateTime? SessionValidate
        {
            get; set;
        }

        public System.DateTime? UserInitStart
        {
            get; set;
        }

        public System.DateTime? UserInitComplete
        {
            get; set;
        }
        /// <summary>
        /// These durations are non-nullable in the startup payloads but nullable here, so null
        /// means the matching startup payload was never loaded, while a loaded zero stays 0.
        /// </summary>
        public System.UInt32? COCD { get; set; }

        public System.DateTime? HdxStart { get; set; }

        public System.DateTime? HdxEnd { get; set; }

        public System.UInt32? CASD { get; set; }

        public System.UInt32? COSD { get; set; }

        public System.UInt32? CONSD { get; set; }
        /// <summary>
        /// Format the message to log into xtrace.
        /// </summary>
        public override string FormatTraceMsg(VdaEventPayload.PayloadMsgType msgType, string providerName)
        {
            // Only MSG_PAYLOAD_SENT yields text, naming the provider and SessionKey; any other
            // message type yields an empty string.
            switch (msgType)
            {
                case PayloadMsgType.MSG_PAYLOAD_SENT:
                    string payloadMessage = string.Format("{0} logon duration payload sent for key {1}", providerName,
                        SessionKey.ToString());
                    return payloadMessage;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Each branch overwrites SessionKey, so the key of the last payload loaded wins; a null
        /// payload or any other type fails every is check and leaves this object unchanged.
        /// </summary>
        public void LoadPayload(VdaEventPayload payload)
        {
            // Unlike the two startup branches, this branch does not copy SessionId.
            if (payload is VdaUpmLogon UpmLogon)
            {
                SessionKey = UpmLogon.SessionKey;
                // DateTime.MinValue is the default of a DateTime that was never assigned, so
                // UPMStart wins when set and ProfileLoadStart is the fallback.
                if (UpmLogon.UPMStart != DateTime.MinValue)
                {
                    ProfileLoadStart = UpmLogon.UPMStart;
                }
                else
                {
                    ProfileLoadStart = UpmLogon.ProfileLoadStart;
                }
                // The source fields are non-nullable, so an unset stage arrives here as
                // DateTime.MinValue, not null.
                ProfileLoaded = UpmLogon.ProfileLoaded;
                GroupPolicyStart = UpmLogon.GroupPolicyStart;
                GroupPolicyComplete = UpmLogon.GroupPolicyComplete;
                LogonScriptStart = UpmLogon.LogonScriptStart;
                LogonScriptComplete = UpmLogon.LogonScriptComplete;
                DesktopReady = UpmLogon.DesktopReady;
                SessionValidate = UpmLogon.SessionValidate;
                UserInitStart = UpmLogon.UserInitStart;
                UserInitComplete = UpmLogon.UserInitComplete;
            }
            else if (payload is VdaEuemLogonClientStartup payloadClientStartup)
            {
                SessionKey = payloadClientStartup.SessionKey;
                SessionId = payloadClientStartup.SessionId;
                COCD = payloadClientStartup.COCD;
                HdxStart = payloadClientStartup.HdxStart;
            }
            else if (payload is VdaEuemLogonServerStartup payloadServerStartup)
            {
                SessionKey = payloadServerStartup.SessionKey;
                SessionId = payloadServerStartup.SessionId;
                HdxEnd = payloadServerStartup.HdxEnd;
                CASD = payloadServerStartup.CASD;
                COSD = payloadServerStartup.COSD;
                CONSD = payloadServerStartup.CONSD;
            }
        }

        protected override Type GetSerializationType()
        {
            return typeof(VdaLogonDuration);
        }
    }
}
