/*
 * Writes a Verbose "Enter: " line when constructed and an "Exit: " line when disposed, so a using
 * block brackets a scope: a message of "Load" yields "Enter: Load" and then "Exit: Load".
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
  // Sealing this class as recommended by CA1063 as entryExitTrace is 
  // used in our jobs and services.
  public sealed class TraceSourceEntryExit : IDisposable
  {
    private readonly System.Diagnostics.TraceSource m_traceSource;
    private readonly string m_message;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TraceSourceEntryExit(System.Diagnostics.TraceSource traceSource, [CallerMemberName]string message = "")
    {
      m_traceSource = traceSource;
      m_message = message;

      Trace(cs_enterPrefix);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TraceSourceEntryExit(System.Diagnostics.TraceSource traceSource, string format, params object[] args)
    {
      m_traceSource = traceSource;
      // Formatted once here, so both lines carry identical text.
      m_message = string.Format(CultureInfo.InvariantCulture, format, args);

      Trace(cs_enterPrefix);
    }

    public void Dispose()
    {
      Trace(cs_exitPrefix);
    }

    public string Message { get { return m_message; } }

    private const string cs_exitPrefix = "Exit: ";
    private const string cs_enterPrefix = "Enter: ";

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Trace(string prefix)
    {
      // With a source, lines are written only if its switch includes the Verbose bit; with a null
      // source, they go to Trace.TraceInformation with no level check.
      if (m_traceSource != null)
      {
        if ((m_traceSource.Switch.Level & SourceLevels.Verbose) != 0)
        {
          m_traceSource.TraceEvent(TraceEventType.Verbose, 0, prefix + m_message);
        }
      }
      else
      {
        System.Diagnostics.Trace.TraceInformation(prefix + m_message);
      }
    }
  }
}
