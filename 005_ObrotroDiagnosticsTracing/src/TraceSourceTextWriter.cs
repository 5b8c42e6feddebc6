/*
 * Collects written text in a StringBuilder and sends it as one Information event per WriteLine.
 * For example, Write("a"), Write('b') and WriteLine("c") produce a single event "abc" followed by
 * a newline.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Obrotro.Diagnostics.Tracing
{
  // Unsealing this as we would like to override functions like (WriteLine()) 
  // but keeping the default implementation
  public class TraceSourceTextWriter : StringWriter
  {
    private readonly StringBuilder m_sb;
    private readonly System.Diagnostics.TraceSource m_traceSource;

    public TraceSourceTextWriter(System.Diagnostics.TraceSource traceSource) : this(traceSource, CultureInfo.InvariantCulture) { }

    public TraceSourceTextWriter(System.Diagnostics.TraceSource traceSource, IFormatProvider formatProvider)
      : base(formatProvider)
    {
      m_sb = new StringBuilder();
      // traceSource must not be null, because WriteLine uses it without a check.
      m_traceSource = traceSource;
    }

    public override void WriteLine()
    {
      m_sb.AppendLine();
      m_traceSource.TraceEvent(TraceEventType.Information, 0, m_sb.ToString());
      // Setting Length to zero empties the builder for the next line; text written after the last
      // WriteLine is never sent by these members.
      m_sb.Length = 0;
    }

    public override void WriteLine(string value)
    {
      m_sb.AppendLine(value);
      m_traceSource.TraceEvent(TraceEventType.Information, 0, m_sb.ToString());
      m_sb.Length = 0;
    }

    public override void Write(char value)
    {
      m_sb.Append(value);
    }

    public override void Write(string value)
    {
      m_sb.Append(value);
    }

    public override void Write(char[] buffer, int index, int count)
    {
      m_sb.Append(buffer, index, count);
    }
  }
}
