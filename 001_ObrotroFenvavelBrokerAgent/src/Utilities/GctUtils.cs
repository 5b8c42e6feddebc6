using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrotro.Fenvavel.ADSupport;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using Obrotro.CloudServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Obrotro.CloudServices.Security.CCAuth;
using Obrotro.CloudServices.Security.CCAuth.Cryptography;
using Obrotro.CloudServices.Security.CCAuth.Net;
using Microsoft.IdentityModel.Tokens;

namespace Obrotro.Fenvavel.BrokerAgent.Utilities
{
    /// <summary>
    /// This class contains support methods for the GCT management in BrokerAgent.
    /// </summary>
    public static class GctUtils
    {
        /// <summary>
        /// The file holds the serialized GctData after DPAPI protection, in the persistent data
        /// folder next to keydata.json.
        /// </summary>
        private const string GctDataFilename = "gctdata.json";

        /// <summary>
        /// Encapsulates HttpRequestMessage with CCAuth using CC NET API.
        /// </summary>
        /// <param name="request">Request message with target URI, HTTP verb and content to be included.</param>
        /// <param name="privateKey">VDA Private Key</param>
        /// <param name="serviceName">Name of the background service</param>
        /// <param name="serviceInstanceId">Unique id of the machine</param>
        /// <returns>Return the modified RequestMessage with CCAuth headers added to it.</returns>
        public static string CreateCcAuthHeader(RequestMessage request, string privateKey, string serviceName,
            string serviceInstanceId)
        {
            // The signer is disposed only after the handle that uses it, because the handle is
            // nested inside this using block.
            using (var signer = new RSASigner(privateKey))
            {
                // Create a new CCAuth handle with the private key, ServiceName and ServiceInstanceId and Algorithm.
                var configOptions = new CCAuthHandleOptions
                {
                    ConfigurationOptions = new CCAuthOptions
                    {
                        SigningAlgorithm = SigningAlgorithm.RSA_SHA_256,
                        ServiceName = serviceName,
                        ServiceInstanceId = serviceInstanceId
                    },
                    Signer = signer
                };

                // The handle is built per call, so each header is signed with whichever private
                // key the caller passes in.
                using (var authHandle = new CCAuthHandle(configOptions))
                {
                    var token = authHandle.CreateServiceKey(request);
                    // Only the header string is returned; the request passed in is not changed
                    // here, despite the summary.
                    return CCAuthHandle.CreateAuthorizationHeader(null, token);
                }
            }
        }

        /// <summary>
        /// Write the twice encrypted GCT data to the file system.
        /// </summary>
        public static void WriteGctData(string gctResponse, Gct decodedTicket, DateTime ticketReceived,
            string signedVdaPublicKey, SignedJwkPublicKey signedVdaPublicKeyDecoded, IList<SignedJwkPublicKey> rotPublicKeys)
        {
            var gctData = new GctData
            {
                GctResponse = gctResponse,
                TicketDecoded = decodedTicket,
                TicketReceived = ticketReceived,
                SignedVdaPublicKey = signedVdaPublicKey,
                SignedVdaPublicKeyDecoded = signedVdaPublicKeyDecoded,
                RoTPublicKeys = rotPublicKeys,
            };

            // This path must match the one in ReadGctData, or the Update methods will treat the
            // data as missing.
            var path = Path.Combine(AgentSupportMethods.PersistentDataLocation, GctDataFilename);
            byte[] rawData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(gctData));

            // The entropy stays null on Windows, so Read and Write must derive it the same way on
            // each platform, or unprotect fails.
            byte[] entropyBytes = null;

            // On Linux this needs keydata.json to be readable first, because GetVdaInstanceId
            // throws when the key data is absent.
            if (InformationManager.g_BrokerAgentOS == BrokerAgentOS.Linux)
            {
                // On Linux, DPAPI uses VDA instance id as entropy bytes to enhance protection
                var sid = InformationManager.g_SidFactory.NewInstance(GetVdaInstanceId());
                entropyBytes = new byte[sid.BinaryLength()];
                sid.GetBinaryForm(entropyBytes, 0);
            }

