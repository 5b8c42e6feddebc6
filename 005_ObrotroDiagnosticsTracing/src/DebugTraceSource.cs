/*
 * Wraps System.Diagnostics.TraceSource with a cached category mask, and its four level methods
 * exist in calling code only when that code is compiled with DEBUG. Both constructors seed the
 * mask from the switch level and register ChangeCategoryFilter with every attached
 * CtxTraceListener, which can later rewrite the mask and set the in-memory tracing flag. A level
 * call whose category is enabled goes to the listeners through TraceEvent. Otherwise, while
 * InMemoryTracing.s_isOn is set, it is stored in the shared in-memory buffer. The entry/exit and
 * performance helpers always return null here, so this class never produces enter/exit or timing
 * lines.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
  public class DebugTraceSource : System.Diagnostics.TraceSource, ITraceProviderInfo
  {
    public string ModuleName { get { return Name; } }
    /// <summary>
    /// Returns the ModuleGuid of the first CtxTraceListener in Listeners; with none attached, it
    /// falls back to a GUID derived from Name, which is the same for the same name.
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
    /// Category mask read by every level method; Init in both constructors replaces the All
    /// initializer, after which only the listener callback changes it, so later edits to
    /// Switch.Level are not seen until that callback runs.
    /// </summary>
    private TraceCategoryIds m_categoryFilter = TraceCategoryIds.All;

    public DebugTraceSource(string name)
      : base(name)
    {
      Init();
    }

    public DebugTraceSource(string name, SourceLevels defaultLevel)
      : base(name, defaultLevel)
    {
      Init();
    }

    private void Init()
    {
      // The cast reads the switch's SourceLevels bits directly as category bits, so the mask
      // starts out as exactly what the switch allows.
      m_categoryFilter = (TraceCategoryIds)Switch.Level;

      foreach (TraceListener listener in Listeners)
      {
        CtxTraceListener galretiaTraceListener = listener as CtxTraceListener;
        if (galretiaTraceListener != null)
        {
          // Every listener gets the same callback, and each call overwrites the mask, so the
          // latest call decides it.
          galretiaTraceListener.SetChangeCategoryFilterCallback(ChangeCategoryFilter);
        }
      }
    }

    private void ChangeCategoryFilter(ITraceProvider provider, TraceCategoryIds categoryFilter)
    {
      // ANDing with the switch lets a listener only narrow what the switch permits: a switch at
      // Information (0x0F) with a requested filter carrying 0x1F leaves 0x0F, and a zero request
      // clears everything except the Critical bit restored below.
      m_categoryFilter = (TraceCategoryIds)(Switch.Level & (SourceLevels)categoryFilter);

      // always enable critical. System.Diagnostics.TraceSourceSwitch.ShouldTrace does it anyway, so we're just making sure 
      // our trace calls go out to listeners.
      if ((Switch.Level & SourceLevels.Critical) != 0)
      {
        m_categoryFilter |= TraceCategoryIds.Critical;
      }      
      // The flag comes from the raw request, not the masked result, so any nonzero request passes
      // true even if the switch removes all of its bits.
      InMemoryTracing.SetTraceInMemory(provider, categoryFilter != 0);
    }


    /// <summary>
    /// Conditional(DEBUG) removes calls, argument evaluation included, from callers built without
    /// DEBUG; where present, an enabled Verbose bit sends the message to TraceEvent, whose own
    /// switch check still applies, and otherwise it is buffered in memory or dropped.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public void TraceVerbose(string message)
    {
      if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
      {
        TraceEvent(TraceEventType.Verbose, 0, message);
      }
      else if (InMemoryTracing.s_isOn)
      {
        // Read once so Slot and Records come from one buffer object within this call.
        InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
        // Interlocked.Increment gives each concurrent caller its own number, and the modulo wraps
        // it into the array: with size 4 and Slot at 5, the call gets 6 and writes record 2, so
        // records are reused every s_bufferSize calls.
        buffer.Records[System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Verbose, message, null);
      }
    }

    /// <summary>
    /// Same routing as the message overload; format and arguments reach the in-memory record
    /// without being formatted here.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public void TraceVerbose(string format, params object[] arguments)
    {
      if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
      {
        TraceEvent(TraceEventType.Verbose, 0, format, arguments);
      }
      else if (InMemoryTracing.s_isOn)
      {
        InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
        buffer.Records[System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Verbose, format, arguments);
      }
    }

    /// <summary>
    /// Same gate as TraceVerbose, keyed on the Information bit, with the same fallback to the
    /// buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public void TraceInformation(string message)
    {
      if ((m_categoryFilter & TraceCategoryIds.Information) != 0)
      {
        TraceEvent(TraceEventType.Information, 0, message);
      }
      else if (InMemoryTracing.s_isOn)
      {
        InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
        buffer.Records[System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Information, message, null);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public void TraceInformation(string format, params object[] arguments)
    {
      if ((m_categoryFilter & TraceCategoryIds.Information) != 0)
      {
        TraceEvent(TraceEventType.Information, 0, format, arguments);
      }
      else if (InMemoryTracing.s_isOn)
      {
        InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
        buffer.Records[System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Information, format, arguments);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public void TraceWarning(string message)
    {
      if ((m_categoryFilter & TraceCategoryIds.Warning) != 0)
      {
        TraceEvent(TraceEventType.Warning, 0, message);
      }
      else if (InMemoryTracing.s_isOn)
      {
        InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
        buffer.Records[System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Warning, message, null);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public void TraceWarning(string format, params object[] arguments)
    {
      if ((m_categoryFilter & TraceCategoryIds.Warning) != 0)
      {
        TraceEvent(TraceEventType.Warning, 0, format, arguments);
      }
      else if (InMemoryTracing.s_isOn)
      {
        InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
        buffer.Records[System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Warning, format, arguments);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public void TraceError(string message)
    {
      if ((m_categoryFilter & TraceCategoryIds.Error) != 0)
      {
        TraceEvent(TraceEventType.Error, 0, message);
      }
      else if (InMemoryTracing.s_isOn)
      {
        InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
        buffer.Records[System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Error, message, null);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public void TraceError(string format, params object[] arguments)
    {
      if ((m_categoryFilter & TraceCategoryIds.Error) != 0)
      {
        TraceEvent(TraceEventType.Error, 0, format, arguments);
      }
      else if (InMemoryTracing.s_isOn)
      {
        InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
        buffer.Records[System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Error, format, arguments);
      }
    }

    /// <summary>
    /// Not Conditional, since that attribute needs a void method, so the call always runs and
    /// returns null; a using statement accepts null and skips Dispose, but code that touches the
    /// result must check for null.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TraceSourceEntryExit TraceEntryExit([CallerMemberName]string message = "")
    {
      // do nothing in debug mode
      return null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TraceSourceEntryExit TraceEntryExit(string format, params object[] arguments)
    {
      // do nothing in debug mode
      return null;
    }

    /// <summary>
    /// Also null every time, so nothing is timed and the postStopAction overload below never calls
    /// its action.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TraceSourceStopwatch TracePerformance(string message)
    {
      // do nothing in debug mode
      return null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TraceSourceStopwatch TracePerformance(string format, params object[] arguments)
    {
      // do nothing in debug mode
      return null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TraceSourceStopwatch TracePerformance(TraceSourcePostStopAction postStopAction)
    {
      // do nothing in debug mode
      return null;
    }
  }
}
