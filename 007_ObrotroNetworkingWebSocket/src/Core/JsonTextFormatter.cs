using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Re-indents compact JSON for logs without parsing it; input that is not valid JSON is still
    /// reflowed character by character.
    /// </summary>
    public static class JsonTextFormatter
    {
        private const Int32 IndentSize = 2;

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public static String Format(String input, Int32 indentSize = IndentSize)
        {
            var drsStringBuilder = new StringBuilder(input.Length * 2);

            // Holds the opening quote character while inside a string, or '\0' when outside one.
            var drsInQuote = '\0';
            var drsIndentation = 0;

            for (var drsIndex = 0; drsIndex < input.Length; ++drsIndex)
            {
                var drsChar = input[drsIndex];

                switch (drsChar)
                {
                    case '{':
                    case '[':
                    {
                        drsStringBuilder.Append(drsChar);

                        if (drsInQuote == '\0')
                        {
                            drsStringBuilder.AppendLine();
                            drsStringBuilder.Append(' ', indentSize * ++drsIndentation);
                        }

                        break;
                    }

                    case '}':
                    case ']':
                    {
                        if (drsInQuote != '\0')
                        {
                            drsStringBuilder.Append(drsChar);
                        }
                        else
                        {
                            // Finds the char written just before the newline and indent that
                            // followed the matching opener. The offset covers the newline written
                            // by AppendLine plus one char.
                            var drsPrevIndex = drsStringBuilder.Length - (Environment.NewLine.Length + 1 + indentSize * drsIndentation);

                            var drsPrevChar = drsPrevIndex >= 0 ? drsStringBuilder[drsPrevIndex] : '\0';

                            drsIndentation = Math.Max(0, drsIndentation - 1);

                            // An empty pair such as "[]" has its newline and indent removed so it
                            // stays on one line.
                            if ((drsChar == ']' && drsPrevChar == '[') || (drsChar == '}' && drsPrevChar == '{'))
                            {
                                drsStringBuilder.Length = drsPrevIndex + 1;
                                drsStringBuilder.Append(drsChar);
                            }
                            else
                            {
                                drsStringBuilder.AppendLine();
                                drsStringBuilder.Append(' ', indentSize * drsIndentation);
                                drsStringBuilder.Append(drsChar);
                            }
                        }

                        break;
                    }

                    case '\'':
                    case '"':
                    {
                        drsStringBuilder.Append(drsChar);

                        // Escaped quotes are not recognised, so a \" inside a string ends quote
                        // tracking early.
                        if (drsInQuote != '\0')
                        {
                            if (drsChar == drsInQuote)
                            {
                                drsInQuote = '\0';
                            }
                        }
                        else
                        {
                            drsInQuote = drsChar;
                        }

                        break;
                    }

                    case ',':
                    {
                        drsStringBuilder.Append(drsChar);

                        if (drsInQuote == '\0')
                        {
                            drsStringBuilder.AppendLine();
                            drsStringBuilder.Append(' ', indentSize * drsIndentation);
                        }

                        break;
                    }

                    case ':':
                    {
                        if (drsInQuote != '\0')
                        {
                            drsStringBuilder.Append(drsChar);
                        }
                        else
                        {
                            drsStringBuilder.Append(": ");
                        }

                        break;
                    }

                    default:
                    {
                        // Whitespace outside strings is dropped because the layout is rebuilt from
                        // scratch.
                        if (drsInQuote != '\0' || !Char.IsWhiteSpace(drsChar))
                        {
                            drsStringBuilder.Append(drsChar);
                        }

                        break;
                    }
                }
            }

            return drsStringBuilder.ToString();
        }
    }
}
