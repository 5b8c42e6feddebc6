/*
 * Serializable message holding a text, a title and a MessageStyle, with unknown incoming elements
 * preserved in extension data across round trips.
 */
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.Protocol.Cbp
{
    [DataContract(Namespace = "http://schemas.obrotro.com/CBP")]
    public class Message : IExtensibleDataObject
    {
        ExtensionDataObject extData;
        string text;
        string title;
        MessageStyle style;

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
        /// With no Order set, the three members are written alphabetically as Style, Text, Title. A
        /// null string becomes a nil element rather than being skipped.
        /// </summary>
        [DataMember]
        public string Text
        {
            get
            {
                return text;
            }

            set
            {
                text = value;
            }
        }

        [DataMember]
        public string Title
        {
            get
            {
                return title;
            }

            set
            {
                title = value;
            }
        }

        [DataMember]
        public MessageStyle Style
        {
            get
            {
                return style;
            }

            set
            {
                style = value;
            }
        }
    }
}
