/*
 * Wraps native session and connection functions imported from NativeMethods and turns their
 * outcomes into managed values or COMExceptions. Each public method follows one pattern: it traces
 * entry, calls the native function with IntPtr.Zero as the first argument and the session key as a
 * string, and reads the last Win32 error at once. If that error, the returned status or an
 * error_code out value is nonzero, it throws; otherwise it logs and returns. The enumeration and
 * user-info methods copy data out of native buffers and then free those buffers. The class keeps
 * no per-instance state, and its constructor only starts logging.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Net.Sockets;

using static Obrotro.Fenvavel.Isac.NativeMethods;
using PROTOCOL_TYPE = Obrotro.StackControlCallback.PROTOCOL_TYPE;
using IP_ADDRESS_TYPE = Obrotro.StackControlCallback.IP_ADDRESS_TYPE;

namespace Obrotro.Fenvavel.Isac
{
    using Obrotro.Fenvavel.BrokerAgent;
    using Log = Obrotro.Fenvavel.BrokerAgent.Log;

    /// <summary>
    /// Implements four versions of the stack-control interface in one class, so callers that expect
    /// any of them get the same native calls. The PrepareForConnection variants differ only in how
    /// many inputs they pass and how many outputs they return.
    /// </summary>
    public class StackControl : IStackControl, IStackControl2, IStackControl3, IStackControl4
    {
        #region Private Static Members

        /// <summary>
        /// The longer prefix is removed first. Take "KRB5CCNAME=FILE:/tmp/cc": removing this one
        /// gives "/tmp/cc". If the shorter prefix went first, the result would be "FILE:/tmp/cc",
        /// and this prefix would no longer match.
        /// </summary>
        static private string TICKET_CACHE_PREFIX = "KRB5CCNAME=FILE:";
        /// <summary>
        /// Strips the variable name when the value has no FILE: type, so that "KRB5CCNAME=/tmp/cc"
        /// also becomes "/tmp/cc".
        /// </summary>
        static private string TICKET_CACHE_PREFIX_2 = "KRB5CCNAME=";
        #endregion

        #region Public Methods

        public StackControl()
        {
            // Initialize ICA logger component
            CtxLogInit();
        }

        public void CancelPrepareForConnection(Guid SessionKey)
        {
            Log.BrokerAgent.TraceEntry("StackControl.CancelPrepareForConnection");

            // Guid.ToString() gives the 36-character hyphenated form, and the native side receives
            // that text rather than the binary Guid.
            CTX_STATUS stat = IsacCancelPrepareForConnection(IntPtr.Zero, SessionKey.ToString());
            // The error is read right after the native call, before any logging, so no later call
            // can replace it.
            int lastError = Marshal.GetLastWin32Error();
            if (lastError != 0 || stat != CTX_STATUS.CTXSTATUS_SUCCESS)
            {
                // The HRESULT prefers the Win32 error. With lastError 0 and a failing stat, the
                // exception carries (int)stat. With lastError 5, it carries 5 whatever the status
                // is.
                throw new COMException("StackControl.CancelPrepareForConnection: Failed to cancel the prepare for connection request.", (lastError == 0 ? (int)stat : lastError));
            }
            Log.BrokerAgent.TraceExit("StackControl.CancelPrepareForConnection: status {0}", stat);
        }

        public void Disconnect(System.Guid SessionKey)
        {
            Log.BrokerAgent.TraceEntry("StackControl.Disconnect");

            CTX_STATUS stat = IsacDisconnectSessionKey(IntPtr.Zero, SessionKey.ToString());
            int lastError = Marshal.GetLastWin32Error();
            if (lastError != 0 || stat != CTX_STATUS.CTXSTATUS_SUCCESS)
            {
                throw new COMException("StackControl.Disconnect: Failed to disconnect the user.", (lastError == 0 ? (int)stat : lastError));
            }
            Log.BrokerAgent.TraceExit("StackControl.Disconnect: status {0}", stat);
        }

        /// <summary>
        /// Returns a managed copy of every session key the native side reports. It returns null,
        /// not an exception, when only the status fails.
        /// </summary>
        public string[] EnumerateSessionKeys()
        {
            Log.BrokerAgent.TraceEntry("StackControl.EnumerateSessionKeys");

            IntPtr SessionKeys = IntPtr.Zero;
            uint counter = 0;
        
            // The native call fills counter with the number of entries and SessionKeys with one
            // buffer that holds all of them.
            CTX_STATUS response = IsacEnumerateSessions(IntPtr.Zero, ref counter, ref SessionKeys);
            int lastError = Marshal.GetLastWin32Error();
            if (lastError == 0 && response == CTX_STATUS.CTXSTATUS_SUCCESS)
            {
                Log.BrokerAgent.TraceInformation("StackControl.EnumerateSessionKeys: count {0}", counter);
                string[] sessionkeys = new string[counter];
                IntPtr tempPtr = SessionKeys;
                // Each key is read as a null-terminated ANSI string at a fixed 37-byte stride. For
                // example, the third key starts at offset 74. The native buffer must lay its
                // entries out at exactly that spacing, or later keys are read from the wrong
                // place.
                for (int i = 0; i < counter; i++)
                {
                    sessionkeys[i] = Marshal.PtrToStringAnsi(tempPtr);
                    Log.BrokerAgent.TraceInformation("StackControl.EnumerateSessionKeys: sessionkeys[{0}] = {1}", i, sessionkeys[i]);
                    tempPtr += 37;            
                }
                // Freed only after every string has been copied into managed memory, so the
                // returned array does not depend on the native buffer. When counter is 0 the loop
                // is skipped, and the buffer is still freed before an empty array is returned.
                Marshal.FreeHGlobal(SessionKeys);
                return sessionkeys;
            }
            else if (lastError != 0)
            {
                // This branch runs only when lastError is nonzero, so the HRESULT is always that
                // Win32 error.
                throw new COMException("StackControl.EnumerateSessionKeys: Failed to enumerate session keys.", (lastError == 0 ? (int)response : lastError));
            }
            // Reached when lastError is 0 but the status is not success. Callers must handle a
            // null result as well as an exception.
            return null;
        }

        /// <summary>
        /// Builds a map from each session key string to the last_input_time value the native side
        /// reports for it. Success, failure and null handling match EnumerateSessionKeys.
        /// </summary>
        public IDictionary<string, System.UInt64> EnumerateSessionsIdleTime()
        {
            Log.BrokerAgent.TraceEntry("StackControl.EnumerateSessionsIdleTime");

            IntPtr SessionKeys = IntPtr.Zero;
            uint counter = 0;

            CTX_STATUS response = IsacEnumerateSessionsIdleTime(IntPtr.Zero, ref counter, ref SessionKeys);
            int lastError = Marshal.GetLastWin32Error();
            if (lastError == 0 && response == CTX_STATUS.CTXSTATUS_SUCCESS)
            {
                Log.BrokerAgent.TraceInformation("StackControl.EnumerateSessionsIdleTime: count {0}", counter);
                IDictionary<string, System.UInt64> sessionkeys = new Dictionary<string, System.UInt64>();
                IntPtr tempPtr = SessionKeys;
                for (int i = 0; i < counter; i++)
                {
                    // Each entry is marshalled from the buffer as an ISAC_SESSION_IDLE_TIME struct
                    // at a 48-byte stride. The second entry starts at offset 48, the third at 96.
                    ISAC_SESSION_IDLE_TIME sessionIdle = Marshal.PtrToStructure<ISAC_SESSION_IDLE_TIME>(tempPtr);
                    // Dictionary.Add throws ArgumentException if the native data repeats a session
                    // key, which ends the enumeration with that exception.
                    sessionkeys.Add(sessionIdle.session_key, sessionIdle.last_input_time);
                    Log.BrokerAgent.TraceInformation("StackControl.EnumerateSessionsIdleTime: sessionkeys[{0}] = {1}", sessionIdle.session_key, sessionIdle.last_input_time);
                    tempPtr += 48;
                }
                // The struct fields have already been copied into the dictionary, so freeing the
                // buffer here leaves the returned map intact.
                Marshal.FreeHGlobal(SessionKeys);
                return sessionkeys;
            }
            else if (lastError != 0)
            {
                throw new COMException("StackControl.EnumerateSessionsIdleTime: Failed to enumerate session keys.", (lastError == 0 ? (int)response : lastError));
            }
            return null;
        }

        /// <summary>
        /// Unlike the enumerations, any failure here throws, so a returned UserInfo always comes
        /// from a successful native call.
        /// </summary>
        public UserInfo GetUserInfo(System.Guid SessionKey)
        {
            Log.BrokerAgent.TraceEntry("StackControl.GetUserInfo");

            ISAC_USER_INFO UserInfoStruct = new ISAC_USER_INFO();
            UserInfo userinfo = new UserInfo();

            // The native side fills UserInfoStruct in place, including a pointer to the ticket
            // cache string when there is one.
            CTX_STATUS stat = IsacGetUserInfo(IntPtr.Zero, SessionKey.ToString(), ref UserInfoStruct);
            int lastError = Marshal.GetLastWin32Error();
            if (lastError == 0 && stat == CTX_STATUS.CTXSTATUS_SUCCESS)
            {
                userinfo.UID = UserInfoStruct.UID;
                userinfo.SID = UserInfoStruct.SID;
                userinfo.ticket_cache_env_size = UserInfoStruct.ticket_cache_env_size;
                // The TicketCacheEnv pointer is dereferenced and freed only when the native side
                // reports a nonzero size. A size of 0 skips both steps and gives an empty string.
                if (userinfo.ticket_cache_env_size != 0)
                {
                    // Copies the native string before the prefixes are stripped and the pointer is
                    // freed.
                    userinfo.TicketCacheEnv = Marshal.PtrToStringAnsi(UserInfoStruct.TicketCacheEnv);
                    userinfo.TicketCacheEnv = userinfo.TicketCacheEnv.Replace(TICKET_CACHE_PREFIX, "");
                    userinfo.TicketCacheEnv = userinfo.TicketCacheEnv.Replace(TICKET_CACHE_PREFIX_2, "");
                    // The native string is owned by this method after the call and is released
                    // once the managed copy exists.
                    Marshal.FreeHGlobal(UserInfoStruct.TicketCacheEnv);
                }
                else
                {
                    Log.BrokerAgent.TraceInformation("StackControl.GetUserInfo: ticket_cache_env_size <= 0!");
                    userinfo.TicketCacheEnv = "";
                }
            }
            else
            {
                // The HRESULT is chosen as in the other methods: the Win32 error if set, otherwise
                // the native status.
                throw new COMException("StackControl.GetUserInfo: Failed to get user information for session key.", (lastError == 0 ? (int)stat : lastError));
            }
            // Writes the uid, sid and cleaned ticket cache value to the trace, so the log receives
            // this user data.
            Log.BrokerAgent.TraceExit("StackControl.GetUserInfo: userInfo UID: {0}, SID: {1}, TicketCacheEnv: {2}, status: {3}", 
                userinfo.UID, userinfo.SID, userinfo.TicketCacheEnv, stat);
            return userinfo;
        }

        public void LogoffUser(System.Guid SessionKey)
        {
            Log.BrokerAgent.TraceEntry("StackControl.LogoffUser");

            // The session key is sent in its string form, as in Disconnect.
            CTX_STATUS stat = IsacLogoffSessionKey(IntPtr.Zero, SessionKey.ToString());
            int lastError = Marshal.GetLastWin32Error();
            if (lastError != 0 || stat != CTX_STATUS.CTXSTATUS_SUCCESS)
            {
                // Like the other methods, this passes lastError as the HRESULT when it is set, and
                // the native status otherwise. The status also appears in the message text.
                throw new COMException("StackControl.LogoffUser: Failed to log off the user. Error: IsacLogoffSessionKey returned " + stat.ToString(), (lastError == 0 ? (int)stat : lastError));
            }
            Log.BrokerAgent.TraceExit("StackControl.LogoffUser: status {0}", stat);
        }

        /// <summary>
        /// Asks the native side to prepare a session for an incoming connection and returns the
        /// address and ports it chose. Besides the status and last error, a third failure signal
        /// comes back through error_code.
        /// </summary>
        public ProtocolIPPortDetails PrepareForConnection(Obrotro.StackControlCallback.PROTOCOL_TYPE Protocol,
            System.Guid SessionKey,
            bool IsReconnect,
            uint Timeout,
            string ClientIpAddress,
            IP_ADDRESS_TYPE ClientIpAddressType)
        {
            Log.BrokerAgent.TraceEntry("StackControl.PrepareForConnection");

            ProtocolIPPortDetails portDetails = new ProtocolIPPortDetails();

            int error_code = 0;
            // portDetails is passed by reference, and the native side writes the IP address, its
            // type and the ports into it.
            CTX_STATUS stat = IsacPrepareForConnection(IntPtr.Zero, Protocol, SessionKey.ToString(), IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, ref error_code, ref portDetails);
            int lastError = Marshal.GetLastWin32Error();
            // Any one of the three nonzero values counts as failure, even when the status itself
            // reports success.
            if (lastError != 0 || stat != 0 || error_code != 0)
            {
                // The code is chosen in order: lastError, then error_code, then stat. For example,
                // lastError 0, error_code 10 and stat 0 give HRESULT 10. lastError 0, error_code 0
                // and a nonzero stat give (int)stat.
                throw new COMException("StackControl.PrepareForConnection: Failed to process prepare for connection request.", (lastError == 0 ? (error_code == 0 ? (int)stat : error_code) : lastError));
            }
            Log.BrokerAgent.TraceEntry("StackControl.PrepareForConnection: IcaRdpPort: {0}, CgpPort: {1}, SslPort: {2}, Html5Port: {3}, IpAddress: {4}, IpAddressType: {5}",
                portDetails.IcaRdpPort, portDetails.CgpPort, portDetails.SslPort, portDetails.Html5Port, portDetails.IpAddress, portDetails.IpAddressType);
            Log.BrokerAgent.TraceExit("StackControl.PrepareForConnection: status {0}", stat);

            // The returned struct is the one the native call filled. None of its fields are
            // changed here.
            return portDetails;
        }

        /// <summary>
        /// Same as PrepareForConnection, but it also returns the UDP port details and the
        /// HDX-over-UDP value the native side reports.
        /// </summary>
        public ProtocolIPPortDetails PrepareForConnection2(PROTOCOL_TYPE Protocol,
            Guid SessionKey,
            bool IsReconnect,
            uint Timeout,
            string ClientIpAddress,
            IP_ADDRESS_TYPE ClientIpAddressType,
            out ProtocolUdpPortDetails udpPortDetails)
        {
            Log.BrokerAgent.TraceEntry("StackControl.PrepareForConnection2");

            ProtocolIPPortDetails portDetails = new ProtocolIPPortDetails();
            // An out parameter must be assigned before it can be passed by ref, so it is set to a
            // default struct for the native call to overwrite.
            udpPortDetails = new ProtocolUdpPortDetails();

            int error_code = 0;
            // Uses the same three failure signals and the same HRESULT order as
            // PrepareForConnection.
            CTX_STATUS stat = IsacPrepareForConnection2(IntPtr.Zero, Protocol, SessionKey.ToString(), IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, ref error_code, ref portDetails, ref udpPortDetails);
            int lastError = Marshal.GetLastWin32Error();
            if (lastError != 0 || stat != 0 || error_code != 0)
            {
                throw new COMException("StackControl.PrepareForConnection2: Failed to process prepare for connection request.", (lastError == 0 ? (error_code == 0 ? (int)stat : error_code) : lastError));
            }
            Log.BrokerAgent.TraceExit("StackControl.PrepareForConnection2: IcaRdpPort: {0}, CgpPort: {1}, SslPort: {2}, Html5Port: {3}, IpAddress: {4}, IpAddressType: {5}, ",
                 portDetails.IcaRdpPort, portDetails.CgpPort, portDetails.SslPort, portDetails.Html5Port, portDetails.IpAddress, portDetails.IpAddressType);
            Log.BrokerAgent.TraceExit("StackControl.PrepareForConnection2: UdpIcaPort: {0}, UdpCgpPort: {1}, UdpDtlsPort; {2}, UdpHtml5Port: {3}, HdxOverUdp; {4}",
                 udpPortDetails.UdpIcaPort, udpPortDetails.UdpCgpPort, udpPortDetails.UdpDtlsPort, udpPortDetails.UdpHtml5Port, udpPortDetails.HdxOverUdp);
            Log.BrokerAgent.TraceExit("StackControl.PrepareForConnection2: error_code {0}, status {1}", error_code, stat);

            return portDetails;
        }

        /// <summary>
        /// Adds a rendezvous flag output to PrepareForConnection2. The flag comes back through
        /// RendezvousEnabled, and the ports come back as the return value and udpPortDetails.
        /// </summary>
        public ProtocolIPPortDetails PrepareForConnection3(Obrotro.StackControlCallback.PROTOCOL_TYPE Protocol,
                                                           System.Guid SessionKey, 
                                                           bool IsReconnect,
                                                           uint Timeout,
                                                           string ClientIpAddress,
                                                           IP_ADDRESS_TYPE ClientIpAddressType,
                                                           out uint RendezvousEnabled,
                                                           out ProtocolUdpPortDetails udpPortDetails)
        {
            Log.BrokerAgent.TraceEntry("StackControl.PrepareForConnection3");

            ProtocolIPPortDetails portDetails = new ProtocolIPPortDetails();
            udpPortDetails = new ProtocolUdpPortDetails();

            int error_code = 0;
            // Preset to 1 so the out parameter is assigned before it is passed by ref. If the
            // native call leaves it unchanged, the value stays 1.
            RendezvousEnabled = 1;
            CTX_STATUS stat = IsacPrepareForConnection3(IntPtr.Zero, Protocol, SessionKey.ToString(), IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, ref error_code, ref portDetails, ref udpPortDetails, ref RendezvousEnabled);
            int lastError = Marshal.GetLastWin32Error();
            if (lastError != 0 || stat != 0 || error_code != 0)
            {
                throw new COMException("StackControl.PrepareForConnection3: Failed to process prepare for connection request.", (lastError == 0 ? (error_code == 0 ? (int)stat : error_code) : lastError));
            }
            Log.BrokerAgent.TraceExit("StackControl.PrepareForConnection3: IcaRdpPort: {0}, CgpPort: {1}, SslPort: {2}, Html5Port: {3}, IpAddress: {4}, IpAddressType: {5}, ",
                 portDetails.IcaRdpPort, portDetails.CgpPort, portDetails.SslPort, portDetails.Html5Port, portDetails.IpAddress, portDetails.IpAddressType);
            Log.BrokerAgent.TraceExit("StackControl.PrepareForConnection3: UdpIcaPort: {0}, UdpCgpPort: {1}, UdpDtlsPort; {2}, UdpHtml5Port: {3}, HdxOverUdp; {4}",
                 udpPortDetails.UdpIcaPort, udpPortDetails.UdpCgpPort, udpPortDetails.UdpDtlsPort, udpPortDetails.UdpHtml5Port, udpPortDetails.HdxOverUdp);
            // Only the value 2 is logged as enabled. The preset 1, or any other value, is logged
            // as disabled.
            Log.BrokerAgent.TraceExit("StackControl.PrepareForConnection3: Rendezvous model: {0}", (RendezvousEnabled == 2 ? "Enabled" : "Disabled"));
            Log.BrokerAgent.TraceExit("StackControl.PrepareForConnection3: error_code {0}, status {1}", error_code, stat);

            return portDetails;
        }
        
        /// <summary>
        /// Same as PrepareForConnection3, with TransactionId passed through to the native call
        /// unchanged.
        /// </summary>
        public ProtocolIPPortDetails PrepareForConnection4(PROTOCOL_TYPE Protocol,
                                                           Guid SessionKey,
                                                           bool IsReconnect,
                                                           uint Timeout,
                                                           string ClientIpAddress,
                                                           IP_ADDRESS_TYPE ClientIpAddressType,
                                                           string TransactionId,
                                                           out uint RendezvousEnabled,
                                                           out ProtocolUdpPortDetails udpPortDetails)
        {
            Log.BrokerAgent.TraceEntry("StackControl.PrepareForConnection4");

            ProtocolIPPortDetails portDetails = new ProtocolIPPortDetails();
            udpPortDetails = new ProtocolUdpPortDetails();

            int error_code = 0;
            // Preset to 1 for the same reason as in PrepareForConnection3, so an untouched flag is
            // later logged as disabled.
            RendezvousEnabled = 1;
            CTX_STATUS stat = IsacPrepareForConnection4(IntPtr.Zero, Protocol, SessionKey.ToString(), IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, TransactionId, ref error_code, ref portDetails, ref udpPortDetails, ref RendezvousEnabled);
            int lastError = Marshal.GetLastWin32Error();
            if (lastError != 0 || stat != 0 || error_code != 0)
            {
                throw new COMException("StackControl.PrepareForConnection4: Failed to process prepare for connection request.", (lastError == 0 ? (error_code == 0 ? (int)stat : error_code) : lastError));
            }
            Log.BrokerAgent.TraceExit("StackControl.PrepareForConnection4: IcaRdpPort: {0}, CgpPort: {1}, SslPort: {2}, Html5Port: {3}, IpAddress: {4}, IpAddressType: {5}, ",
                 portDetails.IcaRdpPort, portDetails.CgpPort, portDetails.SslPort, portDetails.Html5Port, portDetails.IpAddress, portDetails.IpAddressType);
            Log.BrokerAgent.TraceExit("StackControl.PrepareForConnection4: UdpIcaPort: {0}, UdpCgpPort: {1}, UdpDtlsPort; {2}, UdpHtml5Port: {3}, HdxOverUdp; {4}",
                 udpPortDetails.UdpIcaPort, udpPortDetails.UdpCgpPort, udpPortDetails.UdpDtlsPort, udpPortDetails.UdpHtml5Port, udpPortDetails.HdxOverUdp);
            Log.BrokerAgent.TraceExit("StackControl.PrepareForConnection4: Rendezvous model: {0}", (RendezvousEnabled == 2 ? "Enabled" : "Disabled"));
            Log.BrokerAgent.TraceExit("StackControl.PrepareForConnection4: error_code {0}, status {1}", error_code, stat);

            return portDetails;
        }

        /// <summary>
        /// Passes rendezvous parameters to the native side, which fills rendezvousDetails. The uint
        /// return is always 0, and failure is reported only by an exception.
        /// </summary>
        public uint PrepareRendezvousConnection(int protocol,
                                                string token,
                                                string fqdn,
                                                UInt16 port,
                                                out RendezvousDetails rendezvousDetails)
        {
            // The token is replaced by "***" in the trace while the other inputs are logged as
            // given.
            Log.BrokerAgent.TraceEntry("StackControl.PrepareRendezvousConnection: rendezvousProtocol: {0}  rendezvousToken: {1}  rendezvousFqdn: {2}  rendezvousPort: {3}",
                protocol, "***", fqdn, port);

            rendezvousDetails = new RendezvousDetails();

            int error_code = 0;
            // Fails on a nonzero lastError, stat or error_code, with the same HRESULT order as the
            // PrepareForConnection variants.
            CTX_STATUS stat = IsacRendezvousRequest(IntPtr.Zero, protocol, token, fqdn, port, ref error_code, ref rendezvousDetails);
            int lastError = Marshal.GetLastWin32Error();
            if (lastError != 0 || stat != 0 || error_code != 0)
            {
                throw new COMException("StackControl.PrepareRendezvousConnection: Failed to process prepare for rendezvous connection.", (lastError == 0 ? (error_code == 0 ? (int)stat : error_code) : lastError));
            }
            Log.BrokerAgent.TraceExit("StackControl.PrepareRendezvousConnection: error_code {0}, status {1}", error_code, stat);

            return 0;
        }

        /// <summary>
        /// Same as PrepareRendezvousConnection, but it also passes a transaction id and a version
        /// number to the native request.
        /// </summary>
        public uint PrepareRendezvousConnection2(int protocol,
                                                 string token,
                                                 string fqdn,
                                                 UInt16 port,
                                                 string transaction_id,
                                                 int rendezvousVersion,
                                                 out RendezvousDetails rendezvousDetails)
        {
            // The token is masked here too, while the transaction id and version are logged.
            Log.BrokerAgent.TraceEntry("StackControl.PrepareRendezvousConnection2: rendezvousProtocol: {0}  rendezvousToken: {1}  rendezvousFqdn: {2}  rendezvousPort: {3}, rendezvousTransactionId: {4}, rendezvousVersion: {5}",
                protocol, "***", fqdn, port, transaction_id, rendezvousVersion);

            rendezvousDetails = new RendezvousDetails();

            int error_code = 0;
            CTX_STATUS stat = IsacRendezvousRequest2(IntPtr.Zero, protocol, token, fqdn, port, transaction_id, rendezvousVersion, ref error_code, ref rendezvousDetails);
            int lastError = Marshal.GetLastWin32Error();
            if (lastError != 0 || stat != 0 || error_code != 0)
            {
                throw new COMException("StackControl.PrepareRendezvousConnection2: Failed to process prepare for rendezvous connection.", (lastError == 0 ? (error_code == 0 ? (int)stat : error_code) : lastError));
            }
            Log.BrokerAgent.TraceExit("StackControl.PrepareRendezvousConnection2: error_code {0}, status {1}", error_code, stat);

            // Reached only on success, so callers see 0 or an exception, never another value.
            return 0;
        }

        /// <summary>
        /// Reads the stack capabilities into four out values. Any failure throws instead of
        /// returning them.
        /// </summary>
        public void QueryStackCapabilities(out uint supportedProtocols, out string stackVersion, out uint stackCapabilities, out uint stackMaxCredSecAlg)
        {
            Log.BrokerAgent.TraceEntry("StackControl.QueryStackCapabilities");

            ISAC_STACK_CAPS caps = new ISAC_STACK_CAPS();

            // The native side fills caps in place. stack_version arrives already marshalled as a
            // managed string.
            CTX_STATUS stat = IsacQueryStackCapabilities(IntPtr.Zero, ref caps);
            int lastError = Marshal.GetLastWin32Error();
            if (lastError == 0 && stat == 0)
            {
                // The out values are assigned only in this branch. Every other path throws, so the
                // C# rule that outs must be assigned on return holds.
                supportedProtocols = caps.supported_protocols;
                stackVersion = caps.stack_version;
                stackCapabilities = caps.stack_capabilities;
                stackMaxCredSecAlg = caps.stack_max_cred_sec_alg;
                Log.BrokerAgent.TraceExit("StackControl.QueryStackCapabilities: supportedProtocols: {0}, stackVersion: {1}, stackCapabilities: {2}, stackMaxCredSecAlg: {3}, status: {4}", 
                    supportedProtocols, stackVersion, stackCapabilities, stackMaxCredSecAlg, stat);
            }
            else
            {
                // This one status has its own message and uses the message-only constructor, so no
                // native error code is carried. All other failures carry lastError or stat.
                if (stat == CTX_STATUS.CTXSTATUS_WINSTA_NO_SERVER)
                {
                    throw new COMException("StackControl.QueryStackCapabilities: Failed to Query Stack for capabilities. Error: HDX service is not running");
                }
                else
                {
                    throw new COMException("StackControl.QueryStackCapabilities: Failed to Query Stack for capabilities. Error: Unable to connect to HDX service.", (lastError == 0 ? (int)stat : lastError));
                }
            }
            // Runs only after the success branch, because both failure paths throw.
            Log.BrokerAgent.TraceExit("StackControl.QueryStackCapabilities");
        }

        /// <summary>
        /// Shows a message in the given session. Style and Timeout are passed through unchanged,
        /// and the popup result is only logged, not returned.
        /// </summary>
        public void SendMessageToSession(System.Guid SessionKey, string MessageTitle, string MessageText, uint Style, uint Timeout)
        {
            Log.BrokerAgent.TraceEntry("StackControl.SendMessageToSession");

            // Original windows BA set callback as synchronous call: if (Style.Style & PopupStyle == PopupStyle.Synchronous), not supported yet for Linux.
            bool synchronous_request = false;
            // Preset so the logged result has a value even if the native call does not write it.
            POPUP_RESULT popup_result = POPUP_RESULT.POPUP_RESULT_OK;

            CTX_STATUS stat = IsacMsgToSession(IntPtr.Zero, 
                                               SessionKey.ToString(), 
                                               MessageTitle, 
                                               MessageText, 
                                               Style, 
                                               Timeout, 
                                               synchronous_request,
                                               ref popup_result);
            int lastError = Marshal.GetLastWin32Error();
            if (lastError != 0 || stat != CTX_STATUS.CTXSTATUS_SUCCESS)
            {
                throw new COMException("StackControl.SendMessageToSession: Failed to send message to session.", (lastError == 0 ? (int)stat : lastError));
            }
            Log.BrokerAgent.TraceExit("StackControl.SendMessageToSession: popup_result {0}, status {1}", popup_result, stat);
        }

        public void SetStackFeatures(uint StackFeatures, uint HashCrypMethod)
        {
            Log.BrokerAgent.TraceEntry("StackControl.SetStackFeatures");

            // Both values go to the native side unchanged. No range checks are made here.
            CTX_STATUS stat = IsacSetStackFeatures(IntPtr.Zero, StackFeatures, HashCrypMethod);
            int lastError = Marshal.GetLastWin32Error();
            if (lastError != 0 || stat != CTX_STATUS.CTXSTATUS_SUCCESS)
            {
                throw new COMException("StackControl.SetStackFeatures: Failed to set HDX stack features.", (lastError == 0 ? (int)stat : lastError));
            }
            Log.BrokerAgent.TraceExit("StackControl.SetStackFeatures: status {0}", stat);
        }

        // FMA callback to restart the unloaded VDA
        public void RestartVda()
        {
            Log.BrokerAgent.TraceEntry("StackControl.RestartVda");
            // Takes no input of its own. It fails on a nonzero last error or a non-success status,
            // like the other void methods.
            CTX_STATUS stat = IsacRestartVda(IntPtr.Zero);
            int lastError = Marshal.GetLastWin32Error();
            if (lastError != 0 || stat != CTX_STATUS.CTXSTATUS_SUCCESS)
            {
                throw new COMException("StackControl.RestartVda: Failed to restart the VDA.", (lastError == 0 ? (int)stat : lastError));
            }
            Log.BrokerAgent.TraceExit("StackControl.RestartVda: status {0}", stat);
        }

        // Resets the local network resolver config of the calling thread
        public void ResetThreadNetworkResolverConf()
        {
            Log.BrokerAgent.TraceEntry("StackControl.ResetThreadNetworkResolverConf");
            // This call is not checked for errors: no last error is read and no exception is
            // thrown. The returned int is only written to the trace. Because the reset is per
            // thread, the method must run on the thread whose resolver settings should be reset.
            int result = IsacResetThreadNetworkResolverConf();
            Log.BrokerAgent.TraceExit("StackControl.ResetThreadNetworkResolverConf: result {0}", result);
        }

        #endregion
    }
}
