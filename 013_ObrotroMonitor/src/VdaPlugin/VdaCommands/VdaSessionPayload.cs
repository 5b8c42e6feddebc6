using System.Xml.Serialization;
using NameSpace = Obrotro.Monitor.Common.Extensions;

    namespace Obrotro.Monitor.VdaPlugin.VdaCommands
    {
        /// <summary>
        /// Parent class for payloads which contain information for sessions, eg containing session key
        /// In general the code accepts the broker session ID (guid) as the identifier, whereas the IDC session id
        /// from WinStation (which is different) is considered the mapped value.
        /// To add a new VDA payload, derive a subclass from VdaEventPayload, and then add the type to the list of XmlIncludes
        /// in VdaEventPayload, adding attributes as required for the specific payload members.
        /// </summary>
        [XmlInclude(typeof(VdaSessionPayload))]
        public abstract class VdaSessionPayload : VdaEventPayload
        {
            /// <summary>
            /// SessionId is the local WinStation id, stored as a string. SessionKey is the broker
            /// Guid, which is the main identifier.
            /// </summary>
            protected string sessionIdField;
            /// <summary>
            /// Defaults to Guid.Empty until it is assigned.
            /// </summary>
            protected System.Guid sessionKeyField;

            protected VdaSessionPayload()
            {
            }

            /// <summary>
            /// Local session ID from WinStation
            /// </summary>
            public string SessionId
            {
                get
                {
                    return sessionIdField;
                }
                set
                {
                    sessionIdField = value;
                }
            }

            /// <summary>
            /// Broker version of session id
            /// </summary>
            public System.Guid SessionKey
            {
                get
                {
                    return sessionKeyField;
                }
                set
                {
                    sessionKeyField = value;
                }
            }
        }
    }
