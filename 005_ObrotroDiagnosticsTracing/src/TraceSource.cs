/*
 * Wraps System.Diagnostics.TraceSource with a cached category mask that decides, for each call,
 * whether a message goes to the listeners, to the shared in-memory buffer, or nowhere. Both
 * constructors seed the mask from the switch level and give ChangeCategoryFilter to every attached
 * CtxTraceListener, which may rewrite the mask and set in-memory tracing at runtime. The four
 * level methods are Conditional on TRACE, so callers compiled without TRACE drop them. The
 * entry/exit and performance helpers return disposable trackers that log on creation or disposal,
 * but only while the Verbose category is enabled; otherwise they return null.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
  public class TraceSource : System.Diagnostics.TraceSource, ITraceProviderInfo
  {
    public string ModuleName { get { return Name; } }
    /// <summary>
    /// Takes the module id from the first CtxTraceListener attached; with none, it is derived
    /// from the source name, so the same name always yields the same id.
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
    /// Shared by every trace method; Init sets it from the switch, and afterwards only
    /// ChangeCategoryFilter changes it, so direct changes to Switch.Level later do not reach it
    /// until the callback runs.
    /// </summary>
    private TraceCategoryIds m_categoryFilter = TraceCategoryIds.All;

    public TraceSource(string name)
      : base(name)
    {
      Init();
    }

    public TraceSource(string name, SourceLevels defaultLevel)
      : base(name, defaultLevel)
    {
      Init();
    }

    private void Init()
    {
      // Reinterprets the switch's SourceLevels bits as category bits; this replaces the All
      // initializer in both constructors.
      m_categoryFilter = (TraceCategoryIds)Switch.Level;

      foreach (TraceListener listener in Listeners)
      {
        CtxTraceListener galretiaTraceListener = listener as CtxTraceListener;
        if (galretiaTraceListener != null)
        {
          // Each CtxTraceListener can later narrow this source's filter at runtime through
          // this callback.
          galretiaTraceListener.SetChangeCategoryFilterCallback(ChangeCategoryFilter);
        }
      }
    }

    private void ChangeCategoryFilter(ITraceProvider provider, TraceCategoryIds categoryFilter)
    {
      // Masking with the switch lets the callback only remove categories: with the switch at
      // Warning (0x07) and a request carrying 0x0F, the result is 0x07, and a zero request leaves
      // at most the Critical bit restored below.
      m_categoryFilter = (TraceCategoryIds)(Switch.Level & (SourceLevels)categoryFilter);

      // always enable critical. System.Diagnostics.TraceSourceSwitch.ShouldTrace does it anyway, so we're just making sure 
      // our trace calls go out to listeners.
      if ((Switch.Level & SourceLevels.Critical) != 0)
      {
        m_categoryFilter |= TraceCategoryIds.Critical;
      }
      // The flag follows the unmasked request, so any nonzero request passes true no matter how
      // much of it the switch allows.
      InMemoryTracing.SetTraceInMemory(provider, categoryFilter != 0);
    }

    /// <summary>
    /// With the Verbose bit set, the message goes to TraceEvent, which applies the switch again;
    /// with it clear, the message is kept only while in-memory tracing is on and is otherwise
    /// dropped.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("TRACE")]
    public void TraceVerbose(string message)
    {
      if ((m_categoryFilter & TraceCategoryIds.Verbose) != 0)
      {
        TraceEvent(TraceEventType.Verbose, 0, message);
      }
      else if (InMemoryTracing.s_isOn)
      {
        // Taken into a local so Slot and Records come from one buffer object.
        InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
        // Interlocked.Increment gives concurrent callers distinct numbers, and the modulo maps
        // them onto the records, so size 8 and number 11 write record 3, and records are reused
        // every s_bufferSize calls.
        buffer.Records[System.Threading.Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(this, TraceCategory.Verbose, message, null);
      }
    }

    /// <summary>
    /// When the category is on, format and arguments are passed to TraceEvent; otherwise they go to
    /// the in-memory record unformatted.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("TRACE")]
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

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("TRACE")]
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
    [Conditional("TRACE")]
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
    [Conditional("TRACE")]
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
    [Conditional("TRACE")]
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
    [Conditional("TRACE")]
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
    [Conditional("TRACE")]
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
    /// Not Conditional, because that attribute needs a void method. Returns null when Verbose is
    /// off, which a using block tolerates; otherwise it returns a tracker that writes the Enter
    /// line now and the Exit line on disposal. The message defaults to the caller's member name.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TraceSourceEntryExit TraceEntryExit([CallerMemberName]string message = "")
    {
      if ((m_categoryFilter & TraceCategoryIds.Verbose) == 0)
      {
        return null;
      }
      return new TraceSourceEntryExit(this, message);
    }

    /// <summary>
    /// The tracker formats at once with the invariant culture, so a malformed format throws here
    /// rather than at Dispose.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TraceSourceEntryExit TraceEntryExit(string format, params object[] arguments)
    {
      if ((m_categoryFilter & TraceCategoryIds.Verbose) == 0)
      {
        return null;
      }
      return new TraceSourceEntryExit(this, format, arguments);
    }

    /// <summary>
    /// Returns a started stopwatch only while Verbose is on; its Dispose writes the message with
    /// the {Elapsed} token replaced by the elapsed time.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TraceSourceStopwatch TracePerformance(string message)
    {
      if ((m_categoryFilter & TraceCategoryIds.Verbose) == 0)
      {
        return null;
      }
      return new TraceSourceStopwatch(this, message);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TraceSourceStopwatch TracePerformance(string format, params object[] arguments)
    {
      if ((m_categoryFilter & TraceCategoryIds.Verbose) == 0)
      {
        return null;
      }
      return new TraceSourceStopwatch(this, format, arguments);
    }

    /// <summary>
    /// At Dispose, the action receives the stopped stopwatch, and only a non-null result is traced.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TraceSourceStopwatch TracePerformance(TraceSourcePostStopAction postStopAction)
    {
      if ((m_categoryFilter & TraceCategoryIds.Verbose) == 0)
      {
        return null;
      }
      return new TraceSourceStopwatch(this, postStopAction);
    }
  }
}
