/*
 * Converts payload objects to and from XML text with an XmlSerializer for type T. Output is
 * written as UTF-8 without a byte order mark, and input is read back from a string.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public static class VdaCommandSerializer
    {
        /// <summary>
        /// Convert vdaCommand object to string
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="vdaCommand"></param>
        /// <param name="result"></param>
        public static void PayloadToString<T>(T vdaCommand, out string result)
        {
            result = string.Empty;

            var serializer = new XmlSerializer(typeof(T));
            var stream = new MemoryStream();
            // Without the byte order mark, the decoded string starts directly at the XML
            // declaration.
            var encoding = new UTF8Encoding(false);
            XmlTextWriter textWriter = new XmlTextWriter(stream, encoding);

            // Closing the writer flushes it before the bytes are read; ToArray still works on a
            // closed MemoryStream.
            serializer.Serialize(textWriter, vdaCommand);
            textWriter.Close();
            stream.Close();
            result = Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Convert string to VdaCommand object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="xmlData"></param>
        /// <param name="result"></param>
        public static void StringToVdaCommand<T>(string xmlData, out T result)
        {
            // Assigned first only to satisfy the out rule; the deserialized value overwrites it.
            result = default(T);

            var serializer = new XmlSerializer(typeof(T));
            StringReader reader = new StringReader(xmlData);

            result = (T)serializer.Deserialize(reader);
            reader.Close();
        }
    }
}
