using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Obrotro.Monitor.Pipeline.BaseClasses;
using System.Text;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    /// <summary>
    /// Every concrete payload must be listed here so the XmlSerializer built for this base type can
    /// write and read it. A type left out fails to serialize through the base type.
    /// </summary>
    [XmlInclude(typeof(VdaResourceData)), XmlInclude(typeof(VdaEuemSessionAutoReconnect))]
    [XmlInclude(typeof(VdaEuemAutoReconnectsContainer)), XmlInclude(typeof(VdaUpmLogon))]
    [XmlInclude(typeof(VdaEuemLogonServerStartup)), XmlInclude(typeof(VdaEuemLogonClientStartup)), XmlInclude(typeof(VdaLogonDuration))]
    [XmlInclude(typeof(VdaDiskOperationData)), XmlInclude(typeof(LogonMetricsData))]
    public abstract class VdaEventPayload : EventPayload
    {
        #region Internal Variables
        // add new payload types in the Xmlinclude section above.
        [Flags()]
        public enum PayloadFlags
        {
            Urgent = 1,
        }

        // Messages sent by the payload - NotSerialized for backwards compat
        public enum PayloadMsgType
        {
            [NonSerialized()]
            MSG_PAYLOAD_SENT = 1
        }

        protected bool urgentField;
        #endregion

        #region PublicMethods
        /// <summary>
        /// Stamps the creation time in UTC, so a payload carries the time it was built unless the
        /// caller overwrites EventTime.
        /// </summary>
        protected VdaEventPayload()
        {
            EventTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Marks whether this particular packet is an urgent packet which cannot be discarded
        /// </summary>
        public bool Urgent
        {
            get
            {
                return this.urgentField;
            }
            set
            {
                this.urgentField = value;
            }
        }

        /// <summary>
        /// The sid of the worker corresponding to this data.
        /// </summary>
        [XmlIgnore()]
        public string workerSid
        {
            get; set;
        }

        /// <summary>
        /// Serializes the payload and sends it with the given command name.
        /// </summary>
        public void SendPayload(IVdaPayloadSender sender, string commandName, bool urgent = false)
        {
            // Serialization failures are not caught here and reach the caller.
            string payloadString = VdaPayloadToString();
            // An empty or whitespace result is dropped without a send, and nothing tells the
            // caller.
            if (!string.IsNullOrWhiteSpace(payloadString))
            {
                sender.SendCommand(commandName, payloadString, urgent);
            }
        }

        /// <summary>
        /// Deserialize xml string to the corresponding Payload object 
        /// </summary>
        public static VdaEventPayload StringToVdaPayload(string xmlData)
        {
            // Stays null when the XML has no second node or when its local name matches no type in
            // this namespace. Callers must check for null.
            VdaEventPayload payload = null;
            StringReader sr = new StringReader(xmlData);
            XmlReader rdr = XmlReader.Create(sr);
            // Get the first element for payload type.
            if (rdr.Read() && rdr.Read())
            {
                // The class is found by joining this namespace with the local name read after the
                // first node, so element names must match class names exactly. With an XML
                // declaration that is the root element; without one it is the root's first child.
                string className = typeof(VdaEventPayload).Namespace + "." + rdr.LocalName;
                // Type.GetType with a name that has no assembly part looks only in the calling
                // assembly and the core library, so payload classes must live in this assembly.
                Type t = Type.GetType(className);
                if (t != null)
                {
                    XmlSerializer xSerializer = new XmlSerializer(t);
                    // A second reader is needed because the first one has already moved past the
                    // start of the document.
                    StringReader sr0 = new StringReader(xmlData);
                    payload = (VdaEventPayload)xSerializer.Deserialize(sr0);
                }
            }
            rdr.Close();
            sr.Close();

            return payload;
        }

        /// <summary>
        /// serialize the data 
        /// </summary>
        public string VdaPayloadToString()
        {
            // A serializer is built for each call using the type that subclasses choose.
            XmlSerializer xSerializer = new XmlSerializer(GetSerializationType());
            MemoryStream ms = new MemoryStream();
            // UTF8Encoding(false) writes no byte order mark, so the string decoded below does not
            // start with a BOM character.
            Encoding encoding = new UTF8Encoding(false);
            XmlTextWriter textWriter = new(ms, encoding);
            xSerializer.Serialize(textWriter, this);
            textWriter.Close();
            ms.Close();
            // ToArray still works after the stream is closed, which is why it can run after Close.
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        /// <summary>
        /// Formats the trace message for the given message type.
        /// </summary>
        public virtual string FormatTraceMsg(VdaEventPayload.PayloadMsgType msgType, string providerName)
        {
            switch (msgType)
            {
                case PayloadMsgType.MSG_PAYLOAD_SENT:
                    return string.Format("{0} sent {1} payload", providerName, GetType().Name);
                default:
                    // Message types not handled here give an empty string, not an exception.
                    return string.Empty;
            }
        }
        #endregion
        /// <summary>
        /// Subclasses override this to serialize as their own type. Without an override the base
        /// type is used, and that works only for types listed in XmlInclude.
        /// </summary>
        protected virtual Type GetSerializationType()
        {
            return typeof(VdaEventPayload);
        }
    }
}
