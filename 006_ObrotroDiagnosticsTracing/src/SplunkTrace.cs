using System;
using System.Globalization;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Represents a message to be emitted.
    /// </summary>
    public class SplunkTrace : ISplunkTrace
    {
        /// <summary>
        /// Constructor. Time is automatically set to the present time in UTC.
        /// </summary>
        /// <param name="source">Event source.</param>
        /// <param name="message">Event message.</param>
        public SplunkTrace(string source, string message)
            : this(DateTime.UtcNow, source, message)
        {
        }

        /// <summary>
        /// Constructor. Time is automatically set to the present time in UTC.
        /// </summary>
        /// <param name="source">Event source.</param>
        /// <param name="format">Event message format string.</param>
        /// <param name="args">Event message arguments.</param>
        public SplunkTrace(string source, string format, params object[] args)
            : this(DateTime.UtcNow, source, format, args)
        {
        }

        /// <summary>
        /// Constructor. Time is automatically set to the present time in UTC.
        /// </summary>
        /// <param name="source">Event source.</param>
        /// <param name="traceContext">Event context.</param>
        /// <param name="message">Event message.</param>
        public SplunkTrace(string source, TC traceContext, string message)
            : this(DateTime.UtcNow, source, traceContext, message)
        {
        }

        /// <summary>
        /// Constructor. Time is automatically set to the present time in UTC.
        /// </summary>
        /// <param name="source">Event source.</param>
        /// <param name="traceContext">Event context.</param>
        /// <param name="format">Event message format string.</param>
        /// <param name="args">Event message arguments.</param>
        public SplunkTrace(string source, TC traceContext, string format, params object[] args)
            : this(DateTime.UtcNow, source, traceContext, format, args)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="time">Event time.</param>
        /// <param name="source">Event source.</param>
        /// <param name="message">Event message.</param>
        public SplunkTrace(DateTime time, string source, string message)
        {
            // This form keeps no arguments, so the message is returned exactly as given and braces
            // in it need no escaping.
            Time = time;
            Source = source;
            m_format = message;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="time">Event time.</param>
        /// <param name="source">Event source.</param>
        /// <param name="format">Event message format string.</param>
        /// <param name="args">Event message arguments.</param>
        public SplunkTrace(DateTime time, string source, string format, params object[] args)
        {
            Time = time;
            Source = source;
            m_format = format;
            m_args = args;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="time">Event time.</param>
        /// <param name="source">Event source.</param>
        /// <param name="traceContext">Event context.</param>
        /// <param name="message">Event message.</param>
        public SplunkTrace(DateTime time, string source, TC traceContext, string message)
        {
            // The context is kept by reference, so changes made to it later still show up when the
            // event is sent.
            TraceContext = traceContext;
            Time = time;
            Source = source;
            m_format = message;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="time">Event time.</param>
        /// <param name="source">Event source.</param>
        /// <param name="traceContext">Event context.</param>
        /// <param name="format">Event message format string.</param>
        /// <param name="args">Event message arguments.</param>
        public SplunkTrace(DateTime time, string source, TC traceContext, string format, params object[] args)
        {
            TraceContext = traceContext;
            Time = time;
            Source = source;
            m_format = format;
            m_args = args;
        }

        private string m_format;
        private object[] m_args;

        /// <inheritdoc/>
        public DateTime Time { get; set; }

        /// <inheritdoc/>
        public string Source { get; set; }

        /// <inheritdoc/>
        public string SourceType { get; set; }

        /// <inheritdoc/>
        public TC TraceContext { get; set; }

        /// <inheritdoc/>
        public string Message
        {
            get
            {
                // Without a format string, the arguments are joined with nothing between them, so
                // ("a", 1) gives "a1"; with neither one the message is null.
                if (m_format == null)
                {
                    return m_args != null ? string.Concat(m_args) : null;
                }

                // Formatting happens each time the message is read, with the invariant culture, so
                // 1.5 always prints as "1.5". A placeholder with no matching argument throws here,
                // not when the trace is created.
                return m_args != null ? string.Format(CultureInfo.InvariantCulture, m_format, m_args) : m_format;
            }

            set
            {
                // The stored arguments are dropped, so the new value is returned exactly as given.
                m_format = value;
                m_args = null;
            }
        }

        /// <inheritdoc/>
        public string Version { get; set; }
    }
}
