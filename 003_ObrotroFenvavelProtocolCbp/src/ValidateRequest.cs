/*
 * ValidateRequest bundles a WorkerId, an optional LaunchToken, Ticket and LaunchReference, and the
 * client connection details the session claims alongside those detected. It also carries an
 * optional SessionKey Guid and a ConnectionMode string. ClientConnectionInfo gives the claimed
 * client as a name, an address, a hardware id and an int RdsCalId. Both types keep unknown
 * incoming elements in ExtensionData. Unordered members go out alphabetically from
 * ClaimedSessionInformation to WorkerId, followed by SessionKey at Order 1 and ConnectionMode at
 * Order 2.
 */
using System.Runtime.Serialization;
using System.Security.Principal;
using System;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class ValidateRequest : IExtensibleDataObject
    {
        ExtensionDataObject extData;
        string launchReference;
        Ticket ticket;
        string workerId;
        string launchToken;
        ClientConnectionInfo claimedSessionInformation;
        WorkerConnectionInfo detectedSessionInformation;
        Guid sessionKey;
        string connectionMode;
        
        public ExtensionDataObject ExtensionData
        {
            get
            {
                return extData;
            }

            set
            {
                extData = value;
            }
        }

        [DataMember]
        public string WorkerId
        {
            get
            {
                return workerId;
            }

            set
            {
                workerId = value;
            }
        }

        /// <summary>
        /// LaunchToken, Ticket and LaunchReference are each omitted when null, so a request may
        /// carry any subset of them and a reader sees null for the rest.
        /// </summary>
        [DataMember(IsRequired=false, EmitDefaultValue=false)]
        public string LaunchToken
        {
            get
            {
                return launchToken;
            }

            set
            {
                launchToken = value;
            }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public Ticket Ticket
        {
            get
            {
                return ticket;
            }

            set
            {
                ticket = value;
            }
        }

        [DataMember(IsRequired=false, EmitDefaultValue=false)]
        public string LaunchReference
        {
            get
            {
                return launchReference;
            }

            set
            {
                launchReference = value;
            }
        }

        /// <summary>
        /// Plain data member: written as a nil element when null, and a missing element on read
        /// leaves the property null.
        /// </summary>
        [DataMember]
        public ClientConnectionInfo ClaimedSessionInformation
        {
            get
            {
                return claimedSessionInformation;
            }

            set
            {
                claimedSessionInformation = value;
            }
        }

        [DataMember]
        public WorkerConnectionInfo DetectedSessionInformation
        {
            get
            {
                return detectedSessionInformation;
            }

            set
            {
                detectedSessionInformation = value;
            }
        }

        /// <summary>
        /// may not be available at early stage, if requested SessioneKeys is in ValidateRequests
        ///  </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public Guid SessionKey
        {
            // Guid.Empty equals the default and is not written, so a request without a known key
            // carries no SessionKey element.
            get { return sessionKey; }
            set { sessionKey = value; }
        }

        /// <summary>
        /// Last element on the wire because of Order = 2, and a null mode is left out.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 2)]
        public string ConnectionMode
        {
            get
            {
                return connectionMode;
            }
            set
            {
                connectionMode = value;
            }
        }
    }

    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class ClientConnectionInfo : IExtensibleDataObject
    {
        ExtensionDataObject extData;
        string clientName;
        string clientAddress;
        string clientHardwareId;
        int rdsCalId;

        public ExtensionDataObject ExtensionData
        {
            get
            {
                return extData;
            }

            set
            {
                extData = value;
            }
        }

        [DataMember]
        public string ClientName
        {
            get
            {
                return clientName;
            }

            set
            {
                clientName = value;
            }
        }

        [DataMember]
        public string ClientAddress
        {
            get
            {
                return clientAddress;
            }

            set
            {
                clientAddress = value;
            }
        }

        /// <summary>
        /// The wire element name follows the property spelling, ClientHardwareID, not the field's.
        /// </summary>
        [DataMember]
        public string ClientHardwareID
        {
            get
            {
                return clientHardwareId;
            }

            set
            {
                clientHardwareId = value;
            }
        }

        /// <summary>
        /// An int with no EmitDefaultValue setting, so 0 is always written. A reader cannot tell 0
        /// from a missing element, which also reads as 0.
        /// </summary>
        [DataMember]
        public int RdsCalId
        {
            get
            {
                return rdsCalId;
            }

            set
            {
                rdsCalId = value;
            }
        }
    }
}
