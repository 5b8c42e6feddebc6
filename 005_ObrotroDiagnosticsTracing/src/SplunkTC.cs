using System;
using System.Linq;
using System.Globalization;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Specifies a Splunk trace context; a collection of trace attributes that contains
    /// trace message. This class represents an advanced usage of the Splunk Sender, where 
    /// our trace context (previously an external Splunk-specific data object) is extended 
    /// with the Splunk trace specification. 
    /// 
    /// When making a Splunk Sender HTTP Event Collector (HEC) request,
    /// a valid Splunk trace specification needs to be passed to the
    /// server. That include timestamp (time), version, event source, source type, index, and the actual 
    /// JSON-formatted single trace (event) data.
    /// 
    /// This class represents an extended trace context, which can 
    /// be used to express this complete external Splunk trace format. 
    /// It is fully backward compatible with external usage scenarios.
    /// 
    /// Performance note: The implementation is optimized for running together 
    /// with the CDF trace system. In those cases we will export the original 
    /// TC object "as is", using just enough information from the underlying SplunkTrace
    /// to form the external Splunk trace format (CTX_TRACE* fields). 
    /// </summary>
    public class SplunkTC : TC, ISplunkTrace
    {


        /// <summary>
        /// Creates a message-only splunk trace, with the specified message, that can be logged by a Splunk Sender. 
        /// </summary>
        /// <param name="source">Name of the trace source responsible for trace origination. This overrides the trace module.</param>
        /// <param name="message">A literal event message.</param>
        public SplunkTC(string source, string message)
            : this(DateTime.UtcNow, source, message)
        { }

        /// <summary>
        /// Creates a message-only splunk trace, with the specified format string and optional arguments,  
        /// that can be logged by a Splunk Sender. 
        /// </summary>
        /// <param name="source">Name of the trace source responsible for trace origination. This overrides the trace module.</param>
        /// <param name="format">A format string for the event message.</param>
        /// <param name="args">Optional arguments for the message format string.</param>
        public SplunkTC(string source, string format, params object[] args)
            : this(DateTime.UtcNow, source, format, args)
        { }

        /// <summary>
        /// Creates a message and/or context-based splunk trace, with the specified 
        /// trace context and message, that can be logged by a Splunk Sender. 
        /// </summary>
        /// <param name="source">Name of the trace source responsible for trace origination. This overrides the trace module.</param>
        /// <param name="traceContext">Optional parent context to merge into the trace.</param>
        /// <param name="message">A literal event message.</param>
        public SplunkTC(string source, TC traceContext, string message)
            : this(DateTime.UtcNow, source, traceContext, message)
        { }


        /// <summary>
        /// Creates a message and/or context-based splunk trace, with the specified trace context,
        /// message format string and message format arguments,  that can be logged by a Splunk Sender. 
        /// </summary>
        /// <param name="source">Name of the trace source responsible for trace origination. This overrides the trace module.</param>
        /// <param name="traceContext">Optional parent context to merge into the trace.</param>
        /// <param name="format">A format string for the event message.</param>
        /// <param name="args">Optional arguments for the message format string.</param>
        public SplunkTC(string source, TC traceContext, string format, params object[] args)
            : this(DateTime.UtcNow, source, traceContext, format, args)
        { }


        /// <summary>
        /// Creates a message-only splunk trace, with the specified time, source and message, 
        /// that can be logged by a Splunk Sender. 
        /// </summary>
        /// <param name="time">The timestamp to assign to the event.</param>
        /// <param name="source">Name of the trace source responsible for trace origination. This overrides the trace module.</param>
        /// <param name="message">A literal event message.</param>
        public SplunkTC(DateTime time, string source, string message)
            : base(null)
        {
            Time = time;
            Source = source;
            m_format = message;
        }


        /// <summary>
        /// Creates a message-only splunk trace, with the specified time, source, format string and format arguments,
        /// that can be logged by a Splunk Sender. 
        /// </summary>
        /// <param name="time">The timestamp to assign to the event.</param>
        /// <param name="source">Name of the trace source responsible for trace origination. This overrides the trace module.</param>
        /// <param name="format">A format string for the event message.</param>
        /// <param name="args">Optional arguments for the message format string.</param>
        public SplunkTC(DateTime time, string source, string format, params object[] args)
            : base(null)
        {
            Time = time;
            Source = source;
            m_format = format;
            m_args = args;
        }

        /// <summary>
        /// Creates a single splunk trace with full output from the given trace attributes and the
        /// associated trace context. 
        /// </summary>
        /// <param name="time">The timestamp to assign to the event.</param>
        /// <param name="source">Name of the trace source responsible for trace origination. This may differ from the trace module.</param>
        /// <param name="traceContext">Optional parent context to merge into the trace.</param>
        /// <param name="message">A literal event message.</param>
        public SplunkTC(DateTime time, string source, TC traceContext, string message)
            : base(null)
        {
            if (traceContext != null)
                Add(traceContext);
            Time = time;
            Source = source;
            m_format = message;
        }


        /// <summary>
        /// Creates a single splunk trace with full output from the given trace attributes and the
        /// associated trace context.
        /// </summary>
        /// <param name="time">The timestamp to assign to the event.</param>
        /// <param name="source">Name of the trace source responsible for trace origination. This may differ from the trace module.</param>
        /// <param name="traceContext">Optional parent context to merge into the trace.</param>
        /// <param name="format">A format string for the event message.</param>
        /// <param name="args">Optional arguments for the message format string.</param>
        public SplunkTC(DateTime time, string source, TC traceContext, string format, params object[] args)
            : base(null)
        {
            if (traceContext != null)
                Add(traceContext);
            Time = time;
            Source = source;
            m_format = format;
            m_args = args;
        }

        /// <summary>
        /// Returns the timestamp for the event.
        /// </summary>
        public DateTime Time
        {
            get { return m_time; }
            set { m_time = value; }

        }

        /// <summary>
        /// Gets or sets the event source; for normal usage this is synonymous with the trace module. 
        /// For advanced usage, this may be set to the any string that governs the particular subset of events.
        /// </summary>
        public string Source
        {
            get { return m_moduleName; }
            set { m_moduleName = value; }
        }

        /// <summary>
        /// Returns the optional source type assigned to the specific event.  
        /// Used by the Splunk indexer to infer the type of event.
        /// </summary>
        public string SourceType { get; set; }

        /// <summary>
        /// Sets or returns the complete TC object.
        /// </summary>
        /// <remarks>
        /// Setting the context object is not supported. 
        /// </remarks>
        public TC TraceContext { get { return this; } set { throw new NotSupportedException("Use SplunkTrace class instead for external TC objects"); } }

        /// <summary>
        /// Gets or sets a message which contains human-readable information about the event.
        /// </summary>
        public string Message
        {
            get
            {
                if (m_format == null)
                {
                    if (m_args != null)
                        return string.Concat(m_args);
                    return null;
                }
                if (m_args != null)
                    return string.Format(CultureInfo.InvariantCulture, m_format, m_args);
                return m_format;
            }
            set { m_format = value; m_args = null; }
        }


        /// <summary>
        /// Gets or sets the optional version of the event.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Returns the method name associated with this event trace.
        /// </summary>
        public string MethodName
        {
            get { return m_method; }
            set { m_method = value; }
        }

        /// <summary>
        /// Returns the associated source file for the particular trace statement in the event trace.
        /// </summary>
        public string SourceFile
        {
            get { return m_file; }
            set { m_file = value; }
        }

        /// <summary>
        /// Gets the line number for the source file for the particular trace statement 
        /// in the event trace.
        /// </summary>
        public int LineNumber
        {
            get { return m_line; }
            set { m_line = value; }
        }
    }
}
