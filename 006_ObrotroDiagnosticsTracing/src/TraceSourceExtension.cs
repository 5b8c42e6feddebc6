using System.Diagnostics;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Extension methods for <see cref="TraceSource"/>.
    /// </summary>
    public static class TraceSourceExtension
    {
        /// <summary>
        /// Calls the <see cref="System.Diagnostics.TraceSource.TraceEvent(TraceEventType, int, string)"/> method if the verbose bit is set.
        /// </summary>
        /// <param name="traceSource">The trace source.</param>
        /// <param name="msg">The message to trace.</param>
        [Conditional("TRACE")]
        public static void TraceVerbose(this TraceSource traceSource, string msg)
        {
            // Casting TraceEventType to SourceLevels tests a single bit. Because the Verbose level
            // bits include the Warning and Error bits, those events pass too when the level is
            // Verbose.
            if ((traceSource.Switch.Level & (SourceLevels)TraceEventType.Verbose) != 0)
                traceSource.TraceEvent(TraceEventType.Verbose, 0, msg);
        }
        /// <summary>
        /// Calls the <see cref="System.Diagnostics.TraceSource.TraceEvent(TraceEventType, int, string, object[])"/> method if the verbose bit is set.
        /// </summary>
        /// <param name="traceSource">The trace source.</param>
        /// <param name="format">The format string.</param>
        /// <param name="arguments">Format arguments</param>
        [Conditional("TRACE")]
        public static void TraceVerbose(this TraceSource traceSource, string format, params object[] arguments)
        {
            if ((traceSource.Switch.Level & (SourceLevels)TraceEventType.Verbose) != 0)
                traceSource.TraceEvent(TraceEventType.Verbose, 0, format, arguments);
        }

        /// <summary>
        /// Calls the <see cref="System.Diagnostics.TraceSource.TraceEvent(TraceEventType, int, string)"/> method if the warning bit is set.
        /// </summary>
        /// <param name="traceSource">The trace source.</param>
        /// <param name="msg">The message to trace.</param>
        [Conditional("TRACE")]
        public static void TraceWarning(this TraceSource traceSource, string msg)
        {
            // The Warning level also contains the Error and Critical bits, so this passes for any
            // level at or below Warning severity.
            if ((traceSource.Switch.Level & (SourceLevels)TraceEventType.Warning) != 0)
                traceSource.TraceEvent(TraceEventType.Warning, 0, msg);
        }
        /// <summary>
        /// Calls the <see cref="System.Diagnostics.TraceSource.TraceEvent(TraceEventType, int, string, object[])"/> method if the warning bit is set.
        /// </summary>
        /// <param name="traceSource">The trace source.</param>
        /// <param name="format">The format string.</param>
        /// <param name="arguments">Format arguments</param>
        [Conditional("TRACE")]
        public static void TraceWarning(this TraceSource traceSource, string format, params object[] arguments)
        {
            if ((traceSource.Switch.Level & (SourceLevels)TraceEventType.Warning) != 0)
                traceSource.TraceEvent(TraceEventType.Warning, 0, format, arguments);
        }

        /// <summary>
        /// Calls the <see cref="System.Diagnostics.TraceSource.TraceEvent(TraceEventType, int, string)"/> method if the error bit is set.
        /// </summary>
        /// <param name="traceSource">The trace source.</param>
        /// <param name="msg">The message to trace.</param>
        [Conditional("TRACE")]
        public static void TraceError(this TraceSource traceSource, string msg)
        {
            // True for every level from Error upward, such as Warning, Information or Verbose,
            // because each level includes the Error bit.
            if ((traceSource.Switch.Level & (SourceLevels)TraceEventType.Error) != 0)
                traceSource.TraceEvent(TraceEventType.Error, 0, msg);
        }
        /// <summary>
        /// Calls the <see cref="System.Diagnostics.TraceSource.TraceEvent(TraceEventType, int, string, object[])"/> method if the error bit is set.
        /// </summary>
        /// <param name="traceSource">The trace source.</param>
        /// <param name="format">The format string.</param>
        /// <param name="arguments">Format arguments</param>
        [Conditional("TRACE")]
        public static void TraceError(this TraceSource traceSource, string format, params object[] arguments)
        {
            if ((traceSource.Switch.Level & (SourceLevels)TraceEventType.Error) != 0)
                traceSource.TraceEvent(TraceEventType.Error, 0, format, arguments);
        }
        /// <summary>
        /// Disposable object 
        /// </summary>
        /// <param name="traceSource">The trace source.</param>
        /// <param name="message">The trace message</param>
        /// <returns><see cref="TraceSourceEntryExit"/></returns>
        public static TraceSourceEntryExit TraceEntryExit(this TraceSource traceSource, string message)
        {
            // Returns null when Verbose is off, so callers need a null-tolerant dispose.
            if ((traceSource.Switch.Level & (SourceLevels)TraceEventType.Verbose) == 0)
                return null;
            return new TraceSourceEntryExit(traceSource, message);
        }
        /// <summary>
        /// Disposable object 
        /// </summary>
        /// <param name="traceSource">The trace source.</param>
        /// <param name="format">A composite format string that formats the output data.</param>
        /// <param name="arguments">An object array containing zero or more data objects to format.</param>
        public static TraceSourceEntryExit TraceEntryExit(this TraceSource traceSource, string format, params object[] arguments)
        {
            // The format is only applied when Verbose is on, which avoids the cost of formatting
            // when tracing is off.
            if ((traceSource.Switch.Level & (SourceLevels)TraceEventType.Verbose) == 0)
                return null;
            return new TraceSourceEntryExit(traceSource, format, arguments);
        }

        /// <summary>
        /// Disposable object 
        /// </summary>
        /// <param name="traceSource">The trace source.</param>
        /// <param name="message">The trace message</param>
        /// <returns><see cref="TraceSourceStopwatch"/></returns>
        public static TraceSourceStopwatch TracePerformance(this TraceSource traceSource, string message)
        {
            // Returns null when Verbose is off, so no timing happens at all in that case.
            if ((traceSource.Switch.Level & (SourceLevels)TraceEventType.Verbose) == 0)
                return null;
            return new TraceSourceStopwatch(traceSource, message);
        }
        /// <summary>
        /// Disposable object 
        /// </summary>
        /// <param name="traceSource">The trace source.</param>
        /// <param name="format">A composite format string that formats the output data.</param>
        /// <param name="arguments">An object array containing zero or more data objects to format.</param>
        public static TraceSourceStopwatch TracePerformance(this TraceSource traceSource, string format, params object[] arguments)
        {
            if ((traceSource.Switch.Level & (SourceLevels)TraceEventType.Verbose) == 0)
                return null;
            return new TraceSourceStopwatch(traceSource, format, arguments);
        }
        /// <summary>
        /// Disposable object 
        /// </summary>
        /// <param name="traceSource">The trace source.</param>
        /// <param name="postStopAction">Post action to do when its disposed</param>
        public static TraceSourceStopwatch TracePerformance(this TraceSource traceSource, TraceSourcePostStopAction postStopAction)
        {
            // Returns null when Verbose is off, and then postStopAction never runs.
            if ((traceSource.Switch.Level & (SourceLevels)TraceEventType.Verbose) == 0)
                return null;
            return new TraceSourceStopwatch(traceSource, postStopAction);
        }
    }
}
