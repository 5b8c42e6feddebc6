using System.Collections.Generic;
using System.Text;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Reads the metadata of a trace comment as TC writes it: quoted pairs "key"="value" (or a lone
    /// "key") separated by ", ", with a quote inside a key or value escaped as \". Text outside the
    /// quotes is skipped; an unterminated key or value ends the parse and is dropped.
    /// </summary>
    internal unsafe class CommentMetadataParser
    {
        internal string m_method;
        internal string m_file;
        internal string m_line;
        internal string m_comment;

        /// <summary>Parses a NUL-terminated comment into the list, in order.</summary>
        public void Parse(char* comment, List<KeyValuePair<string, string>> list)
        {
            Parse(comment, -1, (key, value) => list.Add(new KeyValuePair<string, string>(key, value)));
        }

        /// <summary>Parses a NUL-terminated comment into the dictionary; a later key wins.</summary>
        public void Parse(char* comment, Dictionary<string, string> dictionary)
        {
            Parse(comment, -1, (key, value) => dictionary[key] = value);
        }

        /// <summary>
        /// Parses byteLength bytes of comment: the Method, File and Line pairs go to m_method,
        /// m_file and m_line, the other pairs are written again into m_comment.
        /// </summary>
        public void Parse(char* comment, int byteLength)
        {
            var rest = new StringBuilder();
            Parse(comment, byteLength / sizeof(char), (key, value) =>
            {
                switch (key)
                {
                    case TC.MethodKey: m_method = value; return;
                    case TC.FileKey: m_file = value; return;
                    case TC.LineKey: m_line = value; return;
                }
                if (rest.Length > 0)
                {
                    rest.Append(", ");
                }
                rest.Append('"').Append(key.Replace("\"", "\\\"")).Append('"');
                if (value != null)
                {
                    rest.Append("=\"").Append(value.Replace("\"", "\\\"")).Append('"');
                }
            });
            m_comment = rest.ToString();
        }

        private delegate void PairHandler(string key, string value);

        // length < 0: up to the NUL terminator.
        private static void Parse(char* p, int length, PairHandler onPair)
        {
            char* end = length < 0 ? null : p + length;
            while (!AtEnd(p, end))
            {
                if (*p != '"')
                {
                    p++;
                    continue;
                }
                string key = ReadQuoted(ref p, end);
                if (key == null)
                {
                    return;
                }
                string value = null;
                if (!AtEnd(p, end) && *p == '=')
                {
                    p++;
                    if (AtEnd(p, end) || *p != '"' || (value = ReadQuoted(ref p, end)) == null)
                    {
                        return;
                    }
                }
                onPair(key, value);
            }
        }

        // p points at the opening quote; on success it is left after the closing quote.
        private static string ReadQuoted(ref char* p, char* end)
        {
            var sb = new StringBuilder();
            for (p++; !AtEnd(p, end); p++)
            {
                if (*p == '\\' && !AtEnd(p + 1, end) && p[1] == '"')
                {
                    sb.Append('"');
                    p++;
                }
                else if (*p == '"')
                {
                    p++;
                    return sb.ToString();
                }
                else
                {
                    sb.Append(*p);
                }
            }
            return null;
        }

        private static bool AtEnd(char* p, char* end)
        {
            return end == null ? *p == '\0' : p >= end;
        }
    }
}
