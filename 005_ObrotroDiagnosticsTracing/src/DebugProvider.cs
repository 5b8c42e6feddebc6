using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// This implements a trace block for outputting to a trace provider, in this case to an attached debugger through Debugger.Log.
    /// </summary>
    public class DebugProvider : CtxTraceListener, ITraceProvider, ITraceProviderInfo, ICdfProviderBackend
    {
        /// <summary>
        /// Create an instance of a Debug trace block.
        /// </summary>
        public DebugProvider()
        { }

        /// <summary>
        /// Create an instance of the generic trace block, allow a name.
        /// </summary>
        /// <param name="name">A name for this instance.</param>
        public DebugProvider(string name) : base(name)
        { }

        /// <summary>
        /// Creates a new instance of DebugProvider
        /// </summary>
        public static DebugProvider Create(string name)
        {
            // Named instances are shared: a name that is already registered returns that listener
            // instead of building a second one, and the cast throws if the name belongs to a
            // listener of another type.
            CtxTraceListener existingReference;
            if (LookupInstance(name, out existingReference) == true)
            {
                return (DebugProvider)existingReference;
            }
            else
            {
                // Only this branch builds a new provider; it runs when no listener with this name
                // has been registered yet.
                DebugProvider newReference = new DebugProvider(name);
                // The setting getter always answers null, so the provider is initialized with no
                // configured values; the false argument is passed through as is.
                newReference.InitializeProvider((x, y) => { return null; }, false);
                return newReference;
            }
        }

        /// <summary>
        /// Write a verbose tracing message.
        /// </summary>
        /// <param name="message">Simple string to write to trace log.</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string message)
        {
            // Every level goes to the debugger unfiltered; this class does no category check of
            // its own before formatting.
            InternalWrite(TraceCategory.Verbose, message);
        }

        /// <summary>
        /// Write a verbose tracing message.
        /// </summary>
        /// <param name="format">String format specification</param>
        /// <param name="args">String format arguments</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string format, params object[] args)
        {
            // Invariant culture keeps numbers and dates in the output the same on every machine,
            // so logs from different locales compare line for line. A format string with more
            // placeholders than args throws here, before the try in InternalWrite can catch it.
            InternalWrite(TraceCategory.Verbose, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Write an informative level message.
        /// </summary>
        /// <param name="message">Simple string to write to trace log.</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string message)
        {
            InternalWrite(TraceCategory.Information, message);
        }

        /// <summary>
        /// Write an information level message.
        /// </summary>
        /// <param name="format">String format specification</param>
        /// <param name="args">String format arguments</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string format, params object[] args)
        {
            InternalWrite(TraceCategory.Information, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Write a warning level message.
        /// </summary>
        /// <param name="message">Simple string to write to trace log.</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string message)
        {
            InternalWrite(TraceCategory.Warning, message);
        }

        /// <summary>
        /// Write an warning level message.
        /// </summary>
        /// <param name="format">String format specification</param>
        /// <param name="args">String format arguments</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string format, params object[] args)
        {
            InternalWrite(TraceCategory.Warning, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Write a error level message.
        /// </summary>
        /// <param name="message">Simple string to write to trace log.</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string message)
        {
            InternalWrite(TraceCategory.Error, message);
        }

        /// <summary>
        /// Write an error level message.
        /// </summary>
        /// <param name="format">String format specification</param>
        /// <param name="args">String format arguments</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string format, params object[] args)
        {
            InternalWrite(TraceCategory.Error, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Write an auto-entry exit message
        /// </summary>
        /// <param name="message">Simple string to write to trace log.</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit([System.Runtime.CompilerServices.CallerMemberName] string message = "")
        {
            // With no argument the compiler supplies the calling member's name, so a bare call
            // records which method was entered or left.
            InternalWrite(TraceCategory.EntryExit, message);
        }

        /// <summary>
        /// Write an auto-entry exit message.
        /// </summary>
        /// <param name="format">String format specification</param>
        /// <param name="args">String format arguments</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(string format, params object[] args)
        {
            InternalWrite(TraceCategory.EntryExit, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Write a performance monitoring message.
        /// </summary>
        /// <param name="message">Simple string to write to trace log.</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string message)
        {
            InternalWrite(TraceCategory.Performance, message);
        }

        /// <summary>
        /// Write a performance monitoring message.
        /// </summary>
        /// <param name="format">String format specification</param>
        /// <param name="args">String format arguments</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string format, params object[] args)
        {
            InternalWrite(TraceCategory.Performance, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Write a verbose tracing message.
        /// </summary>
        /// <param name="message">Simple string to write to trace log.</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string message)
        {
            // Context overloads append the context's text in brackets after the message, for
            // example "[Mod] [Verbose] text [ctx]".
            InternalWrite(TraceCategory.Verbose, traceContext, message);
        }

        /// <summary>
        /// Write a verbose tracing message.
        /// </summary>
        /// <param name="format">String format specification</param>
        /// <param name="args">String format arguments</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            InternalWrite(TraceCategory.Verbose, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Write an informative level message.
        /// </summary>
        /// <param name="message">Simple string to write to trace log.</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string message)
        {
            InternalWrite(TraceCategory.Information, traceContext, message);
        }

        /// <summary>
        /// Write an information level message.
        /// </summary>
        /// <param name="format">String format specification</param>
        /// <param name="args">String format arguments</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string format, params object[] args)
        {
            InternalWrite(TraceCategory.Information, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Write a warning level message.
        /// </summary>
        /// <param name="message">Simple string to write to trace log.</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string message)
        {
            InternalWrite(TraceCategory.Warning, traceContext, message);
        }

        /// <summary>
        /// Write an warning level message.
        /// </summary>
        /// <param name="format">String format specification</param>
        /// <param name="args">String format arguments</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string format, params object[] args)
        {
            InternalWrite(TraceCategory.Warning, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Write a error level message.
        /// </summary>
        /// <param name="message">Simple string to write to trace log.</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string message)
        {
            InternalWrite(TraceCategory.Error, traceContext, message);
        }

        /// <summary>
        /// Write an error level message.
        /// </summary>
        /// <param name="format">String format specification</param>
        /// <param name="args">String format arguments</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string format, params object[] args)
        {
            InternalWrite(TraceCategory.Error, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Write an auto-entry exit message
        /// </summary>
        /// <param name="message">Simple string to write to trace log.</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, [System.Runtime.CompilerServices.CallerMemberName] string message = "")
        {
            // This overload takes a context but calls the two-argument InternalWrite, so the
            // context is not written, unlike every other context overload.
            InternalWrite(TraceCategory.EntryExit, message);
        }

        /// <summary>
        /// Write an auto-entry exit message.
        /// </summary>
        /// <param name="format">String format specification</param>
        /// <param name="args">String format arguments</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            InternalWrite(TraceCategory.EntryExit, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Write a performance monitoring message.
        /// </summary>
        /// <param name="message">Simple string to write to trace log.</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string message)
        {
            InternalWrite(TraceCategory.Performance, traceContext, message);
        }

        /// <summary>
        /// Write a performance monitoring message.
        /// </summary>
        /// <param name="format">String format specification</param>
        /// <param name="args">String format arguments</param>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string format, params object[] args)
        {
            InternalWrite(TraceCategory.Performance, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Output the formatted string to the trace listener.
        /// </summary>
        /// <param name="eventCache">Not used.</param>
        /// <param name="source">Not used.</param>
        /// <param name="traceCategory">One of verbose, information, warning, error, entryexit, performance.</param>
        /// <param name="message">String message to send to trace.</param>
        public override void ListenerWrite(TraceEventCache eventCache, string source, TraceCategory traceCategory, string message)
        {
            // Errors in formatting or in the debugger call are swallowed so that tracing can never
            // throw into the caller.
            try
            {
                // The listener is set up on first use, because this path can be reached by the
                // trace framework without going through Create.
                InitializeListenerIfNeeded();

                // The builder is per thread and starts with "[", so the result reads "[module]
                // [category] message" followed by a newline. Each GetLocal must be matched by
                // ReleaseLocalToString on the same thread, before any other use of the local
                // builder.
                var builder = ThreadStaticStringBuilder.GetLocal("[", 512);
                builder.Append(m_moduleName);
                builder.Append("] [");
                builder.Append(traceCategory.Name);
                builder.Append("] ");
                builder.Append(message);
                builder.Append(Environment.NewLine);

                // Debugger.Log sends nothing when no debugger is attached, so this costs only the
                // formatting when run without one.
                Debugger.Log(0, null, ThreadStaticStringBuilder.ReleaseLocalToString(builder));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shared formatter for the plain overloads; it produces the same line shape as
        /// ListenerWrite, without the initialization step.
        /// </summary>
        private void InternalWrite(TraceCategory traceCategory, string message)
        {
            try
            {
                var builder = ThreadStaticStringBuilder.GetLocal("[", 512);
                builder.Append(m_moduleName);
                builder.Append("] [");
                builder.Append(traceCategory.Name);
                builder.Append("] ");
                builder.Append(message);
                builder.Append(Environment.NewLine);

                Debugger.Log(0, null, ThreadStaticStringBuilder.ReleaseLocalToString(builder));
            }
            catch
            {
            }
        }

        /// <summary>
        /// traceContext must not be null: ToString on null throws, and the catch then drops the
        /// message without a trace.
        /// </summary>
        private void InternalWrite(TraceCategory traceCategory, TC traceContext, string message)
        {
            try
            {
                var builder = ThreadStaticStringBuilder.GetLocal("[", 512);
                builder.Append(m_moduleName);
                builder.Append("] [");
                builder.Append(traceCategory.Name);
                builder.Append("] ");
                builder.Append(message);
                builder.Append(" [");
                builder.Append(traceContext.ToString());
                builder.Append(']');
                builder.Append(Environment.NewLine);

                Debugger.Log(0, null, ThreadStaticStringBuilder.ReleaseLocalToString(builder));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Explicit implementation, reachable only through the ICdfProviderBackend interface. No
        /// newline is added, unlike the other writers.
        /// </summary>
        void ICdfProviderBackend.Write(TC traceContext, string message, string comment)
        {
            try
            {
                StringBuilder builder = ThreadStaticStringBuilder.GetLocal("[", 512).
                Append(m_moduleName).Append("] [").Append(traceContext.m_traceCategory.Name).Append("] ").Append(message);
                // A line of zero means no caller location was captured, so the method, file and
                // line block is left out.
                if (traceContext.m_line != 0)
                {
                    builder.Append(" [");
                    builder.Append("Method=");
                    builder.Append(traceContext.m_method);
                    builder.Append(", File=");
                    builder.Append(traceContext.m_file);
                    builder.Append(", Line=");
                    builder.Append(traceContext.m_line);
                }
                // With no location block, the comment still opens with ", " and is closed by "]"
                // without any "[" before it.
                if (comment != null)
                {
                    builder.Append(", ");
                    builder.Append(comment);
                }
                // The closing bracket is added even when neither location nor comment was written,
                // giving "[mod] [cat] message]".
                builder.Append(']');

                Debugger.Log(0, null, ThreadStaticStringBuilder.ReleaseLocalToString(builder));
            }
            catch (Exception ex)
            {
                // Failures are reported on the system module instead of being dropped; if that
                // also throws, the exception leaves this method.
                TraceModules.System.TraceError(ex.ToString());
            }
        }

    }
}
