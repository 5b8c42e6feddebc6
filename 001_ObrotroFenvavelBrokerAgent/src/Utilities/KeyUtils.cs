/*
 * Stores the agent's key pair, instance id and site settings in keydata.json under the persistent
 * data location, and generates instance ids. WriteKeyData serializes a KeyData to plain JSON,
 * replacing any earlier file, then narrows access: mode 0600 on Linux, or elsewhere an ACL with
 * inheritance cut off that allows SYSTEM and the BrokerAgent service. ReadKeyData returns an empty
 * Optional when the file is missing or unreadable, so callers check HasValue. On Linux, GctUtils
 * uses the VdaInstanceId read from here as DPAPI entropy, so changing it leaves stored GCT data
 * undecryptable.
 */
using Obrotro.Fenvavel.ADSupport;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using Obrotro.CloudServices;
using Newtonsoft.Json;

namespace Obrotro.Fenvavel.BrokerAgent.Utilities
{
    /// <summary>
    /// Descriptor for the data to store and retrieve across reboots.
    /// </summary>
    public class KeyData
    {
        public string PublicKey { get; set; }
        public string PrivateKey { get; set; }
        /// <summary>
        /// Built by GenerateVdaInstanceId: a GUID, plus '-' and the computer SID when domain
        /// joined.
        /// </summary>
        public string VdaInstanceId { get; set; }
        /// <summary>
        /// WriteKeyData always fills this from the ServiceName constant; it has no parameter for
        /// it.
        /// </summary>
        public string ServiceName { get; set; }
        public DateTime Timestamp { get; set; }
        public string CustomerId { get; set; }
        public string SiteAddress { get; set; }
        public string VirtualSiteId { get; set; }
        public bool McsProvisioned { get; set; }
        /// <summary>
        /// This and the two fields after it are optional in WriteKeyData and are stored as null,
        /// null and default(DateTime) when omitted.
        /// </summary>
        public string NewPublicKey { get; set; }
        public string NewPrivateKey { get; set; }
        public DateTime NewTimestamp { get; set; }
    }

    /// <summary>
    /// This class contains helper methods for key management in BrokerAgent.
    /// </summary>
    public static class KeyUtils
    {
        public const string ServiceName = "vdaservice";
        public const int KeyValidityLengthDays = 180;

        /// <summary>
        /// Unlike gctdata.json, which GctUtils DPAPI-protects, this file is written as plain JSON,
        /// private keys included.
        /// </summary>
        private const string KeyDataFilename = "keydata.json";

        /// <summary>
        /// Write the key data to the file system.
        /// </summary>
        public static void WriteKeyData(string publicKey, string privateKey, string vdaInstanceId, string customerId, string siteAddress, string virtualSiteId, DateTime timestamp, bool mcsprovisioned, string newPublicKey = null, string newPrivateKey = null, DateTime newTimestamp = default(DateTime))
        {
            var keyData = new KeyData
            {
                PublicKey = publicKey,
                PrivateKey = privateKey,
                VdaInstanceId = vdaInstanceId,
                ServiceName = ServiceName,
                Timestamp = timestamp,
                CustomerId = customerId,
                SiteAddress = siteAddress,
                VirtualSiteId = virtualSiteId,
                McsProvisioned = mcsprovisioned,
                NewPublicKey = newPublicKey,
                NewPrivateKey = newPrivateKey,
                NewTimestamp = newTimestamp
            };

            var path = Path.Combine(AgentSupportMethods.PersistentDataLocation, KeyDataFilename);
            // WriteAllText creates or overwrites the whole file; the access changes below apply
            // only once it exists.
            File.WriteAllText(path, JsonConvert.SerializeObject(keyData));

            if (InformationManager.g_BrokerAgentOS == BrokerAgentOS.Linux)
            {
                // "0600" parsed in base 8 is 384, owner read and write only; a nonzero result is
                // only logged and the method returns normally.
                if (Posix.chmod(path, Convert.ToInt32("0600", 8)) != 0)
                {
                    Log.BrokerAgent.TraceError("GctUtils.WriteKeyData: Failed to set file permissions");
                }
            }
            else
            {
                var fileInfo = new FileInfo(path);
                // Inherited entries are dropped rather than copied, so apart from any explicit
                // entries already present, only the two rules added below grant access.
                var accessControl = fileInfo.GetAccessControl();

                // Disable file inheritance.
                accessControl.SetAccessRuleProtection(true, false);

                // Only NT AUTHORITY\SYSTEM and NT SERVICE\BrokerAgent should have access to this file
                accessControl.AddAccessRule(new FileSystemAccessRule(new NTAccount("NT AUTHORITY", "SYSTEM"),
                    FileSystemRights.FullControl, AccessControlType.Allow));
                accessControl.AddAccessRule(new FileSystemAccessRule(new NTAccount("NT SERVICE", "BrokerAgent"),
                    FileSystemRights.FullControl, AccessControlType.Allow));

                // Nothing changes on disk until this call; errors in this branch throw to the
                // caller, unlike the logged chmod failure.
                fileInfo.SetAccessControl(accessControl);
            }
        }

        /// <summary>
        /// Reads the key data from the file system
        /// </summary>
        /// <returns>The key data, if one exists. Otherwise, returns an empty Optional.</returns>
        public static Optional<KeyData> ReadKeyData()
        {
            var path = Path.Combine(AgentSupportMethods.PersistentDataLocation, KeyDataFilename);
            // A missing file is logged as information and any other failure, such as malformed
            // JSON, as an error; both end in an empty Optional.
            try
            {
                return JsonConvert.DeserializeObject<KeyData>(File.ReadAllText(path));
            }
            catch (FileNotFoundException)
            {
                Log.BrokerAgent.TraceInformation("KeyUtils.ReadKeyData: An existing key data file was not found.");
            }
            catch (Exception ex)
            {
                Log.BrokerAgent.TraceError("KeyUtils.ReadKeyData: Failed to read key data. Details: {0}", ex);
            }
            
            return OptionalUtils.Empty<KeyData>();
        }

        /// <summary>
        /// Generate vda instance id
        /// </summary>
        /// <param name="nonDomainJoined"></param>
        /// <returns>vda instance id</returns>
        public static string GenerateVdaInstanceId(bool nonDomainJoined)
        {
            // Guid.ToString() gives the 36-character hyphenated form; in non-domain-joined mode
            // this is the whole id.
            string vdaInstanceId = Guid.NewGuid().ToString();
            if (!nonDomainJoined)
            {
                using (IAgentADSupportProvider provider = ADSupportUtilities.AgentADSupport.CreateProvider())
                {
                    string computerSid = provider.FindThisComputerSid();
                    if (computerSid != null)
                    {
                        // Concat only if its doman joined mode, partial identifier will still provide uniqueness in non-domain joined scenario.
                        vdaInstanceId += "-" + computerSid.ToString();
                    }
                    else
                    {
                        // Domain-joined mode never falls back to the bare GUID, so a returned id
                        // there always has the form "<guid>-<sid>".
                        throw new InvalidOperationException("Failed to get machine sid for domain joined mode");
                    }
                }
            }

            return vdaInstanceId;
        }
    }
}
