/*
 * Exposes a plain System.Diagnostics.TraceSource as an ITraceProvider, forwarding each call
 * straight to TraceEvent with no category mask and no in-memory path, so only the source's own
 * switch filters output. Entry/exit and performance calls here each write a single Verbose line,
 * with no Enter/Exit prefix and no timing. The TC overloads append the context to the text in
 * square brackets.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
  internal class TraceSourceProvider : System.Diagnostics.TraceSource, ITraceProvider, ITraceProviderInfo
  {
    public string ModuleName { get { return Name; } }
    /// <summary>
    /// Same lookup as the other sources: the first CtxTraceListener's id, or else a GUID derived
    /// from Name.
    /// </summary>
    public string ModuleGuid
    {
      get
      {
        foreach (TraceListener listener in Listeners)
        {
          CtxTraceListener galretiaTraceListener = listener as CtxTraceListener;
          if (galretiaTraceListener != null)
          {
            return galretiaTraceListener.ModuleGuid;
          }
        }

        return Rfc4122.GenerateGuidFromName(Name).ToString();
      }
    }

    /// <summary>
    /// Registers no category-filter callback with its listeners, unlike the constructors of
    /// TraceSource and DebugTraceSource.
    /// </summary>
    public TraceSourceProvider(string name)
      : base(name)
    {
    }

    public void TraceVerbose(string message)
    {
      TraceEvent(TraceEventType.Verbose, 0, message);
    }

    public void TraceVerbose(string format, params object[] args)
    {
      TraceEvent(TraceEventType.Verbose, 0, format, args);
    }

    public void TraceInformation(string message)
    {
      TraceEvent(TraceEventType.Information, 0, message);
    }

    public void TraceInformation(string format, params object[] args)
    {
      TraceEvent(TraceEventType.Information, 0, format, args);
    }

    public void TraceWarning(string message)
    {
      TraceEvent(TraceEventType.Warning, 0, message);
    }

    public void TraceWarning(string format, params object[] args)
    {
      TraceEvent(TraceEventType.Warning, 0, format, args);
    }

    public void TraceError(string message)
    {
      TraceEvent(TraceEventType.Error, 0, message);
    }

    public void TraceError(string format, params object[] args)
    {
      TraceEvent(TraceEventType.Error, 0, format, args);
    }

    /// <summary>
    /// Writes the message, by default the caller's member name, once at Verbose; nothing is written
    /// when the scope ends.
    /// </summary>
    public void TraceEntryExit([CallerMemberName]string message = "")
    {
      TraceEvent(TraceEventType.Verbose, 0, message);
    }

    public void TraceEntryExit(string format, params object[] args)
    {
      TraceEvent(TraceEventType.Verbose, 0, format, args);
    }

    /// <summary>
    /// No stopwatch is involved; the message is written once at Verbose.
    /// </summary>
    public void TracePerformance(string message)
    {
      TraceEvent(TraceEventType.Verbose, 0, message);
    }

    public void TracePerformance(string format, params object[] args)
    {
      TraceEvent(TraceEventType.Verbose, 0, format, args);
    }

    public void TraceVerbose(TC traceContext, string message)
    {
      // The context is concatenated through its string form, so message "Started" with a context
      // whose text is "ctx" becomes "Started [ctx]", and a null context gives "Started []".
      TraceEvent(TraceEventType.Verbose, 0, message + " [" + traceContext + "]");
    }

    public void TraceVerbose(TC traceContext, string format, params object[] args)
    {
      // The bracketed context is appended to the format string itself before TraceEvent fills in
      // args, so placeholders in format still index into args as written.
      TraceEvent(TraceEventType.Verbose, 0, format + " [" + traceContext + "]", args);
    }

    public void TraceInformation(TC traceContext, string message)
    {
      TraceEvent(TraceEventType.Information, 0, message + " [" + traceContext + "]");
    }

    public void TraceInformation(TC traceContext, string format, params object[] args)
    {
      TraceEvent(TraceEventType.Information, 0, format + " [" + traceContext + "]", args);
    }

    public void TraceWarning(TC traceContext, string message)
    {
      TraceEvent(TraceEventType.Warning, 0, message + " [" + traceContext + "]");
    }

    public void TraceWarning(TC traceContext, string format, params object[] args)
    {
      TraceEvent(TraceEventType.Warning, 0, format + " [" + traceContext + "]", args);
    }

    public void TraceError(TC traceContext, string message)
    {
      TraceEvent(TraceEventType.Error, 0, message + " [" + traceContext + "]");
    }

    public void TraceError(TC traceContext, string format, params object[] args)
    {
      TraceEvent(TraceEventType.Error, 0, format + " [" + traceContext + "]", args);
    }

    /// <summary>
    /// The caller's member name is the default message, followed by the bracketed context.
    /// </summary>
    public void TraceEntryExit(TC traceContext, [CallerMemberName]string message = "")
    {
      TraceEvent(TraceEventType.Verbose, 0, message + " [" + traceContext + "]");
    }

    public void TraceEntryExit(TC traceContext, string format, params object[] args)
    {
      TraceEvent(TraceEventType.Verbose, 0, format + " [" + traceContext + "]", args);
    }

    public void TracePerformance(TC traceContext, string message)
    {
      TraceEvent(TraceEventType.Verbose, 0, message + " [" + traceContext + "]");
    }

    public void TracePerformance(TC traceContext, string format, params object[] args)
    {
      TraceEvent(TraceEventType.Verbose, 0, format + " [" + traceContext + "]", args);
    }
  }
}
