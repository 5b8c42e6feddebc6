/*
 * Request for the prepare step of a launch or reconnect. It carries the ticket or tokens that
 * identify the launch, the user and credential data, session options and settings, and tenant
 * details. Almost every member is optional and marked EmitDefaultValue = false, so only values
 * other than null, false, zero or Guid.Empty reach the XML; Timeout and DirtyWorkstationOnConnect
 * are always written. Element order follows the serializer's rule: members with no Order come
 * first, then the groups for Order 2 to 6, with each group written alphabetically by property
 * name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace="http://schemas.obrotro.com/CBP")]
    public class PrepareRequest : IExtensibleDataObject
    {        
        /// <summary>
        /// Backing fields for the properties below. Each property is a plain get/set with no
        /// checks, so a caller can set any mix of ticket, launch token, reservation token and
        /// brokering token.
        /// </summary>
        private Ticket ticket;
        private int timeout;
        private string launchToken;
        private ReservationToken reservationToken;
        private string brokeringToken;
        private bool dirtyWorkstationOnConnect;
        private IList<ServiceReference> ticketServices;
        private IList<AddressType> addressTypesRequested;
        private IList<KeyValuePair<string, string>> sessionProperties;
        private System.Xml.XmlElement settings;
        private string protocol;
        private IList<ReverseSeamlessApp> reverseSeamlessApps;
        private ResourceDetails resourceDetails;
        private byte[] encryptedPassword;
        private string credentialsType;
        private string userName;
        private string domain;
        private byte[] ticketHash;
        private byte[] launchRefHash;
        private Guid sessionKey;
        private string sessionSharingKey;
        private bool isReconnect;
        private bool isSessionSharingAppLaunch;
        private IList<CommandQueueMessage> messages;
        private bool isAnonymous;
        private string connectionMode;
        private bool sessionToLingerAfterLastApp;
        private bool disableAnonymousAutoLogoff;
        private Guid tenantId;
        private string userId;
        private IEnumerable<KeyValuePair<string, string>> sessionData;
        private string userToken;
        private string transactionId;

        ExtensionDataObject extData;
        public ExtensionDataObject ExtensionData
        {
            get { return extData; }
            set { extData = value; }
        }

       
        /// <summary>
        /// Ticket, LaunchToken, ReservationToken and BrokeringToken are each optional and omitted
        /// when null; the class does not require any one of them to be present.
        /// </summary>
        [DataMember(IsRequired=false, EmitDefaultValue = false)]
        public Ticket Ticket
        {
            get { return ticket; }
            set { ticket = value; }
        }

        /// <summary>
        /// Timeout has plain DataMember defaults: it is written even when 0, and left at 0 if the
        /// element is missing on read.
        /// </summary>
        [DataMember]
        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        [DataMember(IsRequired=false, EmitDefaultValue = false)]
        public string LaunchToken
        {
            get { return launchToken; }
            set { launchToken = value; }
        }

        [DataMember(IsRequired=false, EmitDefaultValue = false)]
        public ReservationToken ReservationToken
        {
            get { return reservationToken; }
            set { reservationToken = value; }
        }

        [DataMember(IsRequired=false, EmitDefaultValue = false)]
        public string BrokeringToken
        {
            get { return brokeringToken; }
            set { brokeringToken = value; }
        }

        [DataMember]
        public bool DirtyWorkstationOnConnect
        {
            get { return dirtyWorkstationOnConnect; }
            set { dirtyWorkstationOnConnect = value; }
        }

        [DataMember(IsRequired=false, EmitDefaultValue = false)]
        public IList<ServiceReference> TicketServices
        {
            get { return ticketServices; }
            set { ticketServices = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public IList<AddressType> AddressTypesRequested
        {
            get { return addressTypesRequested; }
            set { addressTypesRequested = value; }
        }

        /// <summary>
        /// Settings is a raw XmlElement, so the serializer writes that element inside the member
        /// element and hands it back as XML on read, without mapping it to any typed contract.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public XmlElement Settings
        {
            get
            {
                return settings;
            }

            set
            {
                settings = value;
            }
        }

        /// <summary>
        /// Each KeyValuePair in the list is written as a key and value pair in list order;
        /// duplicate keys stay as separate entries.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public IList<KeyValuePair<string, string>> SessionProperties
        {
            get { return sessionProperties; }
            set { sessionProperties = value; }
        }

        /// <summary>
        /// Order 2 places Protocol after every member that has no Order, such as UserToken and
        /// TransactionID, even though it is declared before them.
        /// </summary>
        [DataMember(Order = 2, IsRequired = false, EmitDefaultValue = false)]
        public string Protocol
        {
            get { return protocol; }
            set { protocol = value; }
        }

        [DataMember(Order = 3, IsRequired = false, EmitDefaultValue = false)]
        public IList<ReverseSeamlessApp> ReverseSeamlessApps
        {
            get { return reverseSeamlessApps; }
            set { reverseSeamlessApps = value; }
        }

        [DataMember(Order = 4, IsRequired = false, EmitDefaultValue = false)]
        public ResourceDetails ResourceDetails
        {
            get { return resourceDetails; }
            set { resourceDetails = value; }
        }

        /// <summary>
        /// Although it is declared among Order 4 members, CredentialsType carries Order 5. It is
        /// therefore written after all of them, in the Order 5 group between ConnectionMode and
        /// DisableAnonymousAutoLogoff.
        /// </summary>
        [DataMember(Order = 5, IsRequired = false, EmitDefaultValue = false)]
        public String CredentialsType
        {
            get { return credentialsType; }
            set { credentialsType = value; }
        }

        /// <summary>
        /// The Order 4 group is written alphabetically by property name, from Domain and
        /// EncryptedPassword through ResourceDetails and SessionKey to TicketHash and UserName,
        /// regardless of declaration order.
        /// </summary>
        [DataMember(Order = 4, IsRequired = false, EmitDefaultValue = false)]
        public Byte[] EncryptedPassword
        {
            get { return encryptedPassword; }
            set { encryptedPassword = value; }
        }

        [DataMember(Order = 4, IsRequired = false, EmitDefaultValue = false)]
        public String UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        [DataMember(Order = 4, IsRequired = false, EmitDefaultValue = false)]
        public String Domain
        {
            get { return domain; }
            set { domain = value; }
        }
        
        [DataMember(Order = 4, IsRequired = false, EmitDefaultValue = false)]
        public byte[] TicketHash
        {
            get { return ticketHash; }
            set { ticketHash = value; }
        }

        [DataMember(Order = 4, IsRequired = false, EmitDefaultValue = false)]
        public byte[] LaunchRefHash
        {
            get { return launchRefHash; }
            set { launchRefHash = value; }
        }

        /// <summary>
        /// Guid.Empty is the default here, so an unset SessionKey is left out and reads back as
        /// Guid.Empty.
        /// </summary>
        [DataMember(Order = 4, IsRequired = false, EmitDefaultValue = false)]
        public Guid SessionKey
        {
            get { return sessionKey; }
            set { sessionKey = value; }
        }

        [DataMember(Order = 4, IsRequired = false, EmitDefaultValue = false)]
        public string SessionSharingKey
        {
            get { return sessionSharingKey; }
            set { sessionSharingKey = value; }
        }
        
        /// <summary>
        /// For bool members with EmitDefaultValue = false, false is never written. A reader sees
        /// false both when the sender set false and when it never set the flag.
        /// </summary>
        [DataMember(Order = 4, IsRequired = false, EmitDefaultValue = false)]
        public bool IsReconnect
        {
            get { return isReconnect; }
            set { isReconnect = value; }
        }

        /// <summary>
        /// Messages is omitted only when null; an empty list is still written, as an empty element.
        /// </summary>
        [DataMember(Order=4,IsRequired = false, EmitDefaultValue = false)]
        public IList<CommandQueueMessage> Messages
        {
            get { return messages; }
            set { messages = value; }
        }

        [DataMember(Order=4,IsRequired = false, EmitDefaultValue = false)]
        public bool IsSessionSharingAppLaunch
        {
            get { return isSessionSharingAppLaunch; }
            set { isSessionSharingAppLaunch = value; }    
        }

        [DataMember(Order = 5, IsRequired = false, EmitDefaultValue = false)]
        public bool IsAnonymous
        {
            get { return isAnonymous; }
            set { isAnonymous = value; }
        }

        [DataMember(Order = 5, IsRequired = false, EmitDefaultValue = false)]
        public string ConnectionMode
        {
            get { return connectionMode; }
            set { connectionMode = value; }
        }

        [DataMember(Order = 5, IsRequired = false, EmitDefaultValue = false)]
        public bool LingerSessionAfterLastApp
        {
            get { return sessionToLingerAfterLastApp; }
            set { sessionToLingerAfterLastApp = value; }
        }

        [DataMember(Order = 5, IsRequired = false, EmitDefaultValue = false)]
        public bool DisableAnonymousAutoLogoff
        {
            get { return disableAnonymousAutoLogoff; }
            set { disableAnonymousAutoLogoff = value; }
        }

        /// <summary>
        /// TenantId and UserId form the Order 6 group, the last in the element; TenantId is left
        /// out when it equals Guid.Empty.
        /// </summary>
        [DataMember(Order = 6, IsRequired = false, EmitDefaultValue = false)]
        public Guid TenantId
        {
            get { return tenantId; }
            set { tenantId = value; }
        }

        [DataMember(Order = 6, IsRequired = false, EmitDefaultValue = false)]
        public string UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        /// <summary>
        /// UserToken, UserOid, DirectoryContext, SessionData and TransactionID carry no Order.
        /// Despite being declared last, they are written in the first group; for example,
        /// TransactionID lands after Timeout and before UserOid.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string UserToken
        {
            get { return userToken; }
            set { userToken = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string UserOid { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string DirectoryContext { get; set; }

        /// <summary>
        /// SessionData is declared as IEnumerable, so the serializer walks the sequence when the
        /// request is written and a lazily built sequence is evaluated at that point; null omits
        /// the element.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public IEnumerable<KeyValuePair<string, string>> SessionData
        {
            get { return sessionData; }
            set { sessionData = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string TransactionID
        {
            get { return transactionId; }
            set { transactionId = value; }
        }
        
    }
}
