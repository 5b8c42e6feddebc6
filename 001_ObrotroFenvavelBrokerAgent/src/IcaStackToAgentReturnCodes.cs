using System;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Return codes from the stack. The errors use the 0x8000900x range, cast to int with unchecked
    /// because the high bit is set; S_OK is zero. 0x80009006 is not defined here.
    /// </summary>
    public static class IcaStackToAgentReturnCodes
    {
        /// <summary>
        /// success
        /// </summary>
        public const Int32 S_OK = 0;

        /// <summary>
        /// Invalid session key
        /// </summary>
        public const Int32 E_INVALID_SESSIONKEY = unchecked((int)0x80009001);     // AGENT_STATUS_E_INVALID_SESSIONKEY;

        /// <summary>
        /// Invalid application name
        /// </summary>
        public const Int32 E_INVALID_BROWSER_NAME = unchecked((int)0x80009002);     //AGENT_STATUS_E_INVALID_APP_NAME;

        /// <summary>
        /// invalid parameter
        /// </summary>
        public const Int32 E_INVALIDARG = unchecked((int)0x80009003);     //AGENT_STATUS_E_INVALIDARG;

        /// <summary>
        /// invalid client details retrived
        /// </summary>
        public const Int32 E_INVALID_CLIENT_DETAILS = unchecked((int)0x80009004);     //AGENT_STATUS_E_INVALID_CLIENT_DETAILS

        /// <summary>
        /// invalid ticket hash
        /// </summary>
        public const Int32 E_INVALID_TICKET_HASH = unchecked((int)0x80009005);      //AGENT_STATUS_E_INVALID_TICKET_HASH

        /// <summary>
        /// Failed to start listening incoming connection
        /// </summary>
        public const Int32 E_FAIL_TO_START_LISTENING = unchecked((int)0x80009007);  //AGENT_STATUS_E_FAIL_TO_START_LISTENING

        /// <summary>
        /// no usertoken
        /// </summary>
        public const Int32 E_NO_USER_TOKEN = unchecked((int)0x80009008);

        /// <summary>
        /// No RS apps avalible
        /// </summary>
        public const Int32 E_NO_RS_APPS = unchecked((int)0x80009009);

        /// <summary>
        /// No user sessions available to select
        /// </summary>
        public const Int32 E_NO_USER_SESSIONS = unchecked((int)0x8000900A);

        /// <summary>
        /// Exchange method failed
        /// </summary>
        public const Int32 E_EXCHANGE_FAILED = unchecked((int)0x8000900B);
    }
}
