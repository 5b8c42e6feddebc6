/*
 * Brings up and keeps alive an NGS control connection for the broker agent. EstablishConnection
 * starts a background task that retries EstablishConnectionInternal with exponential backoff. That
 * path gets GCT data, either reused from storage or fetched through RegisterGct and SignKey over
 * the registration channel, builds NgsParameters and calls Ngs.StartNgs, after which one
 * GctRenewalLoop keeps the ticket fresh. HandleSetRequest reacts to new RoT public keys by
 * re-signing the VDA key or also renewing the GCT, and those paths push changed parameters through
 * UpdateConnectionParams. All state is held in static fields shared by these background tasks, and
 * an initialization period ends either when a timer fires or when NGS reports a connection, each
 * time with an immediate heartbeat.
 */
using Obrotro.Fenvavel.BrokerAgent.Pal.Registry;
using Obrotro.Fenvavel.BrokerAgent.Utilities;
using Obrotro.Fenvavel.FenvavelUtilities;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.CloudServices;
using Obrotro.CloudServices.Security.CCAuth.Net;
using Obrotro.Xaxd.DistributedTracing;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Obrotro.Fenvavel.BrokerAgent
{
    using Timer = System.Timers.Timer;

    public static class NgsBootstrap
    {
        /// <summary>
        /// Written only by UpdateConnectionStatus, the status callback handed to Ngs.StartNgs; a
        /// nonzero status makes it true.
        /// </summary>
        private static bool connectionEstablished;
        /// <summary>
        /// Key material loaded through KeyUtils.ReadKeyData; RegisterGct and SignKey read the site
        /// address, service name, instance id and private key from it to sign their requests.
        /// </summary>
        private static KeyData m_KeyData;
        /// <summary>
        /// Assigned in EstablishConnectionInternal once GCT data is obtained, and stays null until
        /// then; the renewal and re-sign paths mutate this object in place and reserialize it for
        /// Ngs.UpdateNgsParams.
        /// </summary>
        private static NgsParameters m_NgsParams;
        /// <summary>
        /// Guards only the check-and-set of m_AttemptInProgress in EstablishConnection; the other
        /// fields are read and written without it.
        /// </summary>
        private static readonly object lockObj = new object();
        /// <summary>
        /// True from the moment an attempt is launched until its backoff loop ends, so overlapping
        /// EstablishConnection calls return early.
        /// </summary>
        private static bool m_AttemptInProgress;
        private static Timer initializationPeriodTimer;
        private static TimeSpan initializationPeriod;
        /// <summary>
        /// Set by RegisterGct on every failed or successful call, and passed to CheckStoredGctData
        /// so the stored-data check can take recent registration failures into account.
        /// </summary>
        private static bool gctRegisterCallFailing;
        /// <summary>
        /// Raw GCT JSON from a RegisterGct call whose result could not be used yet because SignKey
        /// failed in the same attempt.
        /// </summary>
        private static string tempGctResponse;
        /// <summary>
        /// Ensures GctRenewalLoop is started once per process even when EstablishConnectionInternal
        /// succeeds more than once.
        /// </summary>
        private static bool m_RenewalLoopStarted;
        /// <summary>
        /// Starts true and is only ever flipped to false, by the timer handler or by the first
        /// established connection; IsConnectionReady depends on it.
        /// </summary>
        private static bool isInitializationPeriod = true;

        /// <summary>
        /// Dereferenced without a null check throughout, so it has to be assigned before any method
        /// here runs.
        /// </summary>
        public static IInformationManager InformationManager { get; set; }

        public static void EstablishConnection()
        {
            // The lock makes the in-progress and established checks plus setting the flag one
            // atomic step; the work itself runs on the task, outside the lock.
            lock (lockObj)
            {
                if (m_AttemptInProgress)
                {
                    Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(EstablishConnection)}: Attempt already in progress, skipping");
                    return;
                }
                if (connectionEstablished)
                {
                    Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(EstablishConnection)}: Connection already established, skipping");
                    return;
                }
                m_AttemptInProgress = true;

                // LongRunning because the body can block for a long time inside WithExpBackoff,
                // which sleeps between retries until NGS starts.
                new Task(() =>
                {
                    // A missing setting also fails TryParse, so an absent key gets the 30 second
                    // default as well.
                    if (!TimeSpan.TryParse(ConfigurationManager.AppSettings["Ngs.InitializationPeriod"], out initializationPeriod))
                    {
                        Log.BrokerAgent.TraceError($"{nameof(NgsBootstrap)}.{nameof(EstablishConnection)}: Failed to convert Ngs.InitializationPeriod config setting into a TimeSpan. Using delay of 30 seconds instead.");
                        initializationPeriod = TimeSpan.FromSeconds(30);
                    }

                    using (ActivityHelper.HideCurrentActivity())
                    {
                        // AutoReset false makes the timer fire once; it is created and enabled
                        // here and Start below is a no-op on an already enabled timer.
                        initializationPeriodTimer = new Timer(initializationPeriod.TotalMilliseconds)
                        {
                            AutoReset = false,
                            Enabled = true,
                        };
                    }

                    initializationPeriodTimer.Elapsed += (source, e) =>
                    {
                        // If UpdateConnectionStatus already ended the period on connect, this only
                        // disposes the timer and sends no second heartbeat.
                        if (isInitializationPeriod)
                        {
                            Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.InitializationPeriodTimer: {initializationPeriod:c} passed since NGS flow started. Initialization period over, triggering immediate heartbeat");
                            isInitializationPeriod = false;
                            InformationManager.RegistrationManager.SendImmediateHeartbeat();
                        }

                        initializationPeriodTimer.Stop();
                        initializationPeriodTimer.Dispose();
                    };

                    try
                    {
                        initializationPeriodTimer.Start();
                        // Blocks this task until EstablishConnectionInternal returns true,
                        // retrying on false or on an exception, so the finally below runs only
                        // after NGS has started.
                        WithExpBackoff(EstablishConnectionInternal);
                    }
                    finally
                    {
                        // once the NGS calls finish (success or failure), reopens a NGS attempt window.
                        m_AttemptInProgress = false;
                    }
                }, TaskCreationOptions.LongRunning).Start();
            }
        }

        private static bool EstablishConnectionInternal()
        {
            // Reloaded on every attempt so the private key used for signing and for VdaPrivateKey
            // matches what is currently stored.
            m_KeyData = KeyUtils.ReadKeyData().Value;
            var maybeGctData = GetGctData();
            if (!maybeGctData.HasValue)
            {
                // Returning false makes WithExpBackoff sleep and call this method again.
                return false;
            }

            var gctData = maybeGctData.Value;
            Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(EstablishConnection)}: Got GCT data.");

            // construct the NGS parameters using the GCT data
            m_NgsParams = new NgsParameters
            {
                VdaPublicKey = gctData.SignedVdaPublicKey,
                VdaPrivateKey = GctUtils.ToJwkPrivateKeyBase64(m_KeyData.PrivateKey),
                Gct = gctData.GctResponse,
                RotPublicKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(InformationManager.BrokerWorkerSettings.RoTPublicKeys.PublicKeys))
            };
            // Ngs receives the parameters as JSON, the Rendezvous connect callback, and
            // UpdateConnectionStatus to report connection state; any nonzero return counts as
            // failure and leads to a retry.
            var status = Ngs.StartNgs(JsonConvert.SerializeObject(m_NgsParams), Rendezvous.GetConnectCallback(), UpdateConnectionStatus);
            if (status != 0)
            {
                Log.BrokerAgent.TraceError($"{nameof(NgsBootstrap)}.{nameof(EstablishConnection)}: startNgs call failed with error code {status}");
                return false;
            }

            // The renewal loop is started only after NGS starts, and only by the first successful
            // attempt.
            var initialExpiration = gctData.TicketDecoded.Exp;
            // The loop starts from the expiry of the ticket used here; later tickets come from
            // GetNewGct inside the loop.
            if (!m_RenewalLoopStarted)
            {
                m_RenewalLoopStarted = true;
                new Task(() =>
                {
                    GctRenewalLoop(initialExpiration);
                }, TaskCreationOptions.LongRunning).Start();
            }
            return true;
        }

        /// <summary>
        /// Returns stored data when CheckStoredGctData allows reuse; otherwise makes one SignKey
        /// and one RegisterGct attempt (each only as needed), validates and persists the result,
        /// and returns empty on any failure so the caller's backoff retries.
        /// </summary>
        private static Optional<GctData> GetGctData()
        {
            // Stays at this value when nothing is stored, which forces both a new GCT and a new
            // signed key.
            var gctDataCheckResult = GctUtils.GctDataCheckResult.NeedNewGctAndSignedKey;

            var maybeGctData = GctUtils.ReadGctData();
            if (maybeGctData.HasValue)
            {
                // retrieve RoT public keys if it's not already in memory
                if (InformationManager.RoTPublicKeys == null)
                {
                    // Stored keys fill the in-memory set only when it is empty; keys already
                    // received through HandleSetRequest are not overwritten.
                    InformationManager.RoTPublicKeys = maybeGctData.Value.RoTPublicKeys;
                }

                // check if the current data is still valid
                gctDataCheckResult = GctUtils.CheckStoredGctData(maybeGctData.Value, GctUtils.ToJwkPublicKey(m_KeyData.PublicKey), InformationManager.RoTPublicKeys, gctRegisterCallFailing);
            }

            // NeedNewGct can only come from CheckStoredGctData, so in that case maybeGctData has a
            // value and the stored signed key below can be read.
            switch (gctDataCheckResult)
            {
                case GctUtils.GctDataCheckResult.CanReuseData:
                    Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(GetGctData)}: Existing valid data found, skipping {nameof(RegisterGct)} and {nameof(SignKey)} calls.");
                    return maybeGctData.Value;
                case GctUtils.GctDataCheckResult.NeedNewGct:
                    Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(GetGctData)}: Attempting to fetch new GCT.");
                    break;
                default:
                    Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(GetGctData)}: Attempting to fetch new GCT and sign public key.");
                    break;
            }

            // if new GCT or signed key is required, make RegisterGct and SignKey calls
            var newSignedVdaPublicKey = gctDataCheckResult != GctUtils.GctDataCheckResult.NeedNewGct
                ? SignKey()
                // no need to sign a new key, get the existing one from the file
                : maybeGctData.Value.SignedVdaPublicKey;
            Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(GetGctData)}: Attempting to fetch new GCT and sign public key.");

            {
                // A GCT response that arrived earlier but could not be used is cached here and
                // reused instead of calling RegisterGct again; it is cleared when a later call
                // returns no value, when the ticket fails validation, or once the data is
                // persisted, so a retry after a failed SignKey does not register a second ticket.
                // Optional<string> is compared with null here, so a cached response wins; when the
                // cache is null RegisterGct runs and its result replaces the cache.
                var newGctResponse = tempGctResponse ?? RegisterGct();
                // GetValueOrDefault(null) stores the raw response when there is one and null
                // otherwise, so a GCT fetched while SignKey failed is kept for the next attempt.
                tempGctResponse = newGctResponse.GetValueOrDefault(null);
                // Either piece missing fails the whole attempt; the cached GCT above survives this
                // return.
                if (!newGctResponse.HasValue || !newSignedVdaPublicKey.HasValue)
                {
                    return OptionalUtils.Empty<GctData>();
                }

                // The response JSON carries the ticket and the public key that DecodeTicket checks
                // it against together with the RoT public keys.
                var gctResponse = JsonConvert.DeserializeObject<GctResponse>(newGctResponse.Value);

                var maybeDecodedTicket = GctUtils.DecodeTicket(gctResponse.Ticket, gctResponse.PublicKeyDecoded, InformationManager.RoTPublicKeys);
                if (!maybeDecodedTicket.HasValue)
                {
                    Log.BrokerAgent.TraceError($"{nameof(NgsBootstrap)}.{nameof(GetGctData)}: Failed to validate signature of GCT");
                    // A ticket that fails validation is dropped so the next attempt calls
                    // RegisterGct again instead of reusing it.
                    tempGctResponse = null;
                    return OptionalUtils.Empty<GctData>();
                }

                // The signed VDA key arrives as base64 of UTF-8 JSON and is decoded into
                // SignedJwkPublicKey here for storage alongside the encoded form.
                var maybeDecodedPublicKey = JsonConvert.DeserializeObject<SignedJwkPublicKey>(Encoding.UTF8.GetString(Convert.FromBase64String(newSignedVdaPublicKey.Value)));

                // GctResponse is stored as base64 of the UTF-8 JSON, the same form that is later
                // placed in NgsParameters.Gct.
                var newGctData = new GctData
                {
                    GctResponse = Convert.ToBase64String(Encoding.UTF8.GetBytes(newGctResponse.Value)),

                    TicketDecoded = maybeDecodedTicket.Value,
                    TicketReceived = DateTime.UtcNow,

                    SignedVdaPublicKey = newSignedVdaPublicKey.Value,
                    SignedVdaPublicKeyDecoded = maybeDecodedPublicKey,

                    RoTPublicKeys = InformationManager.RoTPublicKeys,
                };

                // Persisting before clearing the cache means a failure inside WriteGctData leaves
                // the response cached for the retry.
                GctUtils.WriteGctData(newGctData.GctResponse, newGctData.TicketDecoded, newGctData.TicketReceived, newGctData.SignedVdaPublicKey, newGctData.SignedVdaPublicKeyDecoded, newGctData.RoTPublicKeys);
                Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(GetGctData)}: Successfully persisted new GCT data.");
                tempGctResponse = null;

                return newGctData;
            }
        }

        /// <summary>
        /// Reports ready once the initialization period is over even without a connection; during
        /// the period only an established connection counts. For example, 10 seconds into a 30
        /// second period with no connection this is false, and at 31 seconds it is true.
        /// </summary>
        public static bool IsConnectionReady() => !isInitializationPeriod || connectionEstablished;

        public static bool IsRendezvousPolicyEnabled()
        {
            // The global:: qualifier is needed because the static property InformationManager in
            // this class hides the type of the same name.
            using (var regionKey = global::Obrotro.Fenvavel.BrokerAgent.InformationManager.g_Registry.LocalMachine.OpenSubkey("SOFTWARE\\Policies\\Obrotro\\ICAPolicies"))
            {
                var regValue = regionKey?.GetValue("RendezvousProtocol");
                // A missing key or value yields false, and only the value 1 enables the policy;
                // RegisterGct refuses to fetch a GCT when this is false.
                return regValue != null && (int) regValue == 1;
            }
        }

        /// <summary>
        /// Compares the received RoT public keys with the current ones to decide between no action,
        /// re-signing the VDA key, or renewing the GCT as well, then stores the received keys.
        /// </summary>
        public static void HandleSetRequest(string receivedRotPublicKeysStr, int signKeyDelaySecs)
        {
            var receivedRotPublicKeys = JsonConvert.DeserializeObject<IList<SignedJwkPublicKey>>(receivedRotPublicKeysStr);

            var maybeGctData = GctUtils.ReadGctData();

            if (!maybeGctData.HasValue)
            {
                // With no stored GCT data there is nothing to re-sign or persist, so the keys go
                // only into memory for the next GetGctData.
                InformationManager.RoTPublicKeys = receivedRotPublicKeys;
                Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(HandleSetRequest)}: No GCT data, exiting.");
                return;
            }

            if (InformationManager.RoTPublicKeys == null)
            {
                Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(HandleSetRequest)}: No current RoT public keys to compare against, skipping rotation check.");
            }
            else
            {
                // The entity that signed the stored VDA key is what CheckRotationStatus uses to
                // judge whether that signature is still covered by the new key set.
                var signingEntity = maybeGctData.Value.SignedVdaPublicKeyDecoded.Signature.SigningEntity;

                switch (GctUtils.CheckRotationStatus(InformationManager.RoTPublicKeys, receivedRotPublicKeys, signingEntity))
                {
                    case GctUtils.RotationStatus.DoubleRotate:
                        Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(HandleSetRequest)}: Double rotate detected, starting task to renew GCT and resign VDA key.");
                        // Runs on its own long-running task because RenewGctAndResignKey blocks in
                        // backoff loops until both calls succeed.
                        new Task(() =>
                        {
                            RenewGctAndResignKey();
                        }, TaskCreationOptions.LongRunning).Start();
                        break;
                    case GctUtils.RotationStatus.SingleRotate:
                        Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(HandleSetRequest)}: Single rotate detected, starting task to resign VDA key.");
                        // The re-sign waits signKeyDelaySecs first, so it runs on a separate task
                        // to keep this handler from blocking.
                        new Task(() =>
                        {
                            ResignKey(signKeyDelaySecs);
                        }, TaskCreationOptions.LongRunning).Start();
                        break;
                    case GctUtils.RotationStatus.NoRotate:
                        Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(HandleSetRequest)}: No change in RoT public keys detected.");
                        break;
                }
            }

            // update the in-memory variable and file with the new public keys
            // regardless of the outcome, so that we don't get another Set call with the same key.
            InformationManager.RoTPublicKeys = receivedRotPublicKeys;
            // Stored keys are replaced even when a rotation task has just been started, and before
            // that task has run.
            GctUtils.UpdateRoTPublicKeys(InformationManager.RoTPublicKeys);
            Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(HandleSetRequest)}: Updated RoT public keys in {nameof(InformationManager)} and GCT data file.");
        }

        /// <summary>
        /// Fetches a new GCT and then a new signed key, each retried until success, writes each to
        /// storage, and, once NGS parameters exist, updates them and pushes them to NGS.
        /// </summary>
        public static void RenewGctAndResignKey()
        {
            // Always reloads key data so the new signatures and VdaPrivateKey use the currently
            // stored key.
            m_KeyData = KeyUtils.ReadKeyData().Value;
            // m_NgsParams is set by a successful EstablishConnectionInternal; before that it is
            // null and only the stored data is updated, for the next bootstrap to use.
            if (m_NgsParams != null)
            {
                m_NgsParams.VdaPrivateKey = GctUtils.ToJwkPrivateKeyBase64(m_KeyData.PrivateKey);
            }

            // Blocks in GetNewGct's backoff loop until RegisterGct returns a ticket that decodes.
            var (gctb64, gct) = GetNewGct();
            GctUtils.UpdateGct(gctb64, gct, DateTime.UtcNow);
            if (m_NgsParams != null)
            {
                m_NgsParams.Gct = gctb64;
            }

            var (signedPublicKey, signedkey) = GetNewSignedKey();
            GctUtils.UpdateSignedKey(signedPublicKey, signedkey);
            if (m_NgsParams != null)
            {
                m_NgsParams.VdaPublicKey = signedPublicKey;

                // One update call is sent after both the GCT and the VDA key have changed, rather
                // than one per change.
                UpdateConnectionParams();
            }
        }

        public static void ResignKey(int delaySecs)
        {
            Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.ResignVdaPublicKey: Sending new {nameof(SignKey)} request in {delaySecs} seconds.");
            // checked turns an overflowing product into an OverflowException; for example
            // delaySecs of 3,000,000 exceeds the int range once multiplied by 1000.
            Thread.Sleep(checked(delaySecs * 1000));

            // Unlike RenewGctAndResignKey, key data is loaded only when no earlier path has loaded
            // it.
            if (m_KeyData == null)
            {
                m_KeyData = KeyUtils.ReadKeyData().Value;
            }

            // Blocks until SignKey succeeds, retrying with backoff.
            var (signedPublicKey, signedkey) = GetNewSignedKey();
            if (m_NgsParams != null)
            {
                m_NgsParams.VdaPublicKey = signedPublicKey;
            }
            GctUtils.UpdateSignedKey(signedPublicKey, signedkey);
            if (m_NgsParams != null)
            {
                UpdateConnectionParams();
            }
        }

        /// <summary>
        /// Runs forever on its own task, renewing each GCT halfway through its remaining lifetime
        /// and pushing the new ticket to NGS.
        /// </summary>
        private static void GctRenewalLoop(DateTime initialExpiration)
        {
            var currentGctExpiration = initialExpiration;
            while (true)
            {
                try
                {
                    var renewInterval = currentGctExpiration.Subtract(DateTime.UtcNow);
                    Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(GctRenewalLoop)}: Renewing GCT in {renewInterval}");

                    // Sleeping half the remaining time leaves the other half for retries; for
                    // example an expiry 2 hours away gives a 1 hour sleep, and an expiry already
                    // passed gives a negative interval that Math.Max turns into 0, so renewal
                    // starts at once.
                    Thread.Sleep(Math.Max(0, (int)renewInterval.TotalMilliseconds / 2));

                    var (gctb64, gct) = GetNewGct();
                    GctUtils.UpdateGct(gctb64, gct, DateTime.UtcNow);
                    // m_NgsParams was set before StartNgs succeeded, which is the only path that
                    // starts this loop.
                    m_NgsParams.Gct = gctb64;

                    UpdateConnectionParams();

                    // The next sleep is computed from the new ticket's expiry; after an exception
                    // the loop recomputes from the previous expiry.
                    currentGctExpiration = gct.Exp;
                }
                catch (Exception e)
                {
                    Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(GctRenewalLoop)}: An error occurred. Details: {e}");
                }
            }
        }

        /// <summary>
        /// Sends the current m_NgsParams to NGS as JSON; failures are only logged and not retried
        /// here.
        /// </summary>
        private static void UpdateConnectionParams()
        {
            // IsConnectionReady is also true once the initialization period has passed without a
            // connection, so the update can still be sent then.
            if (!IsConnectionReady())
            {
                Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(UpdateConnectionParams)}: Connection is not established, skipping update call");
                return;
            }

            var status = Ngs.UpdateNgsParams(JsonConvert.SerializeObject(m_NgsParams));
            if (status != 0)
            {
                Log.BrokerAgent.TraceError($"{nameof(NgsBootstrap)}.{nameof(UpdateConnectionParams)}: {nameof(Ngs)}.{nameof(Ngs.UpdateNgsParams)} call failed with error code {status}");
            }
            else
            {
                Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(UpdateConnectionParams)}: Successfully updated control connection parameters.");
            }
        }

        private static void UpdateConnectionStatus(int status)
        {
            // Any nonzero status from NGS means connected and zero means disconnected, so this
            // flag can fall back to false later.
            connectionEstablished = status != 0;
            Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(UpdateConnectionStatus)}: Updated ConnectionEstablished to {connectionEstablished}");
            // Ends the initialization period early on the first connection, with the same
            // heartbeat the timer would send, and disposes the timer so its handler no longer
            // fires.
            if (isInitializationPeriod && connectionEstablished)
            {
                Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.InitializationPeriodTimer: Connection to NGS established. Initialization period over, triggering immediate heartbeat");
                isInitializationPeriod = false;
                InformationManager.RegistrationManager.SendImmediateHeartbeat();
                initializationPeriodTimer.Stop();
                initializationPeriodTimer.Dispose();
            }
        }

        /// <summary>
        /// Returns the GCT response as base64 of its UTF-8 JSON together with the decoded ticket,
        /// retrying until RegisterGct succeeds and the ticket validates against the current RoT
        /// public keys.
        /// </summary>
        private static (string, Gct) GetNewGct()
        {
            return WithExpBackoff(() =>
            {
                var maybeGctResponse = RegisterGct();
                if (!maybeGctResponse.HasValue)
                {
                    return OptionalUtils.Empty<(string, Gct)>();
                }

                var gctResponse = JsonConvert.DeserializeObject<GctResponse>(maybeGctResponse.Value);
                var maybeGct = GctUtils.DecodeTicket(gctResponse.Ticket, gctResponse.PublicKeyDecoded, InformationManager.RoTPublicKeys);
                if (!maybeGct.HasValue)
                {
                    Log.BrokerAgent.TraceError($"{nameof(NgsBootstrap)}.{nameof(GetNewGct)}: Failed to decode GCT.");
                    return OptionalUtils.Empty<(string, Gct)>();
                }

                return ((Convert.ToBase64String(Encoding.UTF8.GetBytes(maybeGctResponse.Value)), maybeGct.Value));
            });
        }

        /// <summary>
        /// Returns the signed VDA key both as received and decoded into SignedJwkPublicKey,
        /// retrying until SignKey succeeds.
        /// </summary>
        private static (string, SignedJwkPublicKey) GetNewSignedKey()
        {
            return WithExpBackoff(() =>
            {
                var maybeNewSignedVdaKey = SignKey();
                if (!maybeNewSignedVdaKey.HasValue)
                {
                    return OptionalUtils.Empty<(string, SignedJwkPublicKey)>();
                }

                var newSignedVdaKey = maybeNewSignedVdaKey.Value;
                var newSignedVdaPublicKey = JsonConvert.DeserializeObject<SignedJwkPublicKey>(Encoding.UTF8.GetString(Convert.FromBase64String(newSignedVdaKey)));

                return (newSignedVdaKey, newSignedVdaPublicKey);
            });
        }

        /// <summary>
        /// Calls func until it yields a value, treating an empty result or an exception alike and
        /// sleeping for the retry helper's next timeout between tries; there is no limit on
        /// attempts, so the calling thread blocks until success.
        /// </summary>
        private static T WithExpBackoff<T>(Func<Optional<T>> func)
        {
            // Read on every call, so a changed setting applies to the next backoff loop; a missing
            // or malformed value falls back to one hour.
            if (!TimeSpan.TryParse(ConfigurationManager.AppSettings["Ngs.MaxRetryInterval"], out var defaultMaxRetryInterval))
            {
                Log.BrokerAgent.TraceError($"{nameof(NgsBootstrap)}.{nameof(WithExpBackoff)}: Failed to convert Ngs.MaxRetryInterval config setting into a TimeSpan. Using interval of 1 hour instead.");
                defaultMaxRetryInterval = TimeSpan.FromHours(1);
            }

            // The configured maximum is passed in milliseconds, and NextRetryTimeout is used as a
            // millisecond count for both the log and Thread.Sleep.
            var retryHelper = new SimpleBinaryExponentialRetryAlgorithm(15000, 60000, (int)defaultMaxRetryInterval.TotalMilliseconds);
            while (true)
            {
                try
                {
                    var maybeResult = func();
                    if (maybeResult.HasValue)
                    {
                        return maybeResult.Value;
                    }
                }
                catch (Exception e)
                {
                    Log.BrokerAgent.TraceError($"{nameof(NgsBootstrap)}.{nameof(WithExpBackoff)}: An error occurred. Details {e}");
                }

                var timeOut = retryHelper.NextRetryTimeout(null);
                Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(WithExpBackoff)}: Attempting again in {timeOut / 1000} seconds");
                Thread.Sleep(timeOut);
            }
        }

        private static void WithExpBackoff(Func<bool> func)
        {
            // Maps true to a present value and false to empty so a boolean step can use the same
            // retry loop.
            WithExpBackoff<bool>(() => func() ? true : OptionalUtils.Empty<bool>());
        }

        /// <summary>
        /// Asks the control plane for a GCT over the registration channel and returns its raw JSON,
        /// or empty on a disabled policy, an unknown or unsuccessful result, or any exception,
        /// recording the outcome in gctRegisterCallFailing.
        /// </summary>
        private static Optional<string> RegisterGct()
        {
            try
            {
                // Returning here leaves gctRegisterCallFailing unchanged, unlike the other failure
                // paths.
                if (!IsRendezvousPolicyEnabled())
                {
                    Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(RegisterGct)}: Rendezvous policy missing or set to 0, will not get GCT");
                    return OptionalUtils.Empty<string>();
                }

                string signature;
                // The request is built only to produce the CCAuth signature for the site address
                // and is disposed right after signing; the channel call below carries that
                // signature.
                using (var request = new RequestMessage
                {
                    Method = RequestMethod.POST,
                    Uri = m_KeyData.SiteAddress
                })
                {
                    signature = GctUtils.CreateCcAuthHeader(request, m_KeyData.PrivateKey, m_KeyData.ServiceName, m_KeyData.VdaInstanceId);
                }

                // connect to control plane to request a GCT
                var registerGctReply = InformationManager.RegistrationManager.WithChannel(channel =>
                    channel.RegisterGct(new GctRegistrationRequest
                    {
                        InstanceId = m_KeyData.VdaInstanceId,
                        WorkerId = InformationManager.ServerConnectionWorkerId,
                        CvadControlPlaneUrl = m_KeyData.SiteAddress,
                        Signature = signature,
                        UsePreviousPublicKey = m_KeyData.NewPublicKey != null
                    }));

                // The result string is parsed case-insensitively; a string that names no member
                // counts as a failed registration.
                if (!Enum.TryParse<GctRegistrationReplyResult>(registerGctReply.Result, true, out var gctRegistrationReplyResult))
                {
                    Log.BrokerAgent.TraceError($"{nameof(NgsBootstrap)}.{nameof(RegisterGct)}: Failed to convert result into enum value. Result string: {registerGctReply.Result}");
                    gctRegisterCallFailing = true;
                    return OptionalUtils.Empty<string>();
                }

                if (gctRegistrationReplyResult != GctRegistrationReplyResult.Successful)
                {
                    Log.BrokerAgent.TraceError($"{nameof(NgsBootstrap)}.{nameof(RegisterGct)}: Failed to register GCT. Result: {registerGctReply.Result}, Details: {registerGctReply.FailureReason}");
                    gctRegisterCallFailing = true;
                    return OptionalUtils.Empty<string>();
                }

                // Only a successful registration clears the failure flag read by
                // CheckStoredGctData.
                gctRegisterCallFailing = false;
                return registerGctReply.Gct;
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceError($"{nameof(NgsBootstrap)}.{nameof(RegisterGct)}: An error occurred while attempting to register GCT. Details: {e}");
                gctRegisterCallFailing = true;
                return OptionalUtils.Empty<string>();
            }
        }

        /// <summary>
        /// Asks the control plane to sign the VDA public key, using the same signed-request pattern
        /// as RegisterGct, and returns the signed key string or empty on an unknown or unsuccessful
        /// result or any exception.
        /// </summary>
        private static Optional<string> SignKey()
        {
            try
            {
                string signature;
                using (var request = new RequestMessage
                {
                    Method = RequestMethod.POST,
                    Uri = m_KeyData.SiteAddress
                })
                {
                    signature = GctUtils.CreateCcAuthHeader(request, m_KeyData.PrivateKey, m_KeyData.ServiceName, m_KeyData.VdaInstanceId);
                }

                // connect to control plane to sign VDA public key
                var signKeyReply = InformationManager.RegistrationManager.WithChannel(channel =>
                    channel.SignKey(new KeySignRequest
                    {
                        InstanceId = m_KeyData.VdaInstanceId,
                        WorkerId = InformationManager.ServerConnectionWorkerId,
                        CvadControlPlaneUrl = m_KeyData.SiteAddress,
                        Signature = signature,
                        UsePreviousPublicKey = m_KeyData.NewPublicKey != null
                    }));

                if (!Enum.TryParse<KeySignReplyResult>(signKeyReply.Result, true, out var keySignReplyResult))
                {
                    Log.BrokerAgent.TraceError($"{nameof(NgsBootstrap)}.{nameof(SignKey)}: Failed to convert result into enum value. Result string: {signKeyReply.Result}");
                    // Unlike RegisterGct, failures here do not touch gctRegisterCallFailing.
                    return OptionalUtils.Empty<string>();
                }
                if (keySignReplyResult != KeySignReplyResult.Successful)
                {
                    Log.BrokerAgent.TraceError($"{nameof(NgsBootstrap)}.{nameof(SignKey)}: Failed to sign key. Result: {signKeyReply.Result}, Details: {signKeyReply.FailureReason}");
                    return OptionalUtils.Empty<string>();
                }

                Log.BrokerAgent.TraceInformation($"{nameof(NgsBootstrap)}.{nameof(SignKey)}: Successfully signed VDA public key.");
                // The signed key is base64 of UTF-8 JSON, as the callers decode it into
                // SignedJwkPublicKey.
                return signKeyReply.SignedKey;
            }
            catch (Exception e)
            {
                Log.BrokerAgent.TraceError($"{nameof(NgsBootstrap)}.{nameof(SignKey)}: An error occurred. Details: {e}");
                return OptionalUtils.Empty<string>();
            }
        }
    }
}
