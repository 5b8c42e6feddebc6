using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel.Security;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Fenvavel.BrokerAgent.Utilities;
using Obrotro.Fenvavel.FenvavelUtilities;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.CloudServices;
using Obrotro.CloudServices.Security.CCAuth.Cryptography;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.Fenvavel.Protocol.Controller;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Contains a public key together with its current and previous signatures
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class SignedJwkPublicKey
    {
        /// <summary>
        /// Gets or sets the public key
        /// </summary>
        public JwkPublicKey Key { get; set; }

        /// <summary>
        /// Gets or sets the signature for this key
        /// </summary>
        public JwkSignature Signature { get; set; }

        /// <summary>
        /// Gets or sets a previous signature in the case that the certificate has been renewed
        /// </summary>
        public JwkSignature PreviousSignature { get; set; }
    }

    /// <summary>
    /// Contains the fields necessary to define a JSON Web Key
    /// </summary>
    /// <remarks>https://tools.ietf.org/html/draft-ietf-jose-json-web-key-41#section-4</remarks>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class JwkPublicKey
    {
        /// <summary>
        /// Gets or sets the owning entity
        /// </summary>
        public string OwningEntity { get; set; }

        /// <summary>
        /// Gets or sets the time until which the key is valid
        /// </summary>
        public string ValidTo { get; set; }

        /// <summary>
        /// Gets or sets the key type
        /// </summary>
        /// <remarks>https://tools.ietf.org/html/draft-ietf-jose-json-web-key-41#section-4.1</remarks>
        public string Kty { get; set; } // "RSA" = RSA key type

        /// <summary>
        /// Gets or sets the modulus base64url encoding
        /// </summary>
        public string N { get; set; }

        /// <summary>
        /// Gets or sets the exponent base64url encoding
        /// </summary>
        public string E { get; set; }

        /// <summary>
        /// Gets or sets the Hashing algorithm
        /// </summary>
        public string Alg { get; set; }

        /// <summary>
        /// Gets or sets the key id of the private key 
        /// </summary>
        public string Kid { get; set; }
    }

    /// <summary>
    /// Contains the signature and algorithm used
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class JwkSignature
    {
        /// <summary>
        /// Gets or sets the signing entity
        /// </summary>
        public string SigningEntity { get; set; }

        /// <summary>
        /// Gets or sets the time of the last signature
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Gets or sets the hashing algorithm
        /// </summary>
        /// <remarks>https://tools.ietf.org/html/draft-ietf-jose-json-web-key-41#section-4.4</remarks>
        public string Alg { get; set; }

        /// <summary>
        /// Gets or sets the key id of the certificate used to sign
        /// </summary>
        public string Kid { get; set; }

        /// <summary>
        /// Gets or sets the signature value
        /// </summary>
        public string Value { get; set; }
    }

    /// <summary>
    /// Push our RSA public keys to the Broker on hard registration.
    /// </summary>
    /// <remarks>
    /// Only once the key registration with the broker is successful do we update the
    /// IInformationManager.PublicKey, PrivateKey and PrivateKeyTimeStamp properties.
    /// </remarks>
    public static class KeyRegistration
    {
        /// <summary>
        /// Guards the check-and-set of m_AttemptInProgress so that two callers cannot both start a
        /// loop.
        /// </summary>
        private static readonly object lockObj = new object();

        /// <summary>
        /// Once set, nothing shown ever clears it, so after a message-security failure key
        /// registration stays off for the life of the process.
        /// </summary>
        private static bool m_AbandonKeyRegistration = false;

        /// <summary>
        /// Cleared in the finally block of RegisterKeysLoop without taking lockObj; it is set
        /// inside the lock in RegisterKeys.
        /// </summary>
        private static bool m_AttemptInProgress = false;

        /// <summary>
        /// Reassigned on each start; an earlier timer that is still pending is not stopped here, so
        /// it can fire as well.
        /// </summary>
        private static System.Timers.Timer preRegistrationTimer;

        private static TimeSpan preRegistrationDelay;

        // A generated instance ID is kept here so that it stays the same across attempts.
        private static string tempInstanceId = null;

        public static IInformationManager InformationManager { get; set; }

        /// <summary>
        /// Tells the registration manager to inform us of registration events.
        /// </summary>
        public static void SubscribeForRegistrationNotifications()
        {
            // Needs InformationManager to have been assigned first, otherwise this throws a
            // NullReferenceException.
            InformationManager.RegistrationManager.SubscribeForRegistrationNotifications(RegistrationEventHandler);
        }

        /// <summary>
        /// Entry point for key registration.
        /// May be called from more than one place, so needs to be protected.
        /// </summary>
        public static void RegisterKeys(bool forceRegister)
        {
            lock (lockObj)
            {
                if (m_AbandonKeyRegistration)
                {
                    Log.BrokerAgent.TraceInformation("KeyRegistration.RegisterKeys: Key registration abandoned, skipping");
                    return;
                }

                if (m_AttemptInProgress)
                {
                    Log.BrokerAgent.TraceInformation("KeyRegistration.RegisterKeys: An attempt is already in progress, skipping");
                    return;
                }
                // Must be set before the task starts so that a concurrent caller sees it and
                // returns instead of starting a second loop.
                m_AttemptInProgress = true;

                // Run it in a task to avoid blocking the calling thread in case we need to wait a while
                // before retrying.
                var task = new Task(() => RegisterKeysLoop(forceRegister), TaskCreationOptions.LongRunning);
                // Starting inside the lock is enough, because the loop itself does not take
                // lockObj.
                task.Start();
            }
        }

        private static void RegisterKeysLoop(bool forceRegister)
        {
            // Read config setting, which is included for debugging only, we don't want people to
            // have to manually edit config files!
            TimeSpan maxRetryInterval;
            // A missing or malformed setting falls back to one hour; the interval is later cast to
            // int milliseconds, so values beyond about 24.8 days would overflow.
            if (!TimeSpan.TryParse(ConfigurationManager.AppSettings["FmaKeys.MaxRetryInterval"], out maxRetryInterval))
            {
                Log.BrokerAgent.TraceError("KeyRegistration.RegisterKeysLoop: Failed to convert FmaKeys.MaxRetryInterval config setting into a TimeSpan. Using interval of 1 hour instead.");
                maxRetryInterval = TimeSpan.FromHours(1);
            }

            // This will apply an exponential back-off to the retry, capped at the maximum retry interval
            var retryAlgorithm = new SimpleBinaryExponentialRetryAlgorithm(15 * 1000, 60 * 1000, (int)maxRetryInterval.TotalMilliseconds);

            try
            {
                // Retries with no limit until success, deregistration, or a message-security
                // failure.
                bool success = false;
                do
                {
                    // Checked on every pass because the VDA can deregister while the loop is
                    // sleeping between retries.
                    if (!InformationManager.RegistrationManager.IsRegistered)
                    {
                        Log.BrokerAgent.TraceError("KeyRegistration.RegisterKeys: RegisterKeys called but VDA is not yet registered.");
                        return;
                    }

                    try
                    {
                        success = RegisterKeysInternal(forceRegister);
                    }
                    catch (MessageSecurityException msgSecEx)
                    {
                        Log.BrokerAgent.TraceError("KeyRegistration.RegisterKeys: A MessageSecurityException occurred. Abandoning key registration. Details: {0}", msgSecEx);
                        // A security failure is treated as permanent, so no back-off retry is
                        // attempted.
                        m_AbandonKeyRegistration = true;
                        return;
                    }
                    catch (Exception ex)
                    {
                        Log.BrokerAgent.TraceError("KeyRegistration.RegisterKeysLoop: An error occurred while attempting to register keys. Details: {0}", ex);
                        success = false;
                    }

                    if (!success)
                    {
                        // The back-off starts at 15 seconds and grows exponentially, capped at
                        // maxRetryInterval.
                        int timeout = retryAlgorithm.NextRetryTimeout(null);
                        Log.BrokerAgent.TraceInformation("KeyRegistration.RegisterKeysLoop: Attempting again in {0} seconds", timeout / 1000);
                        // Sleeping is acceptable here because the loop runs on its own
                        // long-running task rather than on the caller's thread.
                        Thread.Sleep(timeout);
                    }
                }
                while (!success);
            }
            finally
            {
                // Always reached, even on an early return or an exception, so later calls to
                // RegisterKeys are not blocked forever.
                m_AttemptInProgress = false;
            }
        }

        private static bool RegisterKeysInternal(bool forceRegister)
        {
            string newPublicKey;

            // Returning false makes the loop retry later, once a Set request has filled in the
            // site data.
            if (String.IsNullOrEmpty(InformationManager.CustomerId) ||
                String.IsNullOrEmpty(InformationManager.SiteAddress) ||
                String.IsNullOrEmpty(InformationManager.VirtualSiteId))
            {
                Log.BrokerAgent.TraceError("KeyRegistration.RegisterKeysInternal: Site information missing, waiting for Set request.");
                return false;
            }

            // Optional result of reading previously stored key data, if any.
            var keyData = KeyUtils.ReadKeyData();

            // Determine whether key rotation is due.
            bool rotationDue = !forceRegister && IsRotationDue(keyData);

            // Determine if the security identifier (SID) has changed since the keys were stored.
            bool sidChanged = HasSidChanged(keyData);

            // When forceRegister is true, rotationDue is always false, so a forced registration
            // writes new keys directly instead of pre-registering them.
            Log.BrokerAgent.TraceInformation("KeyRegistration.RegisterKeysInternal: Key data exists = {0}, Rotation due = {1}, SID changed = {2}, forceRegister = {3}",
                keyData.HasValue, rotationDue, sidChanged, forceRegister);

            // Determine whether a call to RegisterKey is unnecessary.
            bool callToRegisterKeyIsUnnecessary = keyData.HasValue && !rotationDue && !sidChanged;

            if (!forceRegister && callToRegisterKeyIsUnnecessary)
            {
                Log.BrokerAgent.TraceInformation("KeyRegistration.RegisterKeysInternal: Skipping RegisterKey call.");
                return true;
            }
            
            // New keys were registered on an earlier rotation, so this path only decides whether
            // to switch to them and does not register again.
            if (rotationDue && keyData.HasValue && keyData.Value.NewPublicKey != null)
            {
                HandlePersistedPreregisteredKeys(keyData.Value);
                return true;
            }
            else
            {
                
                // Generate a new RSA key pair.
                 
                string newPrivateKey;
                // The key pair is generated before the broker call; if the call fails, it is
                // thrown away and a fresh pair is made on the next retry.
                RSASigner.GenerateKeyPair(out newPrivateKey, out newPublicKey);

                Log.BrokerAgent.TraceInformation("KeyRegistration.RegisterKeysInternal: Generated new RSA key pair.");

                // Get the VDA instance ID. This identifies this particular VDA instance. If a VDA instance ID is stored, and the SID has not changed, we
                // can send the same VDA instance ID to the Controller. If however, the SID has changed, or there is no previously stored VDA instance ID,
                // we must generate a new instance ID.
                string vdaInstanceId = GetInstanceId(keyData, sidChanged);
                // The instance ID is logged, while the key material is never written to the log.
                Log.BrokerAgent.TraceInformation("KeyRegistration.RegisterKeysInternal: Instance ID = {0}", vdaInstanceId);

                // If the VDA is not domain-joined, send the machine name as the instance name
                string instanceName = null;
                if (InformationManager.NonDomainJoinedMode)
                {
                    instanceName = InformationManager.ComputerDnsName;
                    Log.BrokerAgent.TraceInformation("KeyRegistration.RegisterKeys: VDA is not domain-joined, using machine name as instance name.");
                }

                // Look up the endpoint used to communicate with the broker and register the new RSA key pair.
                var result = InformationManager.RegistrationManager.WithChannel<KeyRegistrationReply>((channel) =>
                    {
                        // Receives RotationDue so the broker knows the new key arrives while the
                        // old one is still in use.
                        return channel.RegisterKey(new KeyRegistrationRequest()
                        {
                            WorkerId = InformationManager.ServerConnectionWorkerId, // assigned by the broker upon registration
                            InstanceId = vdaInstanceId,
                            InstanceName = instanceName,
                            PublicKey = newPublicKey,
                            ServiceName = "vdaservice",
                            RotationDue = rotationDue,
                        });
                    });

                // Note: if the reading of key data services from persistence failed then we do not attempt to switch rotation on just due to
                // the broker indicating success. Rotation is specifically determined by time passing 6 months since the key data time stamp.

                KeyRegistrationReplyResult kr;
                // The broker sends its result as a string; parsing ignores case, and an unknown
                // value counts as a failure and is retried.
                if (!Enum.TryParse(result.Result, true, out kr))
                {
                    Log.BrokerAgent.TraceError("KeyRegistration.RegisterKeysInternal: Failed to convert result into enum value. Result string: {0}", result.Result);
                    return false;
                }
                if (kr != KeyRegistrationReplyResult.Successful)
                {
                    Log.BrokerAgent.TraceError("KeyRegistration.RegisterKeysInternal: Failed to register a new RSA key pair with Broker. Result: {0}, Details: {1}", result.Result, result.FailureReason);
                    return false;
                }

                Log.BrokerAgent.TraceInformation("KeyRegistration.RegisterKeysInternal: Successfully registered a new RSA key pair with Broker.");

                // Taken once so that the stored timestamp matches the in-memory
                // PrivateKeyTimeStamp.
                var now = DateTime.UtcNow;

                // Because rotationDue needs keyData to have a value, the keyData.Value reads below
                // cannot throw.
                if (rotationDue)
                {
                    // If a rotation was due, the new keys are stored as the "pre-registered" keys to be used at a later time, while
                    // the old key data continues to be used until the pre-registration period elapses and the VDA switches over to using
                    // the new keys.
                    KeyUtils.WriteKeyData(
                        keyData.Value.PublicKey,
                        keyData.Value.PrivateKey,
                        vdaInstanceId,
                        InformationManager.CustomerId,
                        InformationManager.SiteAddress,
                        InformationManager.VirtualSiteId,
                        keyData.Value.Timestamp,
                        keyData.HasValue ? keyData.Value.McsProvisioned : false,
                        newPublicKey,
                        newPrivateKey,
                        now);

                    Log.BrokerAgent.TraceInformation("KeyRegistration.RegisterKeysInternal: Stored pre-registered keys alongside old key data.");

                    // After the delay the timer moves the VDA over to the new keys.
                    StartPreregistrationTimer();
                }
                else
                {
                    // Write to persistent location.
                    KeyUtils.WriteKeyData(
                        newPublicKey,
                        newPrivateKey,
                        vdaInstanceId,
                        InformationManager.CustomerId,
                        InformationManager.SiteAddress,
                        InformationManager.VirtualSiteId,
                        now,
                        keyData.HasValue ? keyData.Value.McsProvisioned : false);
                }

                Log.BrokerAgent.TraceInformation("KeyRegistration.RegisterKeysInternal: Wrote key data to persistent location.");

                // The broker has accepted the new RSA public key; update the keys in use.
                if (rotationDue)
                {
                    InformationManager.PublicKey = keyData.Value.PublicKey;
                    InformationManager.PrivateKey = keyData.Value.PrivateKey;
                    InformationManager.PrivateKeyTimeStamp = keyData.Value.Timestamp;
                }
                else
                {
                    InformationManager.PublicKey = newPublicKey;
                    InformationManager.PrivateKey = newPrivateKey;
                    InformationManager.PrivateKeyTimeStamp = now;
                }
                // Once this assignment is made, the temporary ID is held in both places.
                // The instance id is "<guid>" or "<guid>-<machine SID>": the Guid part is the VDA instance id.
                InformationManager.VdaInstanceId = Guid.Parse(vdaInstanceId.Substring(0, 36));

                // Begin the NGS transition if it is enabled
                if (InformationManager.IsGctRegistrationEnabled) 
                {
                    NgsBootstrap.EstablishConnection();
                }

                return true;
            }
        }

        /// <summary>
        /// The fresh read reflects any write made after the caller last read the key data.
        /// </summary>
        private static void SwitchToUsePreregisteredKeys()
        {
            lock (lockObj)
            {
                // We try to read the key data again, because what we already have may not be the latest.
                var keyData = KeyUtils.ReadKeyData().Value;

                // Another caller may already have switched and cleared the pre-registered slots.
                if (keyData.NewPublicKey == null)
                {
                    return;
                }

                // Promotes the pre-registered keys to current; calling the shorter overload drops the
                // New* slots, which ends the rotation.
                KeyUtils.WriteKeyData(
                    keyData.NewPublicKey,
                    keyData.NewPrivateKey,
                    keyData.VdaInstanceId,
                    keyData.CustomerId,
                    keyData.SiteAddress,
                    keyData.VirtualSiteId,
                    keyData.NewTimestamp,
                    keyData.McsProvisioned);

                InformationManager.PublicKey = keyData.NewPublicKey;
                InformationManager.PrivateKey = keyData.NewPrivateKey;
                InformationManager.PrivateKeyTimeStamp = keyData.NewTimestamp;
            }
        }

        private static void HandlePersistedPreregisteredKeys(KeyData keyData)
        {
            // Read config setting, which is included for debugging purposes, we don't want people to
            // have to manually edit config files!
            TimeSpan preRegistrationDelay;
            if (!TimeSpan.TryParse(ConfigurationManager.AppSettings["FmaKeys.PreRegistrationDelay"], out preRegistrationDelay))
            {
                Log.BrokerAgent.TraceError("KeyRegistration.HandlePersistedPreregisteredKeys: Failed to convert FmaKeys.PreRegistrationDelay config setting into a TimeSpan. Using delay of 1 day instead.");
                preRegistrationDelay = TimeSpan.FromDays(1);
            }

            // For example, keys pre-registered 30 hours ago with the default 1-day delay are
            // switched over to right away.
            if (DateTime.UtcNow.Subtract(keyData.NewTimestamp) > preRegistrationDelay)
            {
                Log.BrokerAgent.TraceInformation("KeyRegistration.HandlePersistedPreregisteredKeys: Rotation due, but detected pre-registered keys in key data that are over {0:c} old. Switching over to using pre-registered keys.", preRegistrationDelay);
                SwitchToUsePreregisteredKeys();
            }
            else
            {
                Log.BrokerAgent.TraceInformation("KeyRegistration.HandlePersistedPreregisteredKeys: Rotation due, but detected pre-registered keys in key data that are not yet {0:c} old. Will continue to use the old keys for now.", preRegistrationDelay);
                // Waits the full delay again instead of only the time remaining, so the switch can
                // happen later than NewTimestamp plus the delay.
                StartPreregistrationTimer();
            }
        }

        private static bool IsRotationDue(Optional<KeyData> optionalKeyData)
        {
            if (!optionalKeyData.HasValue)
            {
                // If we can't read the timestamp then for safety consider rotation not to be due.
                return false;
            }

            var timeSinceKeyGenerated = DateTime.UtcNow.Subtract(optionalKeyData.Value.Timestamp).TotalDays;
            // Rotation becomes due strictly after 180 days, so a key that is exactly 180.0 days
            // old is not yet rotated.
            return (timeSinceKeyGenerated > 180);
        }

        private static bool HasSidChanged(Optional<KeyData> optionalKeyData)
        {
            // In non-domain-joined mode the instance ID does not embed a SID that can be compared,
            // so this always returns false.
            if (!optionalKeyData.HasValue || InformationManager.NonDomainJoinedMode)
            {
                return false;
            }
            KeyData keyData = optionalKeyData.Value;
            // Takes the instance ID from its first "S" onward as the stored SID; if there is no
            // "S", IndexOf returns -1 and Substring throws.
            var currentSID = keyData.VdaInstanceId.Substring(keyData.VdaInstanceId.IndexOf("S"));
            return InformationManager.ComputerSID != currentSID;
        }

        private static string GetInstanceId(Optional<KeyData> optionalKeyData, bool sidChanged)
        {
            // Keeps the same generated ID across retries so the broker sees a single instance;
            // this ID is never cleared afterwards.
            if (tempInstanceId != null)
            {
                Log.BrokerAgent.TraceInformation("KeyRegistration.GetInstanceId: Reusing temporary (unpersisted) instance ID");
                return tempInstanceId;
            }

            if (sidChanged || !optionalKeyData.HasValue)
            {
                Log.BrokerAgent.TraceInformation("KeyRegistration.GetInstanceId: Generating new VDA instance ID");
                tempInstanceId = KeyUtils.GenerateVdaInstanceId(InformationManager.NonDomainJoinedMode);
                return tempInstanceId;
            }

            Log.BrokerAgent.TraceInformation("KeyRegistration.GetInstanceId: Reusing persisted VDA instance ID");
            return optionalKeyData.Value.VdaInstanceId; 
        }

        private static void StartPreregistrationTimer()
        {
            // Read config setting, which is included for debugging purposes, we don't want people to
            // have to manually edit config files!
            if (!TimeSpan.TryParse(ConfigurationManager.AppSettings["FmaKeys.PreRegistrationDelay"], out preRegistrationDelay))
            {
                Log.BrokerAgent.TraceError("KeyRegistration.StartPreregistrationTimer: Failed to convert FmaKeys.PreRegistrationDelay config setting into a TimeSpan. Using delay of 1 day instead.");
                preRegistrationDelay = TimeSpan.FromDays(1);
            }

            Log.BrokerAgent.TraceInformation("KeyRegistration.StartPreregistrationTimer: Starting pre-registration timer with delay of {0:c}", preRegistrationDelay);

            preRegistrationTimer = new System.Timers.Timer(preRegistrationDelay.TotalMilliseconds);
            // Because AutoReset is false, the Stop call in the handler does nothing beyond the
            // single run.
            preRegistrationTimer.AutoReset = false; // The timer should run only once, as we start it again each time key
            //registration/rotation happens
            preRegistrationTimer.Enabled = true;
            // The handler is attached after Enabled is set; this is harmless only because the
            // delay is far longer than the time between the two lines.
            preRegistrationTimer.Elapsed += (source, e) =>
            {
                Log.BrokerAgent.TraceInformation("KeyRegistration.PreRegistrationTimer: Pre-registration delay of {0:c} elapsed, switching to use latest keys.", preRegistrationDelay);
                // The switch runs on a thread-pool thread and takes lockObj, so it cannot overlap
                // with a switch made by a running registration loop.
                SwitchToUsePreregisteredKeys();
                //Whatever are the new sign key, we need to resign our GCT token
                NgsBootstrap.RenewGctAndResignKey();
                preRegistrationTimer.Stop();
                preRegistrationTimer.Dispose();
            };
        }

        /// <summary>
        /// Handler for registration (and deregistration).
        /// </summary>
        private static void RegistrationEventHandler(RegistrationEvent registrationEvent, SessionBrokeringMode sessionMode, CbpVersion cbpVersion, IList<ServiceReference> brokerServices, int registrationId)
        {
            switch (registrationEvent)
            {
                case RegistrationEvent.RegisteredHard:
                    Log.BrokerAgent.TraceInformation("KeyRegistration.RegistrationEventHandler: Hard registration detected.");
                    // Since this event may have occured before Controller Capability knowledge was available, we should
                    // double check and re-synchronize
                    if (InformationManager.RegistrationManager.ControllerCapabilities == null)
                    {
                        Log.BrokerAgent.TraceError("KeyRegistration.RegistrationEventHandler: RegistrationManager.ControllerCapabilities is null, skipping.");
                        return;
                    }
                    else
                    {
                        // If the controller does not advertise key-pair support, key registration
                        // is turned off and the RegisterKeys call below is skipped.
                        if (!(InformationManager.RegistrationManager.ControllerCapabilities.Contains(CbpCapability.SupportsHelloRegisterKeyPair.ToString())))
                        {
                            InformationManager.IsKeyRegistrationEnabled = false;
                        }

                        // This only ever turns GCT on; nothing shown here turns it off again.
                        if (InformationManager.RegistrationManager.ControllerCapabilities.Contains(CbpCapability.SupportsGctRegistration.ToString()))
                        {
                            InformationManager.IsGctRegistrationEnabled = true;
                        }
                    }

                    if (InformationManager.IsKeyRegistrationEnabled)
                    {
                        // Passes false, so a stored key that is still valid is kept and the broker
                        // is not contacted.
                        RegisterKeys(false);
                    }

                    break;
                case RegistrationEvent.RegisteredSoft:
                    Log.BrokerAgent.TraceInformation("KeyRegistration.RegistrationEventHandler: Soft registration, skipping key registration.");
                    break;
                default:
                    break;
            }
        }
    }
}