            // The stored bytes are protected twice only in the sense that DpApiProtect is applied;
            // if the VDA instance id changes, old files can no longer be read on Linux.
            var encryptedTwice = AgentSupportMethods.DpApiProtect(rawData, entropyBytes);

            // The file is written first and restricted afterwards, so for a short time it has the
            // default permissions of the folder.
            File.WriteAllBytes(path, encryptedTwice);
            // A chmod failure is only logged and does not throw, so the write is still treated as
            // done.
            if (InformationManager.g_BrokerAgentOS == BrokerAgentOS.Linux)
            {
                // Octal 0600 is 384 in decimal: read and write for the owner only.
                if (Posix.chmod(path, Convert.ToInt32("0600", 8)) != 0)
                {
                    Log.BrokerAgent.TraceError("GctUtils.WriteGctData: Failed to set file permissions");
                }
            }
            else
            {
                // The rules are added to the existing ACL with inheritance turned off, so any
                // explicit entries already on the file stay.
                var fileInfo = new FileInfo(path);
                var accessControl = fileInfo.GetAccessControl();

                // Disable file inheritance.
                accessControl.SetAccessRuleProtection(true, false);

                // Only NT AUTHORITY\SYSTEM and NT SERVICE\BrokerAgent should have access to this file
                accessControl.AddAccessRule(new FileSystemAccessRule(new NTAccount("NT AUTHORITY", "SYSTEM"),
                    FileSystemRights.FullControl, AccessControlType.Allow));
                accessControl.AddAccessRule(new FileSystemAccessRule(new NTAccount("NT SERVICE", "BrokerAgent"),
                    FileSystemRights.FullControl, AccessControlType.Allow));

                fileInfo.SetAccessControl(accessControl);
            }
        }

        /// <summary>
        /// Outcomes run from the least work to the most: reuse everything, fetch only a ticket, or
        /// fetch both a ticket and a signed key.
        /// </summary>
        public enum GctDataCheckResult
        {
            CanReuseData,
            NeedNewGct,
            NeedNewGctAndSignedKey
        }

        /// <summary>
        /// Reads the twice-encrypted GCT data from the file system and return the decrypted GctData object
        /// </summary>
        /// <returns>The GctData, if one exists. Otherwise, returns an empty Optional.</returns>
        public static Optional<GctData> ReadGctData()
        {
            var path = Path.Combine(AgentSupportMethods.PersistentDataLocation, GctDataFilename);
            // Every failure, including a bad entropy or corrupt JSON, gives an empty Optional
            // rather than an exception; callers cannot tell missing from unreadable except through
            // the log.
            try
            {
                var encryptedTwice = File.ReadAllBytes(path);

                byte[] entropyBytes = null;

                if (InformationManager.g_BrokerAgentOS == BrokerAgentOS.Linux)
                {
                    // On Linux, DpApiProtect uses VDA instance id as entropy bytes to enhance protection
                    var sid = InformationManager.g_SidFactory.NewInstance(GetVdaInstanceId());
                    entropyBytes = new byte[sid.BinaryLength()];
                    sid.GetBinaryForm(entropyBytes, 0);
                }

                var rawData = AgentSupportMethods.DpApiUnprotect(encryptedTwice, entropyBytes);

                // A file holding the JSON literal null deserializes to null and is returned as is.
                return JsonConvert.DeserializeObject<GctData>(Encoding.UTF8.GetString(rawData));
            }
            catch (FileNotFoundException)
            {
                Log.BrokerAgent.TraceInformation("GctUtils.ReadGctData: Existing GCT data not found.");
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("GctUtils.ReadGctData: Failed to read GCT data. Details: {0}", ex);
            }
            
            return OptionalUtils.Empty<GctData>();
        }

