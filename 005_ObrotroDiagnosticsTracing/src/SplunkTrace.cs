using System;
using System.Globalization;
using System.Linq;


namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Class representing a single Splunk Trace specification, 
    /// used in the HTTP Event Collector (HEC) http post data. 
    ///
    /// This class is publicly constructible. 
    /// </summary>
    public class SplunkTrace : ISplunkTrace
    {
        /// <summary>
        /// The message is kept unformatted until Message is read, so formatting cost and format
        /// errors occur only when the event is read.
        /// </summary>
        private string m_format;
        private object[] m_args;

        /// <summary>
        /// Creates a message-only splunk trace, with the specified message, that can be logged by a Splunk Sender. 
        /// </summary>
        /// <param name="source"> Name of the trace source responsible for trace origination.</param>
        /// <param name="message">The event message.</param>
        public SplunkTrace(string source, string message)
            : this(DateTime.UtcNow, source, message)
        { }

        /// <summary>
        /// Creates a message-only splunk trace, with the specified format string and optional arguments,  
        /// that can be logged by a Splunk Sender. 
        /// </summary>
        /// <param name="source">Name of the trace source responsible for trace origination.</param>
        /// <param name="format">Event message format string .</param>
        /// <param name="args">Optional arguments for the message format</param>
        public SplunkTrace(string source, string format, params object[] args)
            : this(DateTime.UtcNow, source, format, args)
        { }

        /// <summary>
        /// Creates a message and/or context-based splunk trace, with the specified 
        /// trace context and message, that can be logged by a Splunk Sender. 
        /// </summary>
        /// <param name="source">Name of the trace source responsible for trace origination.</param>
        /// <param name="traceContext">The trace context object.</param>
        /// <param name="message">The event message string.</param>
        public SplunkTrace(string source, TC traceContext, string message)
            : this(DateTime.UtcNow, source, traceContext, message)
        { }


        /// <summary>
        /// Creates a message and/or context-based splunk trace, with the specified trace context,
        /// message format string and message format arguments,  that can be logged by a Splunk Sender. 
        /// </summary>
        /// <param name="source">Name of the trace source responsible for trace origination.</param>
        /// <param name="traceContext">The trace context object.</param>
        /// <param name="format">The event message format string.</param>
        /// <param name="args">Optional arguments for the message format</param>
        public SplunkTrace(string source, TC traceContext, string format, params object[] args)
            : this(DateTime.UtcNow, source, traceContext, format, args)
        { }


        /// <summary>
        /// Creates a message-only splunk trace, with the specified time, source and message, 
        /// that can be logged by a Splunk Sender. 
        /// </summary>
        /// <param name="time">The timestamp to assign to the event.</param>
        /// <param name="source">Name of the trace source responsible for trace origination.</param>
        /// <param name="message">The event message.</param>
        public SplunkTrace(DateTime time, string source, string message)
        {
            // Message-only constructors leave TraceContext null.
            Time = time;
            Source = source;
            m_format = message;
        }


        /// <summary>
        /// Creates a message-only splunk trace, with the specified time, source, format string and format arguments,
        /// that can be logged by a Splunk Sender. 
        /// </summary>
        /// <param name="time">The timestamp to assign to the event.</param>
        /// <param name="source">Name of the trace source responsible for trace origination.</param>
        /// <param name="format">The event message format string.</param>
        /// <param name="args">Optional arguments for the message format string.</param>
        public SplunkTrace(DateTime time, string source, string format, params object[] args)
        {
            Time = time;
            Source = source;
            m_format = format;
            // A params call with no extra arguments stores an empty array, not null. Message still
            // goes through string.Format, so literal braces in format must be doubled.
            m_args = args;
        }

        /// <summary>
        /// Creates a single splunk trace with full output from the given trace attributes and the
        /// associated trace context. 
        /// </summary>
        /// <param name="time">The timestamp to assign to the event.</param>
        /// <param name="source">Name of the trace source responsible for trace origination.</param>
        /// <param name="traceContext">The trace context object.</param>
        /// <param name="message">The event message string.</param>
        public SplunkTrace(DateTime time, string source, TC traceContext, string message)
        {
            // The context is kept by reference; later changes to it appear in this trace.
            TraceContext = traceContext;
            Time = time;
            Source = source;
            m_format = message;
        }


        /// <summary>
        /// Creates a single splunk trace with full output from the given trace attributes and the
        /// associated trace context.
        /// </summary>
        /// <param name="time">The timestamp to assign to the event.</param>
        /// <param name="source">Name of the trace source responsible for trace origination.</param>
        /// <param name="traceContext">The trace context object.</param>
        /// <param name="format">The event message format string.</param>
        /// <param name="args">Optional arguments for the message format</param>
        public SplunkTrace(DateTime time, string source, TC traceContext, string format, params object[] args)
        {
            // Time is taken as given, with no conversion to UTC; only the overloads without a time
            // use DateTime.UtcNow.
            TraceContext = traceContext;
            Time = time;
            Source = source;
            m_format = format;
            m_args = args;
        }

        /// <summary>
        /// Returns the timestamp for the event.
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// Returns the source of the event.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Returns the optional source type assigned to the specific event.  
        /// Used by the Splunk indexer to infer the type of event.
        /// </summary>
        public string SourceType { get; set; }

        /// <summary>
        /// Returns the associated trace context of the event.
        /// </summary>
        public TC TraceContext { get; set; }

        /// <summary>
        /// A message which contains human-readable information about the event.
        /// </summary>
        public string Message
        {
            get
            {
                // Both null gives null. With no format, the arguments are concatenated: {"id=", 7}
                // gives "id=7". With both, the invariant culture applies. A format alone is
                // returned as is.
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
            // Setting clears the arguments so the new text is taken literally.
            set { m_format = value; m_args = null; }
        }


        /// <summary>
        /// Returns the optional version of the event.
        /// </summary>
        public string Version { get; set; }
    }
}
