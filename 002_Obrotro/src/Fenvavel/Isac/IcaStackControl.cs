/*
 * Wraps one COM stack control object and passes the broker agent's session operations to it:
 * capability query, feature setting, connection and rendezvous preparation, cancel, disconnect,
 * logoff, messaging, restart and session enumeration. ConnectToStackControlServer must run first.
 * It creates the object and probes it for the newer interface versions, and most operations throw
 * ComNotInitializedException while m_StackControl is null. Each call uses the newest interface the
 * object implements and traces its result. When StackLogging is enabled, each call also records
 * its arguments and outcome in a finally block. Non-COM failures go through ResetCOMConnection,
 * which in Normal execution mode drops the stack reference and throws; COM exceptions are
 * rethrown, stored or swallowed depending on the method.
 */
namespace Obrotro.Fenvavel.Isac
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using System.Threading;
    using System.Diagnostics;
    using Obrotro.Fenvavel.BrokerAgent;
    using Obrotro.Fenvavel.BrokerAgent.Log;
    using Obrotro.Fenvavel.Protocol.Cbp;
    using System.Net.Sockets;

    using BrokerAgentLog = Obrotro.Fenvavel.BrokerAgent.Log.BrokerAgent;
    using StackReturnValues = Obrotro.Fenvavel.BrokerAgent.IcaStackToAgentReturnCodes;
    using Obrotro.Xaxd.DistributedTracing;
    
    /// <summary>
    /// The four stack fields all refer to the same object, each seen through a different interface.
    /// m_StackControl is the field checked for connection state, while the versioned fields decide
    /// which stack methods are called.
    /// </summary>
    public class IcaStackControl :
        IIcaStackControl
    {
        /// <summary>
        /// Set only when the object also implements the v2 and v3 interfaces, because
        /// ConnectToStackControlServer casts down that chain. It selects PrepareForConnection4 and
        /// PrepareRendezvousConnection2, the calls that carry a trace id.
        /// </summary>
        private IStackControl4 m_StackControl4;
        /// <summary>
        /// Non-null only when the object implements v2 and v3. It is used for PrepareForConnection3
        /// and for the rendezvous call that takes no trace id or rendezvous version.
        /// </summary>
        private IStackControl3 m_StackControl3;
        /// <summary>
        /// Non-null when the object implements v2. Its presence enables the UDP port details and
        /// the HDX-over-UDP mode in PrepareForConnection.
        /// </summary>
        private IStackControl2 m_StackControl2;
        /// <summary>
        /// Base interface, and the field whose null value means not connected. ResetCOMConnection
        /// clears only this field, which makes the guarded methods throw ComNotInitializedException
        /// until ConnectToStackControlServer runs again.
        /// </summary>
        private IStackControl m_StackControl;
        /// <summary>
        /// Definition of property Information Manager
        /// </summary>
        private IInformationManager m_InformationManager;
        /// <summary>
        /// Only this exact value from a v3 or v4 stack makes PrepareForConnection report rendezvous
        /// as Enabled, because the check is an equality test, not a bit test. For example, 0x03
        /// leaves the reply at Disabled.
        /// </summary>
        const uint RendezvousEnabledOnVda = 0x02;

        /// <summary>
        /// Shared by all instances. StartActivity on it can return null when nothing listens, so
        /// the activity chains below use the null-conditional operator and may pass a null
        /// transaction id.
        /// </summary>
        private static readonly ObrotroActivitySource AgentToStackActivitySource = new ObrotroActivitySource(typeof(IcaStackControl));

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="informationManager">Access to the Information Manager</param>
        public IcaStackControl(IInformationManager informationManager)
        {
            // Only stores the manager. No stack object is created here, so
            // ConnectToStackControlServer is still required before any stack call.
            BrokerAgentLog.TraceEntry("IcaStackControl constructor");

            // Save the reference to the information manager
            m_InformationManager = informationManager;

            BrokerAgentLog.TraceExit("IcaStackControl constructor");
        }
        /// <summary>
        /// Leaves m_InformationManager null. Initialize must supply it before any failure reaches
        /// ResetCOMConnection, which reads its execution mode, and before SetStackFeatures can
        /// trace a real IP list.
        /// </summary>
        public IcaStackControl()
        {
            BrokerAgentLog.TraceEntry("IcaStackControl constructor");

            BrokerAgentLog.TraceExit("IcaStackControl constructor");
        }

        /// <summary>
        /// Replaces any manager given earlier and does not touch the stack fields, so it can run
        /// before or after ConnectToStackControlServer.
        /// </summary>
        public void Initialize(IInformationManager informationManager)
        {
            m_InformationManager = informationManager;
        }
        /// <summary>
        /// Connect and instantiate the stack control server
        /// </summary>
        public void ConnectToStackControlServer()
        {
            BrokerAgentLog.TraceEntry("IcaStackControl.ConnectToStackControlServer");

            // Each call creates a new object and overwrites all four fields, so calling this again
            // also reconnects after ResetCOMConnection has cleared the base reference.
            m_StackControl = new StackControl();

            // Each cast uses as and starts from the previous result, so a missing level nulls
            // every level above it. For example, an object with v3 but not v2 ends with only
            // m_StackControl set.
            m_StackControl2 = m_StackControl as IStackControl2;
            m_StackControl3 = m_StackControl2 as IStackControl3;
            m_StackControl4 = m_StackControl3 as IStackControl4;

            // Used only for the trace below. It names the highest of v3 and v2 that is present,
            // falling back to the base interface.
            string stackControlVersion = "IStackControl";
            if (m_StackControl3 != null)
            {
                stackControlVersion = "IStackControl3 for Rendezvous Protocol, IStackControl2 for Hdx-Over-Udp, IStackControl";
            }
            else if (m_StackControl2 != null)
            {
                stackControlVersion = "IStackControl2 for Hdx-Over-Udp, IStackControl";
            }

            BrokerAgentLog.TraceExit("IcaStackControl.ConnectToStackControlServer - successfully instantiated StackControl using {0}", stackControlVersion);
        }

        /// <summary>
        /// Query the stack for its capabilities: version and protocols supported
        /// </summary>
        /// <returns>StackCapabilities containing stack capabilities</returns>
        public StackCapabilities QueryStackCapabilities()
        {
            BrokerAgentLog.TraceEntry("IcaStackControl.QueryStackCapabilities");

            // Starts zeroed so the caller still receives a value when a non-COM failure is
            // absorbed outside Normal mode. The finally block also has fields to log in that case.
            StackCapabilities stackCapabilities =
                new StackCapabilities(0, string.Empty, StackCapabilityValues.None, 0);

            bool success = false;

            try
            {
                if (m_StackControl != null)
                {
                    try
                    {
                        uint stackSupportedProtocols;
                        string stackVersion;
                        uint stackCapabilityFlags;
                        uint stackMaxCredentialSecurityAlgorithm;

                        // All four values come back as out parameters. The flags uint is cast
                        // straight to StackCapabilityValues, so bits with no named member are kept
                        // in the enum value.
                        m_StackControl.QueryStackCapabilities(out stackSupportedProtocols,
                            out stackVersion,
                            out stackCapabilityFlags, 
                            out stackMaxCredentialSecurityAlgorithm);

                        BrokerAgentLog.TraceInformation("IcaStackControl.QueryStackCapabilities: " +
                            "SuportedProtocols {0}, StackVersion {1}, StackCapabilities {2}, StackMaxCredSecAlg {3}",
                            stackSupportedProtocols, stackVersion, stackCapabilityFlags, stackMaxCredentialSecurityAlgorithm);

                        stackCapabilities.SupportedProtocols = stackSupportedProtocols;
                        stackCapabilities.StackVersion = stackVersion;
                        stackCapabilities.ActualStackCapabilities = (StackCapabilityValues)stackCapabilityFlags;
                        stackCapabilities.StackMaxCredentialSecurityAlgorithm = stackMaxCredentialSecurityAlgorithm;

                        success = true;
                    }
                    catch (COMException e)
                    {
                        // COM errors go back to the caller unchanged, and the stack reference is
                        // kept, so a later call reuses the same object.
                        BrokerAgentLog.TraceError("IcaStackControl.QueryStackCapabilities: COM exception received {0} - {1}", e.ErrorCode, e);
                        throw;
                    }
                    catch (Exception e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.QueryStackCapabilities: Exception received {0}", e);
                        // In Normal mode ResetCOMConnection throws. In other modes execution falls
                        // through, and the zeroed capabilities are returned with success false.
                        ResetCOMConnection();
                    }
                }
                else
                {
                    throw new ComNotInitializedException("m_StackControl");
                }
            }
            finally
            {
                // Runs on every exit, including the throws above, so a failed call is still logged
                // with success false. The connected flag is read after any reset, so it shows
                // false once ResetCOMConnection has cleared the reference.
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogQueryStackCapabilities(stackCapabilities.SupportedProtocols, stackCapabilities.StackVersion,
                        stackCapabilities.ActualStackCapabilities.ToString(),
                        stackCapabilities.StackMaxCredentialSecurityAlgorithm, m_StackControl != null, success);
                }
            }

            BrokerAgentLog.TraceExit("IcaStackControl.QueryStackCapabilities");
            return stackCapabilities;
        }

        /// <summary>
        /// Tell the ICA Stack about the feature list
        /// </summary>

        /// <param name="stackFeatures">List of features supported by the Broker</param>
        public void SetStackFeatures(uint stackFeatures, uint selectedCredentialSecurityAlgorithm)
        {
            // COM errors are rethrown after tracing, while other errors go to ResetCOMConnection.
            // Every path, including the not-connected case, writes one AoTracing line with the VDA
            // IP list or placeholder text.
            BrokerAgentLog.TraceEntry("IcaStackControl.SetStackFeatures");

            bool success = false;

            try
            {
                if (m_StackControl != null)
                {
                    try
                    {
                        // Both values are passed to the stack as given, with no range or bitmap
                        // checks here.
                        m_StackControl.SetStackFeatures(stackFeatures, selectedCredentialSecurityAlgorithm);

                        success = true;

                        // The IP list or the placeholder text is chosen at each trace, since the
                        // manager or its list may be null at this point.
                        AoTracing.AoTraceInfo("BROKER AGENT -> HDX STACK Set Stack Features Success: VDA IP: {0}, Crypto Hash Method ID {1}, Feature bitmap {2}",
                            ((m_InformationManager != null && m_InformationManager.ComputerIPAddressList != null) ? m_InformationManager.ComputerIPAddressList : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERIPADDRESSLIST"),
                            selectedCredentialSecurityAlgorithm, stackFeatures);
                    }
                    catch (COMException e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.SetStackFeatures: COM exception received {0} - {1}", e.ErrorCode, e);

                        AoTracing.AoTraceFailure("BROKER AGENT -> HDX STACK Set Stack Features Fail: VDA IP: {0}, Error: {1}",
                            ((m_InformationManager != null && m_InformationManager.ComputerIPAddressList != null) ? m_InformationManager.ComputerIPAddressList : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERIPADDRESSLIST"),
                            e.GetType());

                        // Rethrown after the failure trace. The generic path below instead hands
                        // over to ResetCOMConnection.
                        throw;
                    }
                    catch (Exception e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.SetStackFeatures: Exception received {0}", e);

                        AoTracing.AoTraceFailure("BROKER AGENT -> HDX STACK Set Stack Features Fail: VDA IP: {0}, Error: {1}",
                         ((m_InformationManager != null && m_InformationManager.ComputerIPAddressList != null) ? m_InformationManager.ComputerIPAddressList : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERIPADDRESSLIST"),
                         e.GetType());

                        ResetCOMConnection();
                    }
                }
                else
                {
                    // The failure is traced before the throw, so the not-connected case appears in
                    // AoTracing as well as in the finally log.
                    AoTracing.AoTraceFailure("BROKER AGENT -> HDX STACK Set Stack Features Fail: VDA IP: {0}, Error: {1}",
                     ((m_InformationManager != null && m_InformationManager.ComputerIPAddressList != null) ? m_InformationManager.ComputerIPAddressList : "NULL_INFORMATIONMANAGER OR NULL_COMPUTERIPADDRESSLIST"), "Com Not Initialized Exception:m_StackControl");
                    throw new ComNotInitializedException("m_StackControl");
                }
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogSetStackCapabilities(stackFeatures, selectedCredentialSecurityAlgorithm, m_StackControl != null, success);
                }
            }

            BrokerAgentLog.TraceExit("IcaStackControl.SetStackFeatures");
        }

        /// <summary>
        /// Prepares a VDA communication channel and returns connection info with a list of ports
        /// </summary>
        /// <param name="selectedProtocol">Protocol for connection</param>
        /// <param name="sessionKey">Session Key</param>
        /// <param name="timeout">Timeout</param>
        /// <param name="isReconnect">Is connection a reconnect</param>
        /// <param name="launchRefHash">SHA256 hash of ICA file</param>
        /// <param name="ticketHash">SHA256 hash of Ticket</param>
        /// <param name="browserName"> Name of Browser Receiver passed on to Stack </param>
        /// <returns>List of VDA and port numbers to connect to</returns>
        public PrepareForConnectionReply PrepareForConnection(AgentProtocol selectedProtocol,
                                                              Guid sessionKey,
                                                              TimeSpan timeout,
                                                              bool isReconnect,
                                                              byte[] launchRefHash,
                                                              byte[] ticketHash,
                                                              string browserName)
        {
            BrokerAgentLog.TraceEntry("IcaStackControl.PrepareForConnection({0}): Enter(IsReconnect={1}, Protocol={2})", sessionKey, isReconnect, selectedProtocol);

            // These defaults are the reply on paths that return without a stack answer: S_OK, no
            // port entries, TCP only and rendezvous Unknown. Only a COMException changes
            // ConnectionResults.
            PrepareForConnectionReply result = new PrepareForConnectionReply();
            result.ConnectionResults = (int)StackReturnValues.S_OK;
            result.ProtocolIPPortDetails = new List<ProtocolIPPortDetails2>();
            result.HdxOverUdp = Obrotro.Fenvavel.BrokerAgent.HdxOverUdp.UseTcp;
            result.RendezvousVdaSupport = RendezvousSupport.Unknown;
            bool success = false;

            // Assigned in both switch branches before it is used, so it needs no initial value.
            Obrotro.StackControlCallback.PROTOCOL_TYPE protocolType;

            try
            {
            // The activity is disposed when this block ends, before the finally below logs. Its
            // tags record the session key, protocol and reconnect flag.
            using (var stackActivity = AgentToStackActivitySource
               .StartActivity("AgentToStack.PrepareForConnection", ActivityKind.Client)?
               .SetTag("sessionKey", sessionKey)
               .SetTag("selectedProtocol", selectedProtocol)
               .SetTag("isReconnect", isReconnect))
            {
                BrokerAgentLog.TraceInformation("IcaStackControl.PrepareForConnection({0}): TransactionID {1}, stackActivity {2}", sessionKey, stackActivity?.TransactionId(), stackActivity);

                if (m_StackControl != null)
                {
                    // Only AgentProtocol.Udp maps to the EDT UDP type, and every other value is
                    // sent to the stack as ICA.
                    switch (selectedProtocol)
                    {
                        case AgentProtocol.Udp:
                            protocolType = Obrotro.StackControlCallback.PROTOCOL_TYPE.PROTOCOL_TYPE_EDT_UDP;
                            break;

                        default:
                            protocolType = Obrotro.StackControlCallback.PROTOCOL_TYPE.PROTOCOL_TYPE_ICA;
                            break;
                    }

                    try
                    {
                        // v3 and v4 are only set when v2 is, so this test amounts to checking
                        // m_StackControl2. The chain below tries the newest interface first.
                        if (m_StackControl2 != null || m_StackControl3 != null || m_StackControl4 != null)
                        {
                            // StackControl is v2 or above, determine the type of protocol network connection to use
                            ProtocolUdpPortDetails hdxOverUdp;
                            ProtocolIPPortDetails resultsDetails;

                            // Prepare the results data
                            uint RendezvousEnabled = 0;
                            // The timeout is sent in whole milliseconds cast to uint, so a
                            // fraction is dropped: a 2.5007 s timeout becomes 2500. Each version
                            // receives an empty string and an unknown address type for the same
                            // two parameters.
                            if (m_StackControl4 != null)
                            {
                                // Optionally send a W3C activity-id; null is treated the same as not sending it
                                resultsDetails = m_StackControl4.PrepareForConnection4(protocolType, sessionKey, isReconnect, (uint)timeout.TotalMilliseconds, String.Empty,
                             Obrotro.StackControlCallback.IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_UNKNOWN, stackActivity?.TransactionId(), out RendezvousEnabled, out hdxOverUdp);
                            }
                            else if (m_StackControl3 != null)
                            {
                                // Same arguments as v4 but without the trace id. It still fills
                                // RendezvousEnabled, so the Enabled check below applies.
                                resultsDetails = m_StackControl3.PrepareForConnection3(protocolType, sessionKey, isReconnect, (uint)timeout.TotalMilliseconds, String.Empty,
                             Obrotro.StackControlCallback.IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_UNKNOWN, out RendezvousEnabled, out hdxOverUdp);
                            }
                            else
                            {
                                // v2 returns no rendezvous value, so RendezvousEnabled stays 0 and
                                // the VDA is still reported as Disabled.
                                resultsDetails = m_StackControl2.PrepareForConnection2(protocolType, sessionKey, isReconnect, (uint)timeout.TotalMilliseconds, String.Empty,
                                                                                                                Obrotro.StackControlCallback.IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_UNKNOWN, out hdxOverUdp);
                            }

                            // Every v2-or-newer stack supports rendezvous, so it is reported as at
                            // least Disabled (supported, not enabled). It becomes Enabled only on
                            // an exact 0x02.
                            result.RendezvousVdaSupport = RendezvousSupport.Disabled;
                            // Logged before the comparison, so the raw value is visible even when
                            // it is neither 0 nor the enabled value.
                            BrokerAgentLog.TraceInformation("AgentToStack.PrepareForConnection  RendezvousEnabled uint received from ICA stack = {0}", RendezvousEnabled);
                            if (RendezvousEnabled == RendezvousEnabledOnVda) // To ensure compatibility with older versions
                            {
                                result.RendezvousVdaSupport = RendezvousSupport.Enabled;
                            }
                            // The address type is converted once and shared by all eight entries,
                            // because the stack reports a single address for every port.
                            var resultsIpAddressType = Stack2Agent.StackIpAddressTypeToAgentIpAddressType(resultsDetails.IpAddressType);
                            // Eight entries are added in a fixed order: ICA, SSL, CGP, HTML5, UDP
                            // ICA, DTLS, UDP CGP, UDP HTML5. A port reported as zero still takes
                            // its slot, with no address and no ports, so the positions stay fixed.
                            result.ProtocolIPPortDetails.Add(CreatePortDetails2((uint)resultsDetails.IcaRdpPort, resultsDetails.IpAddress, resultsIpAddressType));
                            result.ProtocolIPPortDetails.Add(CreatePortDetails2((uint)resultsDetails.SslPort, resultsDetails.IpAddress, resultsIpAddressType));
                            result.ProtocolIPPortDetails.Add(CreatePortDetails2((uint)resultsDetails.CgpPort, resultsDetails.IpAddress, resultsIpAddressType));
                            result.ProtocolIPPortDetails.Add(CreatePortDetails2((uint)resultsDetails.Html5Port, resultsDetails.IpAddress, resultsIpAddressType));
                            result.ProtocolIPPortDetails.Add(CreatePortDetails2((uint)hdxOverUdp.UdpIcaPort, resultsDetails.IpAddress, resultsIpAddressType));
                            result.ProtocolIPPortDetails.Add(CreatePortDetails2((uint)hdxOverUdp.UdpDtlsPort, resultsDetails.IpAddress, resultsIpAddressType));
                            result.ProtocolIPPortDetails.Add(CreatePortDetails2((uint)hdxOverUdp.UdpCgpPort, resultsDetails.IpAddress, resultsIpAddressType));
                            result.ProtocolIPPortDetails.Add(CreatePortDetails2((uint)hdxOverUdp.UdpHtml5Port, resultsDetails.IpAddress, resultsIpAddressType));
                            // Any value other than the two UDP modes, including unrecognised ones,
                            // is reported as UseTcp.
                            switch (hdxOverUdp.HdxOverUdp)
                            {
                                case StackControlService.HDX_OVER_UDP.UDP_WITH_FALLBACK_TO_TCP:
                                    result.HdxOverUdp = Obrotro.Fenvavel.BrokerAgent.HdxOverUdp.UdpWithFallbackToTcp;
                                    break;
                                case StackControlService.HDX_OVER_UDP.USE_UDP:
                                    result.HdxOverUdp = Obrotro.Fenvavel.BrokerAgent.HdxOverUdp.UseUdp;
                                    break;
                                case StackControlService.HDX_OVER_UDP.USE_TCP:
                                default:
                                    result.HdxOverUdp = Obrotro.Fenvavel.BrokerAgent.HdxOverUdp.UseTcp;
                                    break;
                            }

                            // Everything went okay
                            success = true;

                            BrokerAgentLog.TraceInformation("IcaStackControl.PrepareForConnection({0}): PORTS ICA {1}, SSL {2}, CGP {3}, HTML5 {4}, UDP ICA {5}, UDP DTS {6}, UDP CGP {7}, UDP HTML5 {8}, Hdx Over Udp {9} ",
                                sessionKey,
                                resultsDetails.IcaRdpPort,
                                resultsDetails.SslPort,
                                resultsDetails.CgpPort,
                                resultsDetails.Html5Port,
                                hdxOverUdp.UdpIcaPort,
                                hdxOverUdp.UdpDtlsPort,
                                hdxOverUdp.UdpCgpPort,
                                hdxOverUdp.UdpHtml5Port,
                                hdxOverUdp.HdxOverUdp
                            );
                        }
                        else
                        {
                            // A v1 stack yields only the four TCP entries, and HdxOverUdp stays
                            // UseTcp.
                            var resultsDetails = m_StackControl.PrepareForConnection(protocolType, sessionKey, isReconnect, (uint)timeout.TotalMilliseconds, String.Empty, Obrotro.StackControlCallback.IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_UNKNOWN);

                            // Convert the return results to FENVAVEL results
                            result.ProtocolIPPortDetails.Add(CreatePortDetails2((uint)resultsDetails.IcaRdpPort, resultsDetails.IpAddress, Stack2Agent.StackIpAddressTypeToAgentIpAddressType(resultsDetails.IpAddressType)));
                            // Each v1 entry converts the address type again. The result matches
                            // the first entry because the input is the same, and the list ends
                            // with four entries.
                            result.ProtocolIPPortDetails.Add(CreatePortDetails2((uint)resultsDetails.SslPort, resultsDetails.IpAddress, Stack2Agent.StackIpAddressTypeToAgentIpAddressType(resultsDetails.IpAddressType)));
                            result.ProtocolIPPortDetails.Add(CreatePortDetails2((uint)resultsDetails.CgpPort, resultsDetails.IpAddress, Stack2Agent.StackIpAddressTypeToAgentIpAddressType(resultsDetails.IpAddressType)));
                            result.ProtocolIPPortDetails.Add(CreatePortDetails2((uint)resultsDetails.Html5Port, resultsDetails.IpAddress, Stack2Agent.StackIpAddressTypeToAgentIpAddressType(resultsDetails.IpAddressType)));

                            // Everything went okay
                            success = true;

                            BrokerAgentLog.TraceInformation("IcaStackControl.PrepareForConnection({0}): PORTS ICA {1}, SSL {2}, CGP {3}, HTML5 {4} ",
                                sessionKey,
                                resultsDetails.IcaRdpPort, resultsDetails.SslPort, resultsDetails.CgpPort, resultsDetails.Html5Port);
                        }
                    }

                   catch (COMException e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.PrepareForConnection({0}): COM exception received {1} - {2}", sessionKey, e.ErrorCode, e);

                        // The HRESULT becomes ConnectionResults and the method returns normally,
                        // so callers must read this field rather than catch. If the stack call
                        // itself failed, the port list is empty.
                        result.ConnectionResults = e.ErrorCode;
                    }
                    catch (Exception e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.PrepareForConnection({0}): Exception: {1}", sessionKey, e);

                        // Outside Normal mode the reset returns. The reply then goes back with
                        // S_OK in ConnectionResults and any entries added before the failure,
                        // while the log records success false.
                        ResetCOMConnection();
                    }
                }
                else
                {
                    // Thrown inside the outer try, so the finally still traces the exit and logs
                    // the empty reply.
                    throw new ComNotInitializedException("m_StackControl");
                }

            }
            }
            finally
            {
                // Runs even when an exception leaves the method, so each call traces its exit with
                // the final ConnectionResults value.
                BrokerAgentLog.TraceExit("IcaStackControl.PrepareForConnection({0}): Exit(Success:{1}, connectionResults:{2})", sessionKey, success, result.ConnectionResults);

                if (StackLogging.IsEnabled)
                {
                    // Builds one group per entry in the form [address,type,ports];. An entry with
                    // port 0 logs as [,type,]; and an empty list leaves the string empty.
                    var ports = result.ProtocolIPPortDetails.Aggregate("", (current, detail) => current + ("[" + detail.IpAddress + "," + detail.IpAddressTypeValue.ToString() + "," + string.Join(",", detail.Ports) + "];"));

                    // launchRefHash, ticketHash and browserName reach only this log; none of them
                    // is sent to the stack here.
                    StackLogging.LogPrepareForConnection(selectedProtocol.ToString(), sessionKey, timeout, isReconnect, ports, launchRefHash, ticketHash, browserName, result.ConnectionResults, m_StackControl != null, success);
                }
            }

            return result;
        }

        public PrepareForRendezvousReply PrepareRendezvousConnection(int protocol, string token, string fqdn, int port, int rendezvousVersion)
        {
            // Read before the new activity starts, so v4 receives the caller's ambient transaction
            // id, not the child activity's. It is null when there is no current activity.
            var traceId = Activity.Current?.TransactionId();

            BrokerAgentLog.TraceEntry("IcaStackControl.PrepareRendezvousConnection: Protocol: {0} FQDN: {1} Port: {2} RendezvousVersion {3}",
                protocol, fqdn, port, rendezvousVersion);

            // This method does not check m_StackControl. It goes straight to the v4 or v3 field,
            // and returns a failed reply when neither is set.
            using (var stackActivity = AgentToStackActivitySource
               .StartActivity("IcaStackControl.PrepareRendezvousConnection", ActivityKind.Client)?
               .SetTag("protocol", protocol)
               .SetTag("fqdn", fqdn)
               .SetTag("port", port)
               .SetTag("rendezvousVersion", rendezvousVersion))
            {
                try
                {
                    RendezvousDetails details;

                    // The port is cast to ushort in the default unchecked context, which keeps
                    // only the low 16 bits. A port of 65536 becomes 0, while 0 to 65535 pass
                    // unchanged.
                    if (m_StackControl4 != null)
                    {
                        // Prepare for a Rendezvous Connection via PrepareRendezvousConnection2
                        m_StackControl4.PrepareRendezvousConnection2(protocol, token, fqdn, (ushort)port, traceId, rendezvousVersion, out details);

                        // A status of 0 maps to S_OK, and every other status collapses to 1, so
                        // the specific stack status is not returned to the caller.
                        var result = new PrepareForRendezvousReply
                        {
                            Result = details.Status == 0 ? (int)StackReturnValues.S_OK : 1
                        };

                        BrokerAgentLog.TraceExit("IcaStackControl.PrepareRendezvousConnection: result: {0}", result.Result == (int)StackReturnValues.S_OK ? "Success" : "Failed");

                        return result;
                    }

                    // Reached only when v4 is absent. The v3 call takes no trace id or rendezvous
                    // version, so those two values are not passed on.
                    if (m_StackControl3 != null)
                    {
                        // Prepare for a Rendezvous Connection via PrepareRendezvousConnection
                        m_StackControl3.PrepareRendezvousConnection(protocol, token, fqdn, (ushort)port, out details);

                        var result = new PrepareForRendezvousReply
                        {
                            Result = details.Status == 0 ? (int)StackReturnValues.S_OK : 1
                        };

                        BrokerAgentLog.TraceExit("IcaStackControl.PrepareRendezvousConnection: result: {0}", result.Result == (int)StackReturnValues.S_OK ? "Success" : "Failed");

                        return result;
                    }
                    else
                    {
                        // Without v3 or v4 the reply is a plain failure of 1, returned without
                        // calling the stack and without an exit trace.
                        var result = new PrepareForRendezvousReply
                        {
                            Result = 1
                        };

                        return result;
                    }
                }
                catch (COMException e)
                {
                    BrokerAgentLog.TraceError("IcaStackControl.PrepareRendezvousConnection COM exception received {0} - {1} Protocol: {2} FQDN: {3} Port: {4}", e.ErrorCode, e, protocol, fqdn, port);
                    // COM errors are rethrown after the protocol, FQDN and port are traced, and
                    // the stack reference is left in place.
                    throw;
                }
                catch (Exception e)
                {
                    BrokerAgentLog.TraceError("IcaStackControl.PrepareRendezvousConnection(Exception: {0}", e);
                    BrokerAgentLog.TraceError("IcaStackControl.PrepareRendezvousConnection Exception: {0} Protocol: {1} FQDN: {2} Port: {3}", e, protocol, fqdn, port);
                    // In Normal mode ResetCOMConnection throws its own exception, so the rethrow
                    // below is reached only in other modes, where the original exception
                    // propagates.
                    ResetCOMConnection();
                    throw;
                }
            }
        }
        /// <summary>
        /// Constructs and initializes a new ProtocolIpPortDetails object
        /// </summary>
        private static ProtocolIPPortDetails2 CreatePortDetails2(uint portNumber, string ipAddress,
                                                                IpAddressType ipAddressType)
        {
            // A port of 0 means the stack offers nothing there, so the entry gets an empty address
            // and a zero-length port array. For example, (1000, addr, type) gives Ports [1000]
            // with addr, while (0, addr, type) gives Ports [] and an empty address; the type is
            // copied in both cases.
            var ipPortDetails = new ProtocolIPPortDetails2();
            ipPortDetails.IpAddress = portNumber > 0 ? ipAddress : String.Empty;
            ipPortDetails.IpAddressTypeValue = ipAddressType;
            ipPortDetails.Ports = portNumber > 0 ? new int[] { (int)portNumber } : new int[0];
            return ipPortDetails;
        }

        /// <summary>
        /// Cancels the PrepareForConnection call, and all associated rings, if it is in progress
        /// </summary>
        /// <param name="sessionKey"></param>
        public void CancelPrepareForConnection(Guid sessionKey)
        {
            // A COMException is traced and swallowed here, so the caller sees no error and only
            // the finally log shows success false. Other errors still go through
            // ResetCOMConnection.
            bool success = false;

            try
            {
                if (m_StackControl != null)
                {
                    try
                    {
                        m_StackControl.CancelPrepareForConnection(sessionKey);
                        success = true;
                    }
                    catch (COMException e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.CancelPrepareForConnection: COM exception received {0} - {1}",
                            e.ErrorCode, e);
                    }
                    catch (Exception e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.CancelPrepareForConnection: Exception received {0}", e);
                        ResetCOMConnection();
                    }
                }
                else
                {
                    throw new ComNotInitializedException("m_StackControl");
                }
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogCancelPrepareForConnection(sessionKey, m_StackControl != null, success);
                }
            }
        }

        /// <summary>
        /// Notifies the ICA stack to drop all connections and close all ports for this
        /// particular client session.
        /// </summary>
        /// <param name="sessionKey">Session Key</param>
        public void Disconnect(Guid sessionKey)
        {
            // Same handling as the cancel call: COM errors are traced and swallowed, and other
            // errors reset the connection, which throws in Normal mode.
            bool success = false;

            try
            {
                if (m_StackControl != null)
                {
                    try
                    {
                        m_StackControl.Disconnect(sessionKey);
                        success = true;
                    }
                    catch (COMException e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.Disconnect: COM exception received {0} - {1}",
                            e.ErrorCode, e);
                    }
                    catch (Exception e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.Disconnect: Exception received {0}", e);
                        ResetCOMConnection();
                    }
                }
                else
                {
                    throw new ComNotInitializedException("m_StackControl");
                }
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogDisconnect(sessionKey, m_StackControl != null, success);
                }
            }

        }
        /// <summary>
        /// Log off user for the session
        /// </summary>
        /// <param name="sessionKey">Session Key</param>
        public void Logoff(Guid sessionKey)
        {
            // Calls the stack's LogoffUser with the session key. Failure handling matches
            // Disconnect, so a COM error never reaches the caller.
            bool success = false;

            try
            {
                if (m_StackControl != null)
                {
                    try
                    {
                        m_StackControl.LogoffUser(sessionKey);
                        success = true;
                    }
                    catch (COMException e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.Logoff: COM exception received {0} - {1}", e.ErrorCode, e);
                    }
                    catch (Exception e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.Logoff: Exception received {0}", e);
                        ResetCOMConnection();
                    }
                }
                else
                {
                    throw new ComNotInitializedException("m_StackControl");
                }
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogLogoff(sessionKey, m_StackControl != null, success);
                }
            }
        }

        /// <summary>
        /// Starts the recording for the session
        /// </summary>
        /// <param name="sessionKey">Session Key</param>
        /// <param name="notifyUser">Whether to notify the user</param>
        public void StartRecording(
            Guid sessionKey,
            bool notifyUser)
        {
        }

        /// <summary>
        /// Stops the recording for the session
        /// </summary>
        /// <param name="sessionKey">Session Key</param>
        public void StopRecording(
            Guid sessionKey)
        {
            
        }

        /// <summary>
        /// Gets the recording status
        /// </summary>
        /// <param name="sessionKey">Session Key</param>
        public void GetRecordingStatus(
            Guid sessionKey,
            out bool isRecording)
        {
            isRecording = false;

            BrokerAgentLog.TraceExit("IcaStackControl.GetRecordingStatus: exit: isRecording {0}", isRecording);
        }
    
        /// <summary>
        /// Sends message to the specified session
        /// </summary>
        /// <param name="sessionKey">The session key</param>
        /// <param name="title">Text string that is displayed on the title bar of a message box</param>
        /// <param name="message">The actual message text</param>
        /// <param name="messageBoxStyle">Type of message box icons and buttons</param>
        /// <param name="timeout">The timeout in seconds</param>
        public void SendMessage(
            Guid sessionKey,
            string title,
            string message,
            uint messageBoxStyle,
            int timeout)
        {
            // Unlike Disconnect and Logoff, this method rethrows COM errors to the caller after
            // tracing them.
            bool success = false;

            try
            {
                if (m_StackControl != null)
                {
                    try
                    {
                        // The timeout is cast from int to uint unchecked, so a negative value such
                        // as -1 arrives as 4294967295. Zero and positive values pass unchanged.
                        m_StackControl.SendMessageToSession(sessionKey,
                            title,
                            message,
                            messageBoxStyle,
                            (uint)timeout);

                        success = true;
                    }
                    catch (COMException e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.SendMessage: COM exception received {0} - {1}", e.ErrorCode, e);
                        throw;
                    }
                    catch (Exception e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.SendMessage: Exception received {0}", e);
                        ResetCOMConnection();
                    }
                }
                else
                {
                    throw new ComNotInitializedException("m_StackControl");
                }
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogSendMessage(sessionKey, title, message, messageBoxStyle, timeout, m_StackControl != null, success);
                }
            }
        }
        /// <summary>
        /// Power off or reboot the VDA
        /// </summary>
        public void RestartVda()
        {
            // Takes no session key, so the stack call is not tied to a session. COM errors are
            // traced and swallowed, and the finally log records the outcome.
            bool success = false;

            try
            {
                if (m_StackControl != null)
                {
                    try
                    {
                        m_StackControl.RestartVda();
                        success = true;
                    }
                    catch (COMException e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.RestartVda: COM exception received {0} - {1}", e.ErrorCode, e);
                    }
                    catch (Exception e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.RestartVda: Exception received {0}", e);
                        ResetCOMConnection();
                    }
                }
                else
                {
                    throw new ComNotInitializedException("m_StackControl");
                }
            }

            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogReboot(m_StackControl != null, success);
                }
            }
        }

        /// <summary>
        /// Gets the session keys for all the ICA sessions.
        /// </summary>
        /// <returns></returns>
        public IList<Guid> EnumerateSessionKeys()
        {
            // Created before the try so the finally can log whatever was collected, even after a
            // failure that is not rethrown.
            var sessionKeyList = new List<Guid>();

            bool success = false;

            try
            {
                if (m_StackControl != null)
                {
                    try
                    {
                        string[] sessionKeyStrings = null;
                        sessionKeyStrings = m_StackControl.EnumerateSessionKeys();
                        // A null array from the stack gives an empty list rather than an error.
                        if (sessionKeyStrings != null)
                        {
                            // Each string is parsed with the Guid constructor, which throws
                            // FormatException for text that is not a GUID. That exception lands in
                            // the generic catch and therefore in ResetCOMConnection.
                            sessionKeyList.AddRange(sessionKeyStrings.Select(sessionKeyString => new Guid(sessionKeyString)));
                        }
                        success = true;
                    }
                    catch (COMException e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.EnumerateSessionKeys: COM exception received {0} - {1}", e.ErrorCode, e);
                        throw;
                    }
                    catch (Exception e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.EnumerateSessionKeys: Exception received {0}", e);
                        ResetCOMConnection();
                    }
                }
                else
                {
                    throw new ComNotInitializedException("m_StackControl");
                }
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    // Logs the keys joined with commas; an empty list logs an empty string.
                    StackLogging.LogEnumerateSessionKeys(string.Join(",", sessionKeyList.Select(o => o.ToString()).ToArray()), m_StackControl != null, success);
                }
            }

            return sessionKeyList;
        }

        public IList<string> EnumerateSessionsIdleTime()
        {
            // Returns one string per session whose idle value is non-zero, built from the
            // dictionary the stack returns.
            var sessionIdleTimeInfoList = new List<string>();
            bool success = false;
            try
            {
                if (m_StackControl != null)
                {
                    try
                    {
                        IDictionary<string, ulong> sessionIdleTime = null;
                        sessionIdleTime = m_StackControl.EnumerateSessionsIdleTime();
                        if (sessionIdleTime != null)
                        {
                            // Zero values are dropped and the rest are formatted as key#value. For
                            // example, entries {A: 0, B: 300} yield only B#300, in the
                            // dictionary's enumeration order.
                            sessionIdleTimeInfoList.AddRange(from pair in (sessionIdleTime.Where(pair => pair.Value != 0))
                                                              select string.Format("{0}#{1}", pair.Key, pair.Value));
                        }
                        success = true;
                    }
                    catch (COMException e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.EnumerateSessionsIdleTime: COM exception received {0} - {1}", e.ErrorCode, e);
                        throw;
                    }
                    catch (Exception e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.EnumerateSessionsIdleTime: Exception received {0}", e);
                        ResetCOMConnection();
                    }
                }
                else
                {
                    throw new ComNotInitializedException("m_StackControl");
                }
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogEnumerateSessionKeys(string.Join(",", sessionIdleTimeInfoList.Select(o => o.ToString()).ToArray()), m_StackControl != null, success);
                }
            }

            return sessionIdleTimeInfoList;
        }
        /// <summary>
        /// Gets the client IP address and port for a specified session
        /// </summary>
        /// <param name="sessionKey">Session Key</param>
        /// <returns>Client IP address and port</returns>
        public UserInfo GetUserInfo(Guid sessionKey)
        {
            // Starts as a default UserInfo, which is what the caller receives when the stack call
            // fails with a COMException, since that error is swallowed.
            UserInfo userInfo = new UserInfo();
            bool success = false;
            try
            {
                if (m_StackControl != null)
                {
                    try
                    {
                        userInfo = m_StackControl.GetUserInfo(sessionKey);
                        success = true;
                    }
                    catch (COMException e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.GetUserInfo: COM exception received SessionKey={0}, Error={1}, Exception={2}", sessionKey, e.ErrorCode, e);
                    }
                    catch (Exception e)
                    {
                        BrokerAgentLog.TraceError("IcaStackControl.GetUserInfo: Exception received {0}", e);
                        ResetCOMConnection();
                    }
                }
                else
                {
                    throw new ComNotInitializedException("m_StackControl");
                }
            }
            finally
            {
                // The exit trace runs on every path, including the not-connected throw, and
                // reports false whenever the stack call did not complete.
                BrokerAgentLog.TraceExit("IcaStackControl.GetUserInfo: {0}", (success == true) ? "success" : "false");
            }

            return userInfo;
        }

        /// <summary>
        /// Gets user token
        /// </summary>
        /// <param name="sessionKey">Session Key</param>
        /// <param name="processId">Process Id</param>
        /// <returns>user token</returns>
        public UInt32 GetUserToken(Guid sessionKey, UInt32 processId)
        {
            IntPtr token = IntPtr.Zero;
            return (UInt32)token.ToInt32();
        }

        /// <summary>
        /// Query management liceses from given RDS Server using its internal ID
        /// </summary>
        /// <param name="rdsCalId">The RDS Server CAL ID</param>
        /// <returns>A Byte array containing CAL information</returns>
        public byte[] QueryRdsCal(
            int rdsCalId)
        {
            byte[] calInfo = null;
            return calInfo;
        }

        /// <summary>
        /// Query all management licenses
        /// </summary>
        /// <returns>An int array containing all CAL IDs</returns>
        public int[] QueryRdsCalIds()
        {
            int[] rdsCalIds = null;
            return rdsCalIds;
        }

        /// <summary>
        /// Management licenses have been replicated to the VDA
        /// </summary>
        /// <param name="rdsCalIds">An int array of replicated CAL IDs</param>
        public void MarkRdsCalsReplicated(int[] rdsCalIds)
        {
        }

        /// <summary>
        /// Method to recover from a failure to successfully use the COM connection.
        /// </summary>
        private void ResetCOMConnection()
        {
            // Requires m_InformationManager to be set. In any mode other than Normal this returns
            // without change, so the caller's catch block continues and returns its default
            // result.
            if (m_InformationManager.VdaExecutionModeValue == VdaExecutionMode.Normal)
            {
                // Only the base field is cleared. The versioned fields keep their references until
                // ConnectToStackControlServer overwrites them, and callers' finally logs now
                // report the connection as absent.
                m_StackControl = null;

                // Because we had a COM failure on one of our calls, when we return to our 
                // caller the next time they'll retry the same operation again. This time we know
                // that we need to establish a new connection.

                throw new ComCommunicationsFailureException("COM Stack Communications failure");
            }
        }
        public static bool IsSREnabledOrSupported()
        {
            return false;
        }
    }
}
