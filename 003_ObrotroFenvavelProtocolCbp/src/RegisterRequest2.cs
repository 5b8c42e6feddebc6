/*
 * Registration payload carrying an Id and RegisterReason, the service references and capability
 * descriptions offered, and the replicas already tried plus the current one. It also holds
 * optional worker details, policy Guids, a hygiene blob, a transaction Guid and an embedded
 * QueryAllSessionsReply2. The Order values split the members into groups written in sequence:
 * unordered members first, then Order 1, 2 and 3, each group alphabetical inside. Members marked
 * IsRequired = true make deserialization fail when their element is missing.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class RegisterRequest2 : IExtensibleDataObject
    {
        ExtensionDataObject extData;
        string id;
        RegisterReason registerReason;
        IList<ServiceReference> replicasTried;
        ServiceReference currentReplica;
        IList<ServiceReference> services;
        IList<CapabilityDescription> capabilities;
        IList<string> workerCapabilities;
        XmlElement workerInformation;
        int credentialSecurityVersion;
        IList<Guid> policies;
        byte[] hygieneBlob;
        QueryAllSessionsReply2 queryAllSessionsResults;
        Guid transactionId;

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

        /// <summary>
        /// Required, and with the default EmitDefaultValue a null Id is still written as a nil
        /// element, which counts as present.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Id
        {
            get
            {
                return id;
            }

            set
            {
                id = value;
            }
        }

        [DataMember(IsRequired = true)]
        public RegisterReason Reason
        {
            get
            {
                return registerReason;
            }

            set
            {
                registerReason = value;
            }
        }

        /// <summary>
        /// Required like Id: a null list passes the check on read because it is emitted as nil, but
        /// the element itself cannot be left out.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IList<ServiceReference> Services
        {
            get
            {
                return services;
            }

            set
            {
                services = value;
            }
        }

        /// <summary>
        /// Alphabetical order puts Capabilities first on the wire, ahead of CurrentReplica, Id,
        /// Reason, ReplicasTried, Services and WorkerInformation.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IList<CapabilityDescription> Capabilities
        {
            get
            {
                return capabilities;
            }

            set
            {
                capabilities = value;
            }
        }

        /// <summary>
        /// Gets or sets the worker information.
        /// </summary>
        /// <value>
        /// The worker information.
        /// </value>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public XmlElement WorkerInformation
        {
            // The XmlElement is embedded inside the message as raw XML and is omitted entirely
            // when null.
            get
            {
                return workerInformation;
            }

            set
            {
                workerInformation = value;
            }
        }

        /// <summary>
        /// Optional list of replicas tried.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IList<ServiceReference> ReplicasTried
        {
            // Marked IsRequired = true, so a sender must write this element even with no replicas
            // to list, and null goes out as a nil element.
            get
            {
                return replicasTried;
            }

            set
            {
                replicasTried = value;
            }
        }

        /// <summary>
        /// Optional current replica registered.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public ServiceReference CurrentReplica
        {
            get
            {
                return currentReplica;
            }

            set
            {
                currentReplica = value;
            }
        }

        /// <summary>
        /// Order = 1 places this after every unordered member. Together with
        /// CredentialSecurityVersion and Policies it forms the first ordered group, written as
        /// CredentialSecurityVersion, Policies, WorkerCapabilities.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public IList<string> WorkerCapabilities
        {
            get
            {
                return workerCapabilities;
            }

            set
            {
                workerCapabilities = value;
            }
        }

        /// <summary>
        /// Gets or sets the credential security version.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public int CredentialSecurityVersion
        {
            // A value of 0 equals the int default and is not written, so a reader sees 0 either
            // way.
            get
            {
                return credentialSecurityVersion;
            }

            set
            {
                credentialSecurityVersion = value;
            }
        }

        /// <summary>
        /// Gets or sets the policies.
        /// </summary>
        /// <value>
        /// The policies.
        /// </value>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public IList<Guid> Policies
        {
            get
            {
                return policies;
            }

            set
            {
                policies = value;
            }
        }

        /// <summary>
        /// Gets or sets the hygiene blob.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 2)]
        public byte[] HygieneBlob
        {
            // Shares Order 2 with TransactionId, and alphabetical order writes HygieneBlob first.
            // A null array is omitted.
            get
            {
                return hygieneBlob;
            }
            set
            {
                hygieneBlob = value;
            }
        }

        /// <summary>
        /// Gets or sets the query all sessions results, which can be used instead of a subsequent call to QueryAllSessions.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 3)]
        public QueryAllSessionsReply2 QueryAllSessionsResult
        {
            // Order 3 makes this the last element of the request, and it is omitted when null.
            get
            {
                return queryAllSessionsResults;
            }

            set
            {
                queryAllSessionsResults = value;
            }
        }

        /// <summary>
        /// Gets or sets transaction Id for this registration request. Together with the Id identifies a unique session transaction from the MA.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 2)]
        public Guid TransactionId
        {
            // Guid.Empty is the default and is left out, so a request built without setting this
            // carries no TransactionId element and reads back as Guid.Empty.
            get
            {
                return transactionId;
            }

            set
            {
                transactionId = value;
            }
        }
    }
}
