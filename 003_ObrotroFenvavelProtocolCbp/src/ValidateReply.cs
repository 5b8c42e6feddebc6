/*
 * Credentials bundles a name, a domain and an optional password. ValidateReply returns a
 * ValidateResult, optional Credentials, a RequestType string, optional XML settings, an optional
 * byte array under RdsCal and optional CommandQueueMessage items. Members without an Order come
 * first alphabetically, so the wire sequence is Credentials, Settings, ValidateResult, then
 * RequestType at Order 2, then Messages and RdsCal at Order 3.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class Credentials : IExtensibleDataObject
    {
        ExtensionDataObject extData;
        string name;
        string domain;
        string password;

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
        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }

        [DataMember]
        public string Domain
        {
            get
            {
                return domain;
            }

            set
            {
                domain = value;
            }
        }

        /// <summary>
        /// Omitted when null, so a Credentials element may carry only Name and Domain, and those
        /// two are written even when null.
        /// </summary>
        [DataMember(IsRequired=false, EmitDefaultValue=false)]
        public string Password
        {
            get
            {
                return password;
            }

            set
            {
                password = value;
            }
        }
    }

    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class ValidateReply : IExtensibleDataObject
    {
        ExtensionDataObject extData;
        ValidateResult validateResult;
        Credentials credentials;
        XmlElement settings;
        string requestType;
        byte[] rdsCal;
        IList<CommandQueueMessage> messages;
        
        /// <summary>
        /// Code that builds a reply and never sets ValidateResult therefore sends Deny.
        /// </summary>
        public ValidateReply()
        {
            validateResult = ValidateResult.Deny;
        }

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
        /// Not required, and the serializer creates instances without running constructors. When
        /// the element is missing on read, the field keeps the enum's zero value rather than the
        /// constructor's Deny.
        /// </summary>
        [DataMember]
        public ValidateResult ValidateResult
        {
            get
            {
                return validateResult;
            }

            set
            {
                validateResult = value;
            }
        }

        [DataMember(IsRequired=false, EmitDefaultValue=false)]
        public Credentials Credentials
        {
            get
            {
                return credentials;
            }

            set
            {
                credentials = value;
            }
        }

        /// <summary>
        /// Known values for RequestType, but the property is a free string and nothing here checks
        /// it against these constants.
        /// </summary>
        public const string RequestTypeDesktopSession = "DesktopSession";
        public const string RequestTypeAppSession = "AppSession";

        /// <summary>
        /// Order 2 with the default EmitDefaultValue, so a null RequestType is still written, as a
        /// nil element after ValidateResult.
        /// </summary>
        [DataMember(Order = 2)]
        public string RequestType
        {
            get
            {
                return requestType;
            }

            set
            {
                requestType = value;
            }
        }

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

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 3)]
        public byte[] RdsCal
        {
            get
            {
                return rdsCal;
            }

            set
            {
                rdsCal = value;
            }
        }

        /// <summary>
        /// Shares Order 3 with RdsCal, and alphabetical order writes Messages before RdsCal. Either
        /// one is dropped when null.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 3)]
        public IList<CommandQueueMessage> Messages
        {
            get
            {
                return messages;
            }

            set
            {
                messages = value;
            }
        }
    }
}
