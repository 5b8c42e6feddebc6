/*
 * Times a scope as a Stopwatch that starts in its constructor and, on Dispose, stops and writes
 * one Verbose line with the elapsed time. That line is built either from a message template or
 * from the string a caller-supplied action returns. Cancel clears everything, so a later Dispose
 * writes nothing.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
  // Sealing this class as there is no need for deriving from it and 
  // derived classes might overwrite Stop() function.
  public sealed class TraceSourceStopwatch : Stopwatch, IDisposable
  {
    /// <summary>
    /// Not readonly, because Cancel clears it.
    /// </summary>
    private System.Diagnostics.TraceSource m_traceSource;
    private string m_message;
    private readonly object[] m_args;
    private TraceSourcePostStopAction m_postStopAction;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TraceSourceStopwatch(System.Diagnostics.TraceSource traceSource, string message)
    {
      m_traceSource = traceSource;
      m_message = message;
      Start();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TraceSourceStopwatch(System.Diagnostics.TraceSource traceSource, string format, params object[] args)
    {
      m_traceSource = traceSource;
      m_message = format;
      m_args = args;

      Start();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TraceSourceStopwatch(System.Diagnostics.TraceSource traceSource, TraceSourcePostStopAction postStopAction)
    {
      m_traceSource = traceSource;
      m_postStopAction = postStopAction;
      Start();
    }

    public void Dispose()
    {
      Stop();

      // The action takes precedence over any message; it sees the stopped stopwatch, and returning
      // null skips the line.
      if (m_postStopAction != null)
      {
        string message = m_postStopAction(this);
        if (message != null)
        {
          if (m_traceSource != null)
          {
            if ((m_traceSource.Switch.Level & SourceLevels.Verbose) != 0)
            {
              m_traceSource.TraceEvent(TraceEventType.Verbose, 0, message);
            }
          }
          else
          {
            System.Diagnostics.Trace.TraceInformation(message);
          }
        }
      }
      else if(m_message != null)
      {
        if (m_args == null)
        {
          if (m_traceSource != null)
          {
            if ((m_traceSource.Switch.Level & SourceLevels.Verbose) != 0)
            {
              // Without args, the plain token is replaced, so "Query took {Elapsed}" after 1.5 s
              // becomes "Query took 00:00:01.5000000".
              m_traceSource.TraceEvent(TraceEventType.Verbose, 0, m_message.Replace(cs_messageToken, Elapsed.ToString()));
            }
          }
          else
          {
            System.Diagnostics.Trace.TraceInformation(m_message.Replace(cs_messageToken, Elapsed.ToString()));
          }
        }
        else
        {
          if (m_traceSource != null)
          {
            if ((m_traceSource.Switch.Level & SourceLevels.Verbose) != 0)
            {
              // With args, the template is a format string, where a bare {Elapsed} would be read
              // as a format item, so the escaped {{Elapsed}} token is replaced before TraceEvent
              // formats the rest.
              m_traceSource.TraceEvent(TraceEventType.Verbose, 0, m_message.Replace(cs_formatToken, Elapsed.ToString()), m_args);
            }
          }
          else
          {
            System.Diagnostics.Trace.TraceInformation(m_message.Replace(cs_formatToken, Elapsed.ToString()), m_args);
          }
        }
      }
    }

    // Restart can be used to write only the time for the last segment in postStopAction
    // In this case m_postStopAction should be configured in the constructor
    public TraceSourceStopwatch Restart()
    {
      // Hides Stopwatch.Restart so the call can be chained; a call through a Stopwatch-typed
      // reference runs the base Restart, which returns nothing.
      Reset();
      Start();
      return this;
    }

    public void Cancel()
    {
      // With the action, message and source cleared, Dispose takes neither branch, so a cancelled
      // stopwatch writes nothing even inside a using block.
      m_postStopAction = null;

      m_message = null;
      m_traceSource = null;

      Stop();
    }

    public string Message { get { return m_message; } }

    public TraceSourcePostStopAction PostStopAction { get { return m_postStopAction; } }

    private const string cs_messageToken = "{Elapsed}";
    private const string cs_formatToken = "{{Elapsed}}";
  }
}
