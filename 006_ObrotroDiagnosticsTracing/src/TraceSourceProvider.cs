using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
	/// <summary>
	/// Internal generic trace provider <see cref="TraceSource"/>.
	/// </summary>
	internal class TraceSourceProvider : System.Diagnostics.TraceSource, ITraceProvider, ITraceProviderInfo
	{
		/// <summary>
		/// Name of this trace source
		/// </summary>
		public string ModuleName { get { return Name; } }
		/// <summary>
		/// GUID specified by OTEL or RFC4122
		/// </summary>
		public string ModuleGuid
		{
			// The first CtxTraceListener's GUID takes priority; otherwise a GUID is derived from
			// the source name.
			get
			{
				foreach (var listener in Listeners)
				{
					if (listener is CtxTraceListener ctxTraceListener)
						return ctxTraceListener.ModuleGuid;
				}
				return Rfc4122.GenerateGuidFromName(Name).ToString();
			}
		}
		/// <summary>
		/// Initializes a new instance of the name
		/// </summary>
		/// <param name="name">name of the trace source</param>
		public TraceSourceProvider(string name) : base(name)
		{
		}

		#region ITraceProvider Members

		/// <summary>
		/// Calls the Verbose method of the <see cref="TraceSource.Listeners"/>.
		/// </summary>
		/// <param name="message">The name of the trace event.</param>
		public void TraceVerbose(string message)
		{
			// No category filter or in-memory buffer sits in front of this; filtering is left to
			// the base class switch and to the listeners.
			this.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0, message);
		}
		/// <summary>
		/// Calls the Verbose method of the <see cref="TraceSource.Listeners"/>.
		/// </summary>
		/// <param name="format">A composite or simple format string that formats the output data.</param>
		/// <param name="args">An object array containing zero or more data objects to format.</param>
		public void TraceVerbose(string format, params object[] args)
		{
			this.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0, format, args);
		}
		/// <summary>
		/// Calls the Information method of the <see cref="TraceSource.Listeners"/>.
		/// </summary>
		/// <param name="message">Specific trace message.</param>
		public void TraceInformation(string message)
		{
			this.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, message);
		}
		/// <summary>
		/// Calls the Information method of the <see cref="TraceSource.Listeners"/>.
		/// </summary>
		/// <param name="format">A composite or simple format string that formats the output data.</param>
		/// <param name="args">An object array containing zero or more data objects to format.</param>
		public void TraceInformation(string format, params object[] args)
		{
			this.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, format, args);
		}
        /// <summary>
		/// Calls the Warning method of the <see cref="TraceSource.Listeners"/>.
		/// </summary>
		/// <param name="message">Specific trace message.</param>
        public void TraceWarning(string message)
        {
            this.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0, message);
        }
        /// <summary>
        /// Calls the Warning method of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="format">A composite or simple format string that formats the output data.</param>
        /// <param name="args">An object array containing zero or more data objects to format.</param>
        public void TraceWarning(string format, params object[] args)
        {
            this.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0, format, args);
        }
        /// <summary>
        /// Calls the Error method of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="message">Specific trace message.</param>
        public void TraceError(string message)
        {
            this.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, message);
        }
        /// <summary>
        /// Calls the Error method of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="format">A composite or simple format string that formats the output data.</param>
        /// <param name="args">An object array containing zero or more data objects to format.</param>
        public void TraceError(string format, params object[] args)
        {
            this.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, format, args);
        }

        /// <summary>
        /// Calls the Verbose method of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="message">The calling member name of this trace event.</param>
        public void TraceEntryExit([CallerMemberName]string message = "")
        {
            // Writes a single Verbose line and returns nothing, so unlike TraceSource there is no
            // paired exit line.
            this.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0, message);
        }
		/// <summary>
		/// Calls the Verbose method of the <see cref="TraceSource.Listeners"/>.
		/// </summary>
        /// <param name="format">A composite format string that formats the output data.</param>
		/// <param name="args">An object array containing zero or more data objects to format.</param>
		public void TraceEntryExit(string format, params object[] args)
		{
			this.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0, format, args);
		}

		/// <summary>
		/// Calls the Verbose method of the <see cref="TraceSource.Listeners"/>.
		/// </summary>
		/// <param name="message">The message to write.</param>
		public void TracePerformance(string message)
		{
			// Only writes the message; no time is measured here.
			this.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0, message);
		}
		/// <summary>
		/// Calls the Verbose method of the <see cref="TraceSource.Listeners"/>.
		/// </summary>
        /// <param name="format">A composite format string that formats the output data.</param>
		/// <param name="args">An object array containing zero or more data objects to format.</param>
		public void TracePerformance(string format, params object[] args)
		{
			this.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0, format, args);
		}

		// define TC traceContext methods

		/// <summary>
		/// Calls the Verbose method of the <see cref="TraceSource.Listeners"/>.
		/// </summary>
		/// <param name="traceContext">Trace context</param>
		/// <param name="message">Specific trace message.</param>
		public void TraceVerbose(TC traceContext, string message)
		{
            // The context's string form is appended in brackets after the message, for example
            // "done [ctx]".
            this.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0, message + " [" + traceContext + "]");
		}
		/// <summary>
		/// Calls the Verbose method of the <see cref="TraceSource.Listeners"/>.
		/// </summary>
		/// <param name="traceContext">Trace context</param>
        /// <param name="format">A composite format string that formats the output data.</param>
		/// <param name="args">An object array containing zero or more data objects to format.</param>
		public void TraceVerbose(TC traceContext, string format, params object[] args)
		{
            // The context text is joined into the format string, so any braces inside it are read
            // as format items and can make formatting throw.
            this.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0, format + " [" + traceContext + "]", args);
		}
		/// <summary>
		/// Calls the Information method of the <see cref="TraceSource.Listeners"/>.
		/// </summary>
		/// <param name="traceContext">Trace context</param>
		/// <param name="message">Specific trace message.</param>
		public void TraceInformation(TC traceContext, string message)
		{
            this.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, message + " [" + traceContext + "]");
		}
		/// <summary>
		/// Calls the Information method of the <see cref="TraceSource.Listeners"/>.
		/// </summary>
		/// <param name="traceContext">Trace context</param>
        /// <param name="format">A composite format string that formats the output data.</param>
		/// <param name="args">An object array containing zero or more data objects to format.</param>
		public void TraceInformation(TC traceContext, string format, params object[] args)
		{
            // The context is appended to the format string before formatting, so any braces in it
            // are parsed as placeholders.
            this.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, format + " [" + traceContext + "]", args);
		}
        /// <summary>
        /// Calls the Warning method of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="traceContext">Trace context</param>
        /// <param name="message">Specific trace message.</param>
        public void TraceWarning(TC traceContext, string message)
        {
            this.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0, message + " [" + traceContext + "]");
        }
        /// <summary>
        /// Calls the Warning method of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="traceContext">Trace context</param>
        /// <param name="format">A composite format string that formats the output data.</param>
        /// <param name="args">An object array containing zero or more data objects to format.</param>
        public void TraceWarning(TC traceContext, string format, params object[] args)
        {
            // Braces in the context text become part of the composite format.
            this.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0, format + " [" + traceContext + "]", args);
        }
        /// <summary>
        /// Calls the Error method of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="traceContext">Trace context</param>
        /// <param name="message">Specific trace message.</param>
        public void TraceError(TC traceContext, string message)
        {
            this.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, message + " [" + traceContext + "]");
        }
        /// <summary>
        /// Calls the Error method of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="traceContext">Trace context</param>
        /// <param name="format">A composite format string that formats the output data.</param>
        /// <param name="args">An object array containing zero or more data objects to format.</param>
        public void TraceError(TC traceContext, string format, params object[] args)
        {
            // The appended context is parsed together with the format, so it must not contain
            // unbalanced braces.
            this.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, format + " [" + traceContext + "]", args);
        }

        /// <summary>
        /// Calls the Verbose method of the <see cref="TraceSource.Listeners"/>.
        /// </summary>
        /// <param name="traceContext">Trace context</param>
        /// <param name="message">The calling member name of this trace event.</param>
        public void TraceEntryExit(TC traceContext, [CallerMemberName] string message = "")
        {
            // A single Verbose line tagged with the context; no exit line follows.
            this.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0, message + " [" + traceContext + "]");
        }
		/// <summary>
		/// Calls the Verbose method of the <see cref="TraceSource.Listeners"/>.
		/// </summary>
		/// <param name="traceContext">Trace context</param>
        /// <param name="format">A composite format string that formats the output data.</param>
		/// <param name="args">An object array containing zero or more data objects to format.</param>
		public void TraceEntryExit(TC traceContext, string format, params object[] args)
		{
            // The context text is parsed along with the format string.
            this.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0, format + " [" + traceContext + "]", args);
		}

		/// <summary>
		/// Calls the Verbose method of the <see cref="TraceSource.Listeners"/>.
		/// </summary>
		/// <param name="traceContext">Trace context</param>
		/// <param name="message">The message to write.</param>
		public void TracePerformance(TC traceContext, string message)
		{
            // Logs the message with the context appended; no time is measured.
            this.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0, message + " [" + traceContext + "]");
		}
		/// <summary>
		/// Calls the Verbose method of the <see cref="TraceSource.Listeners"/>.
		/// </summary>
		/// <param name="traceContext">Trace context</param>
        /// <param name="format">A composite format string that formats the output data.</param>
		/// <param name="args">An object array containing zero or more data objects to format.</param>
		public void TracePerformance(TC traceContext, string format, params object[] args)
		{
            // Braces in the context text are parsed as format items.
            this.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0, format + " [" + traceContext + "]", args);
		}

		#endregion
	}
}
