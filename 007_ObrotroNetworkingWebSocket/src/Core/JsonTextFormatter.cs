/*
 * Pretty-prints JSON text in one pass over its characters, tracking only the current quote
 * character and the nesting depth. Whitespace outside quotes is dropped, so any existing
 * formatting is replaced. Structural characters outside quotes get newlines and indentation, while
 * every character inside quotes is copied unchanged. Empty objects and arrays are collapsed back
 * to {} and [] by trimming what their opener wrote. The input must not be null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Obrotro.Networking.WebSocket.Core
{
    public static class JsonTextFormatter
    {
        private const Int32 IndentSize = 2;

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public static String Format(String input, Int32 indentSize = IndentSize)
        {
            // Initial capacity guess; the builder grows if newlines and indentation need more
            // room.
            var stringBuilder = new StringBuilder(input.Length * 2);

            // '\0' means outside any string. Otherwise this holds the quote that opened the
            // current string: single and double quotes are both accepted, and only the same
            // character closes it.
            var inQuote = '\0';
            var indentation = 0;

            for (var index = 0; index < input.Length; ++index)
            {
                var ch = input[index];

                switch (ch)
                {
                    case '{':
                    case '[':
                    {
                        stringBuilder.Append(ch);

                        if (inQuote == '\0')
                        {
                            stringBuilder.AppendLine();
                            stringBuilder.Append(' ', indentSize * ++indentation);
                        }

                        break;
                    }

                    case '}':
                    case ']':
                    {
                        if (inQuote != '\0')
                        {
                            stringBuilder.Append(ch);
                        }
                        else
                        {
                            // Finds the char written just before the newline and indent that
                            // followed the matching opener. The offset covers the newline written
                            // by AppendLine plus one char.
                            var prevIndex = stringBuilder.Length - (Environment.NewLine.Length + 1 + indentSize * indentation);

                            // Example with indentSize 2 and a two-char newline: after "{" the
                            // builder holds "{", the newline and two spaces (length 5) at depth 1.
                            // So prevIndex = 5 - (2 + 1 + 2) = 0, and prevChar is that "{". A
                            // negative index means nothing comes before it, so no match is
                            // possible.
                            var prevChar = prevIndex >= 0 ? stringBuilder[prevIndex] : '\0';

                            // Clamped so that unbalanced closers can't drive the depth negative
                            // and ask for a negative indent count.
                            indentation = Math.Max(0, indentation - 1);

                            if ((ch == ']' && prevChar == '[') || (ch == '}' && prevChar == '{'))
                            {
                                // Empty container: truncating to just after the opener discards
                                // its newline and indent, so "{ }" becomes "{}".
                                stringBuilder.Length = prevIndex + 1;
                                stringBuilder.Append(ch);
                            }
                            else
                            {
                                // Non-empty container: the closer goes on its own line at the
                                // parent's depth. So {"a":1} ends with a newline and an unindented
                                // "}" at depth 0.
                                stringBuilder.AppendLine();
                                stringBuilder.Append(' ', indentSize * indentation);
                                stringBuilder.Append(ch);
                            }
                        }

                        break;
                    }

                    case '\'':
                    case '"':
                    {
                        stringBuilder.Append(ch);

                        if (inQuote != '\0')
                        {
                            if (ch == inQuote)
                            {
                                inQuote = '\0';
                            }
                        }
                        else
                        {
                            inQuote = ch;
                        }

                        break;
                    }

                    case ',':
                    {
                        stringBuilder.Append(ch);

                        if (inQuote == '\0')
                        {
                            stringBuilder.AppendLine();
                            stringBuilder.Append(' ', indentSize * indentation);
                        }

                        break;
                    }

                    case ':':
                    {
                        if (inQuote != '\0')
                        {
                            stringBuilder.Append(ch);
                        }
                        else
                        {
                            // Outside strings, a key separator is written with one following
                            // space, as in "a": 1.
                            stringBuilder.Append(": ");
                        }

                        break;
                    }

                    default:
                    {
                        if (inQuote != '\0' || !Char.IsWhiteSpace(ch))
                        {
                            stringBuilder.Append(ch);
                        }

                        break;
                    }
                }
            }

            return stringBuilder.ToString();
        }
    }
}