        /// <summary>
        /// Overwrites the stored GCT and its creation time (from reading and rewriting the GctData file).
        /// Call this after a successful GCT renewal.
        /// </summary>
        /// <param name="gctResponse">The full response from the GCT register API</param>
        /// <param name="ticketDecoded">The decoded GCT</param>
        /// <param name="ticketReceived">The time the GCT was received from NGS Central</param>
        public static void UpdateGct(string gctResponse, Gct ticketDecoded, DateTime ticketReceived)
        {
            Log.BrokerAgent.TraceInformation("GctUtils.UpdateGct: Enter");
            // Each Update method reads, changes one part and writes the whole file back, so two
            // updates running at once can lose one another's change.
            var existingData = ReadGctData();
            // If the file cannot be read, nothing is written, so there is no partial GctData that
            // lacks its keys.
            if (!existingData.HasValue)
            {
                Log.BrokerAgent.TraceError("GctUtils.UpdateGct: GCT data file could not be read.");
                return;
            }
            WriteGctData(gctResponse, ticketDecoded, ticketReceived, existingData.Value.SignedVdaPublicKey,
                existingData.Value.SignedVdaPublicKeyDecoded, existingData.Value.RoTPublicKeys);
            Log.BrokerAgent.TraceInformation("GctUtils.UpdateGct: Exit");
        }

        /// <summary>
        /// Overwrites the stored VDA signed public key with the new key.
        /// Call this after a successful key renewal.
        /// </summary>
        public static void UpdateSignedKey(string newSignedKey, SignedJwkPublicKey newSignedKeyDecoded)
        {
            var existingData = ReadGctData();
            if (!existingData.HasValue)
            {
                Log.BrokerAgent.TraceError("GctUtils.UpdateSignedKey: GCT data file could not be read.");
                return;
            }
            WriteGctData(existingData.Value.GctResponse, existingData.Value.TicketDecoded,
                existingData.Value.TicketReceived, newSignedKey, newSignedKeyDecoded,
                existingData.Value.RoTPublicKeys);
        }

        /// <summary>
        /// Updates the stored RoT Public Keys (e.g. in the event of key rotation).
        /// </summary>
        public static void UpdateRoTPublicKeys(IList<SignedJwkPublicKey> rotPublicKeys)
        {
            var existingData = ReadGctData();
            if (!existingData.HasValue)
            {
                Log.BrokerAgent.TraceError("GctUtils.UpdateRoTPublicKeys: GCT data file could not be read.");
                return;
            }
            WriteGctData(existingData.Value.GctResponse, existingData.Value.TicketDecoded,
                existingData.Value.TicketReceived, existingData.Value.SignedVdaPublicKey,
                existingData.Value.SignedVdaPublicKeyDecoded, rotPublicKeys);
        }

        /// <summary>
        /// Given a Base-64 encoded RSA private key, returns a JSON string with a Base-64 encoded JWK private key
        /// </summary>
        public static string ToJwkPrivateKeyBase64(string rsaPrivateKeyBase64)
        {
            // Each field is Base64 here and is turned into Base64url, as JWK needs; for example,
            // the Base64 string "+/8=" becomes "-_8".
            var rsaPrivate = RsaPrivateKey.FromBase64(rsaPrivateKeyBase64);

            var jwkStr = JsonConvert.SerializeObject(new JwkPrivateKey
            {
                Kty = "RSA",
                N = Base64UrlEncoder.Encode(Convert.FromBase64String(rsaPrivate.Modulus)),
                E = Base64UrlEncoder.Encode(Convert.FromBase64String(rsaPrivate.Exponent)),
                D = Base64UrlEncoder.Encode(Convert.FromBase64String(rsaPrivate.D)),
                P = Base64UrlEncoder.Encode(Convert.FromBase64String(rsaPrivate.P)),
                Q = Base64UrlEncoder.Encode(Convert.FromBase64String(rsaPrivate.Q)),
                Dp = Base64UrlEncoder.Encode(Convert.FromBase64String(rsaPrivate.DP)),
                Dq = Base64UrlEncoder.Encode(Convert.FromBase64String(rsaPrivate.DQ)),
                Qi = Base64UrlEncoder.Encode(Convert.FromBase64String(rsaPrivate.InverseQ))
            });

            // The JWK JSON is wrapped once more in standard Base64, not Base64url, for the caller.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(jwkStr));
        }

