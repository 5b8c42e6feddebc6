/*
 * Bridges a native ISAC agent server to the managed stack manager. Initialize wraps each handler
 * method in a delegate, registers the delegates with native setters, creates a server tap, and
 * then blocks on a thread that accepts on that tap. Native calls reach the static handlers, which
 * turn native structs such as ISAC_CONNECTION_DETAILS2 into managed request types, forward them to
 * the shared StackManager, and copy the answer back into native structs. Every handler except
 * ServiceShutdown logs its inputs and result in a finally block when StackLogging.IsEnabled, so a
 * call that throws is still logged before the exception propagates. All state is static and shared
 * by every call.
 */
using Obrotro.Fenvavel.BrokerAgent;
using Log = Obrotro.Fenvavel.BrokerAgent.Log;
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using ValidateConnection = Obrotro.StackControlCallback.ConnectionDetails;
using ValidateConnectionResult = Obrotro.StackControlCallback.ValidationResult;
using ValidateConnectionResult2 = Obrotro.StackControlCallback.ValidationResult2;
using ValidateConnectionResult3 = Obrotro.StackControlCallback.ValidationResult3;
using Obrotro.StackControlCallback;

namespace Obrotro.Fenvavel.Isac
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("122CEBD5-E7B5-468E-9D3E-08DFC2C2818C")]
    [ProgId("XenApp.StackControlCallback3.1")]
    [ComVisible(true)]

    public partial class StackControlCallback
    {

        #region Fields

        /// <summary>
        /// Guards the lazy creation in the StackManager getter and every assignment through its
        /// setter, so the check-and-create step runs on one thread at a time.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// The stack manager that every handler forwards to. It stays null until the StackManager
        /// getter first runs or a value is set, and the getter's fast path reads it outside the
        /// lock.
        /// </summary>
        private static IIcaStackControlCallback m_StackManager;
        /// <summary>
        /// The thread that runs IsacThreadFunc. Initialize joins it, so Initialize stays blocked
        /// for as long as this thread is inside the accept call.
        /// </summary>
        private static Thread m_IsacAgentThread;
        /// <summary>
        /// Holds the value returned by IsacAgentServerCreateServerTap, which is passed unchanged to
        /// IsacAgentThreadAcceptServerTap on the accept thread. It must be assigned before that
        /// thread starts, and the order of steps in Initialize ensures this.
        /// </summary>
        private static int m_IsacAgentFd;

        //Callback
        private static validate_connection4_callback m_ValidateConnection4Callback;
        /// <summary>
        /// Each callback field keeps its delegate reachable from a static root for as long as
        /// native code may call it. A delegate passed to native code only as a call argument could
        /// be garbage collected while the native side still holds the function pointer.
        /// </summary>
        private static is_published_app_callback m_IsPublishedAppCallback;
        private static is_published_app2_callback m_IsPublishedApp2Callback;
        private static notify_session_event_callback m_NotifySessionEventCallback;
        private static service_shutdown_callback m_SeviceShutdownCallback;
        private static notify_app_event_callback m_NotifyAppEventCallback;
        private static notify_connect_event_callback m_NotifyConnectEventCallback;
        private static notify_listener_state_change_callback m_NotifyListenerStateChangeCallback;
        private static get_app_launch_info_callback m_GetAppLaunchInfoCallback;
        private static get_app_launch_info2_callback m_GetAppLaunchInfo2Callback;

        #endregion

        #region  Methods

        /// <summary>
        /// Must run before native code can reach any handler. It builds all ten delegates,
        /// registers them, creates the server tap, and only then starts the accept thread, so every
        /// registration precedes both creation of the tap and accepting on it. The call returns
        /// only after IsacAgentThreadAcceptServerTap returns on the worker thread.
        /// </summary>
        public static void Initialize()
        {
            Log.BrokerAgent.TraceEntry("StackControlCallback Initialize");

            // Each delegate is stored in its static field before any native setter runs, so the
            // object handed to native code is the same one the field keeps alive.
            m_ValidateConnection4Callback = new validate_connection4_callback(
                StackControlCallback.ValidateConnection4
            );
            m_IsPublishedAppCallback = new is_published_app_callback(
                StackControlCallback.IsPublishedApp
            );
            m_IsPublishedApp2Callback = new is_published_app2_callback(
                StackControlCallback.IsPublishedApp2
            );
            m_SeviceShutdownCallback = new service_shutdown_callback(
                StackControlCallback.ServiceShutdown
            );
            m_NotifyAppEventCallback = new notify_app_event_callback(
                StackControlCallback.NotifyAppEvent
            );
            m_NotifySessionEventCallback = new notify_session_event_callback(
                StackControlCallback.NotifySessionEvent
            );
            m_NotifyConnectEventCallback = new notify_connect_event_callback(
                StackControlCallback.NotifyConnectEvent
            );
            m_NotifyListenerStateChangeCallback = new notify_listener_state_change_callback(
                StackControlCallback.NotifyListenerStateChange
            );
            m_GetAppLaunchInfoCallback = new get_app_launch_info_callback(
                StackControlCallback.GetAppLaunchInfo
            );
            m_GetAppLaunchInfo2Callback = new get_app_launch_info2_callback(
                StackControlCallback.GetAppLaunchInfo2
            );

            // Each setter receives the field rather than a fresh delegate. Passing a new delegate
            // here would leave native code calling an object that nothing in managed code
            // references.
            NativeMethods.IsacAgentServerSetValidateConnection4Callback(m_ValidateConnection4Callback);
            NativeMethods.IsacAgentServerSetIsPublishedAppCallback(m_IsPublishedAppCallback);
            NativeMethods.IsacAgentServerSetIsPublishedApp2Callback(m_IsPublishedApp2Callback);
            NativeMethods.IsacAgentServerSetServiceShutdownCallback(m_SeviceShutdownCallback);
            NativeMethods.IsacAgentServerSetNotifyAppEventCallback(m_NotifyAppEventCallback);
            NativeMethods.IsacAgentServerSetNotifySessionEventCallback(m_NotifySessionEventCallback);
            NativeMethods.IsacAgentServerSetNotifyConnectEventCallback(m_NotifyConnectEventCallback);
            NativeMethods.IsacAgentServerSetNotifyListenerStateChangeCallback(m_NotifyListenerStateChangeCallback);
            NativeMethods.IsacAgentServerSetGetAppLaunchInfoCallback(m_GetAppLaunchInfoCallback);
            NativeMethods.IsacAgentServerSetGetAppLaunchInfo2Callback(m_GetAppLaunchInfo2Callback);

            // The handle is kept in a static field because a different thread uses it. Assigning
            // it before Thread.Start guarantees the new thread sees the stored value.
            m_IsacAgentFd = NativeMethods.IsacAgentServerCreateServerTap();

            // Start ISAC thread
            m_IsacAgentThread = new Thread(IsacThreadFunc)
            {
                Name = "Isac Server Thread"
            };
            // The thread starts only after the tap value is stored, because IsacThreadFunc reads
            // m_IsacAgentFd as its first and only step.
            m_IsacAgentThread.Start();

            // Block until the server thread exits
            m_IsacAgentThread.Join();

            // Reached only after the accept thread has finished, so this exit trace marks the end
            // of accepting rather than the end of setup.
            Log.BrokerAgent.TraceExit("StackControlCallback Initialize");
        }

        /// <summary>
        /// Thread body: one call that accepts on the stored tap handle. When it returns, the thread
        /// ends and the Join in Initialize releases.
        /// </summary>
        public static void IsacThreadFunc()
        {
            NativeMethods.IsacAgentThreadAcceptServerTap(m_IsacAgentFd);
        }

        /// <summary>
        /// Double-checked lazy access: the outer check skips the lock once a value exists, and the
        /// inner check stops two racing callers from both assigning it. Example: two handlers
        /// arrive together while the field is null. Both pass the outer check, one takes the lock
        /// and assigns Singleton&lt;StackManager&gt;.Instance, and the other then finds the field
        /// set and returns the same object.
        /// </summary>
        public static IIcaStackControlCallback StackManager
        {
            get
            {
                if (m_StackManager == null)
                {
                    lock (Lock)
                    {
                        if (m_StackManager == null)
                            m_StackManager = Singleton<StackManager>.Instance;
                    }
                }
                return m_StackManager;
            }
            set
            {
                // A value set here replaces the target for all later handler calls. If the setter
                // runs before the first get, the singleton is never fetched. Setting null makes
                // the next get fetch the singleton again.
                lock (Lock)
                {
                    m_StackManager = value;
                }
            }
        }

        /// <summary>
        /// Native entry point for connection validation. It copies ISAC_CONNECTION_DETAILS2 into a
        /// managed ConnectionDetails2, asks StackManager.ValidateConnection4 for a
        /// ValidationResult3, logs both, and copies the result into a VALIDATION_RESULT3 for the
        /// native caller. If the stack manager throws, the log still runs with the freshly created
        /// default result, and the exception leaves the method before any marshalling.
        /// </summary>
        public static VALIDATION_RESULT3 ValidateConnection4(ISAC_CONNECTION_DETAILS2 details_pi)
        {
            Log.BrokerAgent.TraceEntry("StackControlCallback ValidateConnection4");
            VALIDATION_RESULT3 result_po = new VALIDATION_RESULT3();

            ConnectionDetails2 details = new ConnectionDetails2();
            ValidationResult3 result = new ValidationResult3();

            // Array.Resize cuts the buffer to the length the native side reports. Example: a field
            // holding 64 bytes with LaunchRefHashLength 20 yields its first 20 bytes. A length
            // larger than the field pads with zero bytes, and a null field becomes a zeroed array
            // of that length.
            byte[] launchRefHash = details_pi.LaunchRefHash;
            Array.Resize(ref launchRefHash, (int)details_pi.LaunchRefHashLength);
            details.LaunchRefHash = launchRefHash;

            // The ticket hash is trimmed the same way as the launch reference hash, using
            // TicketHashLength.
            byte[] ticketHash = details_pi.TicketHash;
            Array.Resize(ref ticketHash, (int)details_pi.TicketHashLength);
            details.TicketHash = ticketHash;

            // Session keys arrive packed in one flat byte buffer at a fixed stride of 37 bytes, so
            // key j starts at offset j*37. With SessionKeyCount 3, the keys come from bytes 0-36,
            // 37-73 and 74-110. One scratch array is reused for every key, which works because
            // GetString builds a new string before the next copy overwrites the bytes.
            byte[] session = new byte[37];
            details.SessionKeys = new string[details_pi.SessionKeyCount];
            for (uint j = 0; j < details_pi.SessionKeyCount; j++)
            {
                // BlockCopy throws ArgumentException if the SessionKeys buffer holds fewer than
                // SessionKeyCount*37 bytes.
                System.Buffer.BlockCopy(details_pi.SessionKeys, (int)j * 37, session, 0, 37);
                // All 37 bytes of each slot are decoded, so any trailing bytes in the slot become
                // characters of the string. A SessionKeyCount of 0 leaves an empty array, which
                // the log below joins into an empty string.
                details.SessionKeys[j] = System.Text.Encoding.UTF8.GetString(session);
            }

            details.ClientAddress = details_pi.ClientAddress;
            details.ClientName = details_pi.ClientName;
            details.BrowserName = details_pi.BrowserName;
            details.UserSid = details_pi.UserSid;
            details.ClientAddressType = details_pi.ClientAddressType;
            details.Protocol = details_pi.Protocol;
            details.ClientHardwareID = (int)details_pi.ClientHardwareID;
            details.RdsCalId = (int)details_pi.RdsCalId;
            // The native TransactionID becomes CasTransactionID. This value is passed to the stack
            // manager but is not among the fields logged below.
            details.CasTransactionID = details_pi.TransactionID;

            try
            {
                // Until this call returns, result still holds the fresh ValidationResult3 created
                // above, so that default is what the finally block logs if the call throws.
                result = StackManager.ValidateConnection4(details);
            }
            finally
            {
                // Logging sits in finally so that inputs and whatever result exists are recorded
                // both on success and when validation throws. CredSecAlgorithm is marshalled below
                // but is not logged.
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogStackValidateConnection3(
                            TracePrefix.IsacInboundCallCalled,
                            details.SessionKeys is null ? String.Empty :
                                        string.Join(",", details.SessionKeys),
                            details.TicketHash,
                            details.LaunchRefHash,
                            details.Protocol.ToString(),
                            details.ClientAddress,
                            details.ClientName,
                            details.ClientHardwareID,
                            details.ClientAddressType.ToString(),
                            details.RdsCalId,
                            details.UserSid,
                            details.BrowserName,

                            result.RdsCal,
                            result.EncryptedPassword,
                            result.SessionKey,
                            result.UserName,
                            result.Domain,
                            result.CredentialsType,
                            result.LicenseMessageTitle,
                            result.LicenseMessage,
                            result.BrokeredUserSid,
                            result.IsReconnect,
                            result.ValidateResult.ToString(),
                            result.EncryptionLevel.ToString(),
                            result.IsSessionToLinger,
                            result.ConnectionMode.ToString()
                        );
                }
            }

            // The encrypted password is copied into a block from AllocHGlobal. The block is not
            // freed in this method; its pointer leaves in result_po. Example: a 48-byte password
            // gives EncryptedPasswordLen 48 and a 48-byte block. When the password is null, the
            // pointer and length fields keep their initial values.
            if (result.EncryptedPassword != null)
            {
                result_po.EncryptedPasswordLen = result.EncryptedPassword.Length;
                result_po.EncryptedPassword = Marshal.AllocHGlobal(result_po.EncryptedPasswordLen);
                Marshal.Copy(result.EncryptedPassword, 0, result_po.EncryptedPassword, result_po.EncryptedPasswordLen);
            }

            result_po.SessionKey = result.SessionKey.ToString();
            result_po.UserName = result.UserName;
            result_po.Domain = result.Domain;
            result_po.LicenseMessageTitle = result.LicenseMessageTitle;
            result_po.LicenseMessage = result.LicenseMessage;
            result_po.BrokeredUserSid = result.BrokeredUserSid;
            // Integer flags become bools by exact comparison with 1: the value 1 gives true, while
            // 0 or any other value, such as 2, gives false. IsSessionToLinger below follows the
            // same rule.
            result_po.IsReconnect = result.IsReconnect == 1 ? true : false;

            result_po.CredSecAlgorithm = result.CredSecAlgorithm;
            // Enums cross as their underlying int values, so the native side must use the same
            // numbering as the managed enums.
            result_po.EncryptionLevel = (int)result.EncryptionLevel;
            result_po.ValidateResult = (int)result.ValidateResult;
            result_po.ConnectionMode = (int)result.ConnectionMode;
            result_po.IsSessionToLinger = result.IsSessionToLinger == 1 ? true : false;
            result_po.CredentialsType = result.CredentialsType;

            Log.BrokerAgent.TraceExit("StackControlCallback ValidateConnection4");
            return result_po;
        }

        /// <summary>
        /// Builds an AppLaunchRefInfo from the native launch reference, trimming both hash buffers
        /// to their reported lengths as ValidateConnection4 does, and returns the stack manager's
        /// INITIAL_PROGRAM_TYPE as an int. The result starts as INITIAL_PROGRAM_TYPE_UNKNOWN, so a
        /// throw anywhere in the try, including during the copying, logs UNKNOWN before the
        /// exception propagates.
        /// </summary>
        public static int IsPublishedApp2(ISAC_APP_LAUNCH_REF_INFO appLaunchRef)
        {
            Log.BrokerAgent.TraceEntry("StackToAgent.IsPublishedApp2 - Entry: browserName:{0}", appLaunchRef.BrowserName);

            INITIAL_PROGRAM_TYPE initialApplication = INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_UNKNOWN;

            try
            {
                Obrotro.StackControlCallback.AppLaunchRefInfo appLaunchRefInfo = new Obrotro.StackControlCallback.AppLaunchRefInfo();

                byte[] launchRefHash = appLaunchRef.LaunchRefHash;
                Array.Resize(ref launchRefHash, (int)appLaunchRef.LaunchRefHashLength);

                byte[] ticketHash = appLaunchRef.TicketHash;
                Array.Resize(ref ticketHash, (int)appLaunchRef.TicketHashLength);

                appLaunchRefInfo.LaunchRefHash = launchRefHash;
                appLaunchRefInfo.TicketHash = ticketHash;
                appLaunchRefInfo.BrowserName = appLaunchRef.BrowserName;

                initialApplication = StackManager.IsPublishedApp2(appLaunchRefInfo);
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogStackIsPublishedApp(
                        TracePrefix.IsacInboundCallCalled,
                        appLaunchRef.BrowserName,
                        initialApplication.ToString()
                        );
                }
            }

            return (int)initialApplication;
        }

        /// <summary>
        /// A lookup keyed only by browser name, with no hashes. Like IsPublishedApp2, it logs
        /// UNKNOWN if the stack manager throws and otherwise returns the enum value cast to int.
        /// </summary>
        public static int IsPublishedApp(ISAC_IS_PUBLISHED_APP isPublishedApp)
        {
            Log.BrokerAgent.TraceEntry("StackControlCallback IsPublishedApp");

            INITIAL_PROGRAM_TYPE initialApplication = INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_UNKNOWN;
            // The name is read once into a local, so the stack manager call and the log use the
            // same value.
            string browserName = isPublishedApp.BrowserName;

            try
            {
                initialApplication = StackManager.IsPublishedApp(browserName);
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogStackIsPublishedApp(
                        TracePrefix.IsacInboundCallCalled,
                        browserName,
                        initialApplication.ToString()
                        );
                }
            }

            return (int)initialApplication;
        }

        /// <summary>
        /// The session key text is converted to a Guid before the try. A malformed string throws
        /// FormatException and a null one throws ArgumentNullException, in either case without
        /// reaching the stack manager or the stack log.
        /// </summary>
        public static void NotifySessionEvent(String sessionKeyStr, SESSION_EVENT sessionEvent, SESSION_EVENT_REASON sessionReasonCode, int rdsCalId)
        {
            Log.BrokerAgent.TraceEntry("StackControlCallback NotifySessionEvent");
            Guid sessionKey = new Guid(sessionKeyStr);
            try
            {
                // The event, the reason and rdsCalId are forwarded unchanged. Only the key is
                // converted.
                StackManager.NotifySessionEvent(sessionKey, sessionEvent, sessionReasonCode, rdsCalId);
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogStackNotifySessionEvent(
                        TracePrefix.IsacInboundCallCalled,
                        sessionKey,
                        sessionEvent.ToString(),
                        sessionReasonCode.ToString(),
                        rdsCalId
                        );
                }
            }
        }

        /// <summary>
        /// Validation with managed types: it takes ConnectionDetails directly and returns the stack
        /// manager's ValidationResult unchanged, with none of the marshalling ValidateConnection4
        /// performs. Initialize registers no native delegate for it. A null SessionKeys is logged
        /// as an empty string rather than being passed to string.Join, which would throw on null.
        /// </summary>
        public static ValidateConnectionResult ValidateConnection(ValidateConnection details)
        {
            Log.BrokerAgent.TraceEntry("StackControlCallback ValidateConnection");

            var result = new ValidateConnectionResult();
            try
            {
                result = StackManager.ValidateConnection(details);
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogStackValidateConnection(
                            TracePrefix.IsacInboundCallCalled,
                            details.SessionKeys is null ? String.Empty :
                                        string.Join(",", details.SessionKeys),
                            details.TicketHash,
                            details.LaunchRefHash,
                            details.Protocol.ToString(),
                            details.ClientAddress,
                            details.ClientName,
                            details.ClientHardwareID,
                            details.ClientAddressType.ToString(),
                            details.RdsCalId,
                            details.UserSid,
                            details.BrowserName,
                            result.RdsCal,
                            result.EncryptedPassword,
                            result.SessionKey,
                            result.UserName,
                            result.Domain,
                            result.LicenseMessageTitle,
                            result.LicenseMessage,
                            result.BrokeredUserSid,
                            result.IsReconnect,
                            result.LicenseResult.ToString(),
                            result.EncryptionLevel.ToString()
                        );
                }
            }
            return result;
        }

        /// <summary>
        /// The same pass-through as ValidateConnection, but it returns ValidationResult2. In place
        /// of the license result, it logs the validate result, the linger flag and the connection
        /// mode.
        /// </summary>
        public static ValidateConnectionResult2 ValidateConnection2(ValidateConnection details)
        {
            Log.BrokerAgent.TraceEntry("StackControlCallback ValidateConnection2");

            var result = new ValidateConnectionResult2();
            try
            {
                result = StackManager.ValidateConnection2(details);
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogStackValidateConnection2(
                            TracePrefix.IsacInboundCallCalled,
                            details.SessionKeys is null ? String.Empty :
                                        string.Join(",", details.SessionKeys),
                            details.TicketHash,
                            details.LaunchRefHash,
                            details.Protocol.ToString(),
                            details.ClientAddress,
                            details.ClientName,
                            details.ClientHardwareID,
                            details.ClientAddressType.ToString(),
                            details.RdsCalId,
                            details.UserSid,
                            details.BrowserName,

                            result.RdsCal,
                            result.EncryptedPassword,
                            result.SessionKey,
                            result.UserName,
                            result.Domain,
                            result.LicenseMessageTitle,
                            result.LicenseMessage,
                            result.BrokeredUserSid,
                            result.IsReconnect,
                            result.ValidateResult.ToString(),
                            result.EncryptionLevel.ToString(),
                            result.IsSessionToLinger,
                            result.ConnectionMode.ToString()
                        );
                }
            }
            return result;
        }

        /// <summary>
        /// Fetches launch settings for an application by browser name and copies them into a native
        /// APP_LAUNCH_INFO. The log passes the name through
        /// AgentTraceSupportMethods.TraceBrowserName, while GetAppLaunchInfo2 logs the raw name. If
        /// the stack manager throws, the default AppLaunchInfo is logged and nothing is marshalled.
        /// </summary>
        public static APP_LAUNCH_INFO GetAppLaunchInfo(String browserName)
        {
            Log.BrokerAgent.TraceEntry("StackControlCallback GetAppLaunchInfo");
            AppLaunchInfo appLaunchInfo = new AppLaunchInfo();
            APP_LAUNCH_INFO appLaunchInfo_po = new APP_LAUNCH_INFO();

            try
            {
                appLaunchInfo = StackManager.GetAppLaunchInfo(browserName);
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogStackGetAppLaunchInfo(
                            TracePrefix.IsacInboundCallCalled,
                            AgentTraceSupportMethods.TraceBrowserName(browserName),
                            appLaunchInfo.ConfiguredFTAs is null ? String.Empty :
                                string.Join(",", appLaunchInfo.ConfiguredFTAs),
                            appLaunchInfo.DisplayName,
                            appLaunchInfo.CommandLineExecutable,
                            appLaunchInfo.CommandLineArguments,
                            appLaunchInfo.WorkingDirectory,
                            appLaunchInfo.CpuPriorityLevel,
                            appLaunchInfo.AudioRequired,
                            appLaunchInfo.WaitForPrinterCreation
                        );
                }
            }

            appLaunchInfo_po.Encryption = appLaunchInfo.Encryption;
            // The string array goes to MarshalStringArray together with the native struct's size,
            // count and pointer fields, all by ref, so the helper writes all three. The remaining
            // fields are plain assignments.
            MarshalStringArray(appLaunchInfo.ConfiguredFTAs,
                ref appLaunchInfo_po.ConfiguredFTAsSize, ref appLaunchInfo_po.ConfiguredFTAsCount, ref appLaunchInfo_po.ConfiguredFTAs);
            appLaunchInfo_po.DisplayName = appLaunchInfo.DisplayName;
            appLaunchInfo_po.CommandLineExecutable = appLaunchInfo.CommandLineExecutable;
            appLaunchInfo_po.CommandLineArguments = appLaunchInfo.CommandLineArguments;
            appLaunchInfo_po.WorkingDirectory = appLaunchInfo.WorkingDirectory;
            appLaunchInfo_po.CpuPriorityLevel = appLaunchInfo.CpuPriorityLevel;
            appLaunchInfo_po.AudioRequired = appLaunchInfo.AudioRequired;
            appLaunchInfo_po.WaitForPrinterCreation = appLaunchInfo.WaitForPrinterCreation;
            
            Log.BrokerAgent.TraceExit("StackControlCallback GetAppLaunchInfo");

            return appLaunchInfo_po;
        }

        /// <summary>
        /// Works like GetAppLaunchInfo but adds AllowedUsers as a second string array, marshalled
        /// the same way. Null arrays are logged as empty strings instead of reaching string.Join.
        /// </summary>
        public static APP_LAUNCH_INFO2 GetAppLaunchInfo2(String browserName)
        {
            Log.BrokerAgent.TraceEntry("StackControlCallback GetAppLaunchInfo2");

            AppLaunchInfo2 appLaunchInfo = new AppLaunchInfo2();
            APP_LAUNCH_INFO2 appLaunchInfo_po = new APP_LAUNCH_INFO2();

            try
            {
                appLaunchInfo = StackManager.GetAppLaunchInfo2(browserName);
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogStackGetAppLaunchInfo2(
                            TracePrefix.IsacInboundCallCalled,
                            browserName,
                            appLaunchInfo.ConfiguredFTAs is null ? String.Empty :
                                string.Join(",", appLaunchInfo.ConfiguredFTAs),
                            appLaunchInfo.DisplayName,
                            appLaunchInfo.CommandLineExecutable,
                            appLaunchInfo.CommandLineArguments,
                            appLaunchInfo.WorkingDirectory,
                            appLaunchInfo.CpuPriorityLevel,
                            appLaunchInfo.AudioRequired,
                            appLaunchInfo.WaitForPrinterCreation,
                            appLaunchInfo.AllowedUsers is null ? String.Empty :
                                            string.Join(",", appLaunchInfo.AllowedUsers)
                        );
                }
            }

            appLaunchInfo_po.Encryption = appLaunchInfo.Encryption;
            MarshalStringArray(appLaunchInfo.ConfiguredFTAs,
                ref appLaunchInfo_po.ConfiguredFTAsSize, ref appLaunchInfo_po.ConfiguredFTAsCount, ref appLaunchInfo_po.ConfiguredFTAs);
            // AllowedUsers has its own set of size, count and pointer fields, so its values are
            // independent of ConfiguredFTAs. Swapping the ref arguments would pair one array's
            // data with the other array's count.
            MarshalStringArray(appLaunchInfo.AllowedUsers,
                ref appLaunchInfo_po.AllowedUsersSize, ref appLaunchInfo_po.AllowedUsersCount, ref appLaunchInfo_po.AllowedUsers);
            appLaunchInfo_po.DisplayName = appLaunchInfo.DisplayName;
            appLaunchInfo_po.CommandLineExecutable = appLaunchInfo.CommandLineExecutable;
            appLaunchInfo_po.CommandLineArguments = appLaunchInfo.CommandLineArguments;
            appLaunchInfo_po.WorkingDirectory = appLaunchInfo.WorkingDirectory;
            appLaunchInfo_po.CpuPriorityLevel = appLaunchInfo.CpuPriorityLevel;
            appLaunchInfo_po.AudioRequired = appLaunchInfo.AudioRequired;
            appLaunchInfo_po.WaitForPrinterCreation = appLaunchInfo.WaitForPrinterCreation;

            Log.BrokerAgent.TraceExit("StackControlCallback GetAppLaunchInfo2");

            return appLaunchInfo_po;
        }

        /// <summary>
        /// Forwards straight to the stack manager with no try/finally and no stack log, so only the
        /// entry trace records the call.
        /// </summary>
        public static void ServiceShutdown()
        {
            Log.BrokerAgent.TraceEntry("StackControlCallback ServiceShutdown");
            StackManager.ServiceShutdown();
        }

        /// <summary>
        /// Parses the session key outside the try, as NotifySessionEvent does, then forwards the
        /// app event and browser name. The log in finally runs whether or not the stack manager
        /// throws.
        /// </summary>
        public static void NotifyAppEvent(String sessionKeyStr, AppEvent appEvent, String browserName)
        {
            Log.BrokerAgent.TraceEntry("StackControlCallback NotifyAppEvent");
            Guid sessionKey = new Guid(sessionKeyStr);

            try
            {
                StackManager.NotifyAppEvent(sessionKey, appEvent, browserName);
            }             
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogStackNotifyApp(
                            TracePrefix.IsacInboundCallCalled,
                            sessionKey,
                            appEvent.ToString(),
                            browserName
                        );
                }
            }
        }

        /// <summary>
        /// Forwards the listener state and protocol. Both enums are logged by name through
        /// ToString, even when forwarding throws.
        /// </summary>
        public static void NotifyListenerStateChange(ListenerState listenerState, PROTOCOL_TYPE protocolType)
        {
            Log.BrokerAgent.TraceEntry("StackControlCallback NotifyListenerStateChange");

            try
            {
                StackManager.NotifyListenerStateChange(listenerState, protocolType);
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogStackNotifyListenerStateChange(
                            TracePrefix.IsacInboundCallCalled,
                            listenerState.ToString(),
                            protocolType.ToString()
                        );
                }
            }
        }

        /// <summary>
        /// Forwards a connect event for one protocol and logs the protocol name, even when
        /// forwarding throws.
        /// </summary>
        public static void NotifyConnectEvent(PROTOCOL_TYPE protocolType)
        {
            Log.BrokerAgent.TraceEntry("StackControlCallback NotifyConnectEvent");

            try
            {
                StackManager.NotifyConnectEvent(protocolType);
            }
            finally
            {
                if (StackLogging.IsEnabled)
                {
                    StackLogging.LogStackNotifyConnectEvent(
                            TracePrefix.IsacInboundCallCalled,
                            protocolType.ToString()
                        );
                }
            }
        }

        #endregion
    }

}