        /// <summary>
        /// Given a Base-64 encoded RSA public key, returns a JWK public key object
        /// </summary>
        public static JwkPublicKey ToJwkPublicKey(string rsaPublicKeyBase64)
        {
            var rsaPublic = RsaPublicKey.FromBase64(rsaPublicKeyBase64);

            return new JwkPublicKey
            {
                Kty = "RSA",
                N = Base64UrlEncoder.Encode(Convert.FromBase64String(rsaPublic.Modulus)),
                E = Base64UrlEncoder.Encode(Convert.FromBase64String(rsaPublic.Exponent))
            };       
        }

        /// <summary>
        /// Given a GCT, an NGS public key and a VDA public key, this function decodes and validates the contents of the GCT.
        /// </summary>
        /// <param name="ticketStr">Base64url-encoded GCT string issued by NGS Central (i.e. encoded Gct object, encoded header and NGS signature)</param>
        /// <param name="ngsPublicKey">Signed NGS public key issued by NGS Central</param>
        /// <param name="rotPublicKeys">Signed NGS RoT public keys issued by NGS Central</param>
        public static Optional<Gct> DecodeTicket(string ticketStr, SignedJwkPublicKey ngsPublicKey, IList<SignedJwkPublicKey> rotPublicKeys)
        {
            // First find the RoTKey that signed the NGS key and verify the NGS key's signature

            var rotPublicKey = rotPublicKeys.FirstOrDefault(key => key.Key.Kid == ngsPublicKey.Signature.Kid);
            // The NGS key is accepted only if its signing kid is found among the RoT keys.
            if (rotPublicKey == null)
            {
                Log.BrokerAgent.TraceError("GctUtils.DecodeTicket: Key used to sign NGS public key was not found in list of RoT public keys.");
                return OptionalUtils.Empty<Gct>();
            }

            if (!ValidatePublicKeySignature(ngsPublicKey, rotPublicKey))
            {
                Log.BrokerAgent.TraceError("GctUtils.DecodeTicket: Failed to verify signature of NGS public key.");
                return OptionalUtils.Empty<Gct>();
            }

            // Second verify the ticket contents using the NGS public key

            using (var ngsPublicRsa = new RSAOpenSsl(2048))
            {
                // Importing only the modulus and exponent replaces the 2048-bit key made by the
                // constructor, so the real size comes from N.
                ngsPublicRsa.ImportParameters(new RSAParameters
                {
                    Exponent = Base64UrlEncoder.DecodeBytes(ngsPublicKey.Key.E),
                    Modulus = Base64UrlEncoder.DecodeBytes(ngsPublicKey.Key.N)
                });

                // The ticket must have the form header.payload.signature; fewer than three parts
                // throws IndexOutOfRangeException, which is not caught here.
                var ticketParts = ticketStr.Split('.');
                var ticketSignature = Base64UrlEncoder.DecodeBytes(ticketParts[2]);
                // The signature covers the Base64url text of the header and payload as received,
                // so it must not be decoded and encoded again before checking.
                var ticketContents = Encoding.UTF8.GetBytes(ticketParts[0] + '.' + ticketParts[1]);

                if (!ngsPublicRsa.VerifyData(ticketContents, ticketSignature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    Log.BrokerAgent.TraceError("GctUtils.DecodeTicket: Failed to verify signature of GCT.");
                    return OptionalUtils.Empty<Gct>();
                }

                // The ticket is verified, decode and return the Gct object
                return JsonConvert.DeserializeObject<Gct>(Base64UrlEncoder.Decode(ticketParts[1]));
            }
        }

        /// <summary>
        /// This method uses the RoT public key to verify the signature of the NGS public key received from NGS Central.
        /// </summary>
        /// <param name="publicKey">Public key returned from GCTService to which the VDA public key has been added</param>
        /// <param name="rotPublicKey">RoT Public Key received from NGS Central</param>
        /// <returns>The result of the signature validation.</returns>
        public static bool ValidatePublicKeySignature(SignedJwkPublicKey publicKey, SignedJwkPublicKey rotPublicKey)
        {
            // Extract the key from the public key
            var keyString = JsonConvert.SerializeObject(publicKey.Key, new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Formatting = Formatting.None
            });

            // The signed bytes are this re-serialization, so the camelCase names, the property
            // order and the lack of whitespace must match what the signer produced.
            var keyBytes = Encoding.ASCII.GetBytes(keyString);
            var signatureBytes = Base64UrlEncoder.DecodeBytes(publicKey.Signature.Value);

            // Verify the signature of the key
            using (var rotRsa = new RSAOpenSsl(2048))
            {
                rotRsa.ImportParameters(new RSAParameters()
                {
                    Exponent = Base64UrlEncoder.DecodeBytes(rotPublicKey.Key.E),
                    Modulus = Base64UrlEncoder.DecodeBytes(rotPublicKey.Key.N)
                });

                return rotRsa.VerifyData(keyBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        /// <summary>
        /// This function examines the geo RoT public keys and returns the instructions for rotating keys
        /// </summary>
        /// <returns>
        /// NoRotate if no rotation is required, SingleRotate if just one key should be added/removed, or
        /// DoubleRotate if both keys need renewal.
        /// </returns>
        public enum RotationStatus
        {
            NoRotate,
            SingleRotate,
            DoubleRotate
        }


        /// <summary>
        /// This function checks if a rotation of the RoT keys is required by comparing the currently stored list with
        /// the provided list of public keys. For each public key, if the key doesn't appear in the list exactly twice
        /// indicates that rotation is needed.
        /// </summary>
        /// <param name="currentKeys">Current RoT keys</param>
        /// <param name="receivedKeys">RoT keys received from registration endpoint</param>
        /// <param name="geo">Target geo entity (e.g. "us")</param>
        /// <returns>Rotation as illustrated by the instructions above</returns>
        public static RotationStatus CheckRotationStatus(IList<SignedJwkPublicKey> currentKeys,
            IList<SignedJwkPublicKey> receivedKeys, string geo)
        {
            // Only keys whose OwningEntity equals geo are compared; keys of other geos never
            // affect the result.
            var currGeoKids = (from key in currentKeys where key.Key.OwningEntity == geo select key.Key.Kid);
            var recvdGeoKids = (from key in receivedKeys where key.Key.OwningEntity == geo select key.Key.Kid);

            // Intersect removes duplicates, so the count is the number of distinct kids held by
            // both lists: 2 means unchanged, 1 means one key changed, and 0 means both changed.
            var sameKidsCount = currGeoKids.Intersect(recvdGeoKids).Count();
            // Exactly two RoT keys per geo are expected; three shared kids would still give
            // DoubleRotate.
            if (sameKidsCount == 2)
            {
                return RotationStatus.NoRotate;
            }

            if (sameKidsCount == 1)
            {
                return RotationStatus.SingleRotate;
            }

            return RotationStatus.DoubleRotate;
        }

        /// <summary>
        /// This function checks to see if the GCT needs renewing - if less than half the GCT lifetime is left,
        /// return true. If the register call failed, returns whether the GCT has expired.
        /// </summary>
        /// <param name="gctData">Cached GCT data</param>
        /// <param name="gctRegisterCallFailing">Whether the preceding GCT register call failed</param>
        /// <returns>True if GCT should be renewed, false otherwise.</returns>
        public static bool ShouldRenewGct(GctData gctData, bool gctRegisterCallFailing)
        {
            // Exp and TicketReceived are compared with DateTime.UtcNow, so both are taken to be in
            // UTC.
            var gctExpirationTime = gctData.TicketDecoded.Exp;
            var gctReceiveTime = gctData.TicketReceived;

            // The value is in hours despite its name. For example, received at 00:00 and expiring
            // at 24:00 gives 12, so renewal starts after 12:00.
            var halfGctLifetimeMinutes = gctExpirationTime.Subtract(gctReceiveTime).TotalHours / 2;

            // While registration is failing, the ticket is kept until it has expired, so it is not
            // dropped before a new one can be had.
            if (gctRegisterCallFailing)
            {
                return gctExpirationTime < DateTime.UtcNow;
            }

            return gctExpirationTime.Subtract(DateTime.UtcNow).TotalHours < halfGctLifetimeMinutes;
        }

        /// <summary>
        /// This function checks if the stored GCT and signed public key are still valid according to the current state of the VDA. 
        /// Checks if:
        /// * VDA key changed --> need new GCT/signed public key
        /// * VDA key changed / signature changed than key signature not valid --> need new GCT/signed public key
        /// * GCT is within half of its remaining validity time --> need new GCT
        /// </summary>
        /// /// <param name="gctRegisterCallFailing">Whether the preceding GCT register call failed</param>
        public static GctDataCheckResult CheckStoredGctData(GctData gctData, JwkPublicKey currentVdaPublicKey, IList<SignedJwkPublicKey> rotPublicKeys, bool gctRegisterCallFailing)
        {
            try
            { 
                // The key check runs before the signature check, because a new local key makes the
                // stored signature useless no matter what.
                var signedPublicJwk = gctData.SignedVdaPublicKeyDecoded.Key;
                if (signedPublicJwk.N != currentVdaPublicKey.N || signedPublicJwk.E != currentVdaPublicKey.E)
                {
                    Log.BrokerAgent.TraceInformation("NgsBootstrap.CanUseStoredGctData: Current VDA public key differs from the persisted one, new GCT and signed key are required");
                    return GctDataCheckResult.NeedNewGctAndSignedKey;
                }

                var signedVdaPublicKey = gctData.SignedVdaPublicKeyDecoded;
                var rotPublicKey = rotPublicKeys.FirstOrDefault(key => key.Key.Kid == signedVdaPublicKey.Signature.Kid);
                // A missing signing kid, for example after both RoT keys have rotated, is treated
                // the same as a bad signature.
                if (rotPublicKey == null || !GctUtils.ValidatePublicKeySignature(signedVdaPublicKey, rotPublicKey))
                {
                    Log.BrokerAgent.TraceInformation("NgsBootstrap.CanUseStoredGctData: VDA public key signature is not valid for current RoT public keys, new GCT and signed key are required");
                    return GctDataCheckResult.NeedNewGctAndSignedKey;
                }

                if (ShouldRenewGct(gctData, gctRegisterCallFailing))
                {
                    Log.BrokerAgent.TraceInformation(
                        "NgsBootstrap.CanUseStoredGctData: Persisted GCT has expired or does not have sufficient validity time left, new GCT is required.");
                    return GctDataCheckResult.NeedNewGct;
                }

                return GctDataCheckResult.CanReuseData;
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("NgsBootstrap.CanUseStoredGctData: {0}", ex);
                return GctDataCheckResult.NeedNewGctAndSignedKey;
            }
        }

        /// <summary>
        /// Get vda instance id
        /// </summary>
        /// <returns>vda instance id</returns>
        private static string GetVdaInstanceId()
        {
            var keyData = KeyUtils.ReadKeyData();
            if (keyData.HasValue)
            {
                return keyData.Value.VdaInstanceId;
            }

            // Throwing here makes reading or writing GctData on Linux fail when there is no key
            // data.
            throw new InvalidOperationException("Failed to get VDA instance id from key data");
        }
    }
}
