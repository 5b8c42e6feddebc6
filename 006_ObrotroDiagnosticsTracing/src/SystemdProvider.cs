/*
 * Sends trace messages to the local system log through the C library's openlog, syslog and
 * closelog. Every trace overload, the listener entry point and the backend write build one text
 * line that starts with the module name in brackets, then the category name in brackets, then the
 * message. The category's index picks a syslog severity from a fixed table. InitializeProvider
 * opens the log connection, using the AppDomain's friendly name as the identifier, and Dispose
 * closes it. Errors raised while building or sending a line are caught and reported through
 * TraceModules.System instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Obrotro.Diagnostics.Tracing
{
    public class SystemdProvider : CtxTraceListener, ITraceProvider, ITraceProviderInfo, ICdfProviderBackend
    {
        #region Native methods

        /// <summary>
        /// The library is looked up by the name "libc" on first use, so these calls only bind on
        /// platforms that expose the C syslog functions under that name.
        /// </summary>
        [DllImport("libc")]
        private static extern void openlog(IntPtr ident, int option, int facility);

        [DllImport("libc")]
        private static extern void closelog();

        /// <summary>
        /// CharSet.Ansi marshals both strings as narrow char pointers; InternalWrite always passes
        /// "%s" as the format, so the message is never parsed for conversions.
        /// </summary>
        [DllImport("libc", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void syslog(int priority, string format, string message);

        #endregion

        #region Syslog constants

        /// <summary>
        /// Option flag that tells syslog to include the process ID in every entry.
        /// </summary>
        private const int LOG_PID = 1;

        /// <summary>
        /// Standard syslog severities, where a smaller number means a more severe message;
        /// loggingLevelMap uses only these five.
        /// </summary>
        private const int LOG_ALERT = 1;
        private const int LOG_ERR = 3;
        private const int LOG_WARNING = 4;
        private const int LOG_INFO = 6;
        private const int LOG_DEBUG = 7;

        #endregion

        #region ITraceProvider Members

        /// <summary>
        /// Each plain overload fixes one TraceCategory and writes without a context, so the line
        /// carries only module, category and message.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string message)
        {
            InternalWrite(TraceCategory.Verbose, message);
        }

        /// <summary>
        /// string.Format runs as an argument, before InternalWrite's try block, so a null or
        /// malformed format string throws to the caller instead of being reported through
        /// TraceModules.System.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string format, params object[] args)
        {
            InternalWrite(TraceCategory.Verbose, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string message)
        {
            InternalWrite(TraceCategory.Information, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string format, params object[] args)
        {
            InternalWrite(TraceCategory.Information, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string message)
        {
            InternalWrite(TraceCategory.Warning, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string format, params object[] args)
        {
            InternalWrite(TraceCategory.Warning, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string message)
        {
            InternalWrite(TraceCategory.Error, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string format, params object[] args)
        {
            InternalWrite(TraceCategory.Error, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// The compiler puts the caller's member name in message, so a call from a method named
        /// Open logs "Open" under the EntryExit category.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit([CallerMemberName] string message = "")
        {
            InternalWrite(TraceCategory.EntryExit, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(string format, params object[] args)
        {
            InternalWrite(TraceCategory.EntryExit, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string message)
        {
            InternalWrite(TraceCategory.Performance, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string format, params object[] args)
        {
            InternalWrite(TraceCategory.Performance, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// The context overloads go to the InternalWrite overload that appends the context's text
        /// in brackets after the message.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string message)
        {
            InternalWrite(TraceCategory.Verbose, traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            InternalWrite(TraceCategory.Verbose, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string message)
        {
            InternalWrite(TraceCategory.Information, traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string format, params object[] args)
        {
            InternalWrite(TraceCategory.Information, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string message)
        {
            InternalWrite(TraceCategory.Warning, traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string format, params object[] args)
        {
            InternalWrite(TraceCategory.Warning, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string message)
        {
            InternalWrite(TraceCategory.Error, traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string format, params object[] args)
        {
            InternalWrite(TraceCategory.Error, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, [CallerMemberName] string message = "")
        {
            InternalWrite(TraceCategory.EntryExit, traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            InternalWrite(TraceCategory.EntryExit, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string message)
        {
            InternalWrite(TraceCategory.Performance, traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string format, params object[] args)
        {
            InternalWrite(TraceCategory.Performance, traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        #endregion

        /// <summary>
        /// Writes the message to the system log.
        /// </summary>
        /// <param name="eventCache"> The <see cref="TraceEventCache"/> that contains information about the event cache.</param>
        /// <param name="source">The source.</param>
        /// <param name="traceCategory">The trace category.</param>
        /// <param name="message">The message.</param>
        public override void ListenerWrite(TraceEventCache eventCache, string source, TraceCategory traceCategory, string message)
        {
            // Only the category and the message shape the output; eventCache and source do not
            // show up in the logged line.
            InitializeListenerIfNeeded();

            InternalWrite(traceCategory, message);
        }

        /// <summary>
        /// With module "Net", category name "Warning" and message "slow", the line built here is
        /// "[Net] [Warning] slow".
        /// </summary>
        private void InternalWrite(TraceCategory traceCategory, string message)
        {
            try
            {
                var buffer = ThreadStaticStringBuilder.GetLocal("[", 512)
                    .Append(m_moduleName).Append("] [")
                    .Append(traceCategory.Name).Append("] ")
                    .Append(message);

                // The category's Index, not its name, chooses the syslog severity through
                // loggingLevelMap.
                InternalWrite(traceCategory.Index, ThreadStaticStringBuilder.ReleaseLocalToString(buffer));
            }
            catch (Exception e)
            {
                TraceModules.System.TraceError(e.ToString());
            }
        }

        /// <summary>
        /// Same layout as the plain version, plus " [context]" at the end, for example "[Net]
        /// [Warning] slow [ctx]".
        /// </summary>
        private void InternalWrite(TraceCategory traceCategory, TC traceContext, string message)
        {
            try
            {
                // A null traceContext throws NullReferenceException at ToString; the catch below
                // reports it, and nothing is logged for that call.
                var buffer = ThreadStaticStringBuilder.GetLocal("[", 512)
                    .Append(m_moduleName).Append("] [")
                    .Append(traceCategory.Name).Append("] ")
                    .Append(message).Append(" [")
                    .Append(traceContext.ToString()).Append(']');

                InternalWrite(traceCategory.Index, ThreadStaticStringBuilder.ReleaseLocalToString(buffer));
            }
            catch (Exception e)
            {
                TraceModules.System.TraceError(e.ToString());
            }
        }

        public static readonly object Sync = typeof(SystemdProvider);

        /// <summary>
        /// Explicit implementation, so it is reachable only through an ICdfProviderBackend
        /// reference. It takes the module name and the category from the context, not from this
        /// provider.
        /// </summary>
        void ICdfProviderBackend.Write(TC traceContext, string message, string comment)
        {
            try
            {
                var buffer = ThreadStaticStringBuilder.GetLocal("[", 512)
                    .Append(traceContext.m_moduleName).Append("] [")
                    .Append(traceContext.m_traceCategory.Name).Append("] ")
                    .Append(message);

                if (traceContext.m_line != 0)
                {
                    buffer.Append(" [")
                        .Append("Method=")
                        .Append(traceContext.m_method)
                        .Append(", File=")
                        .Append(traceContext.m_file)
                        .Append(", Line=")
                        .Append(traceContext.m_line)
                        .Append(']');
                }

                // A non-null comment is joined with one space after everything else; a null
                // comment adds nothing.
                if (comment != null)
                {
                    buffer.Append(' ').Append(comment);
                }

                InternalWrite(traceContext.m_traceCategory.Index, ThreadStaticStringBuilder.ReleaseLocalToString(buffer));
            }
            catch (Exception e)
            {
                TraceModules.System.TraceError(e.ToString());
            }
        }

        /// <summary>
        /// An index of 12 or more throws IndexOutOfRangeException here; each caller shown wraps
        /// this call in a try and reports the error.
        /// </summary>
        private void InternalWrite(int categoryIndex, string message)
        {
            syslog(loggingLevelMap[categoryIndex], "%s", message);
        }
        
        #region Constructors

        /// <summary>
        /// Returns the existing provider with the given name, or creates and initializes a new one.
        /// </summary>
        /// <param name="name">The name of the provider.</param>
        public static SystemdProvider Create(string name)
        {
            // Providers are shared by name: if one is already registered, it is returned and no
            // new syslog connection is opened.
            CtxTraceListener target;

            if (LookupInstance(name, out target))
            {
                // The cast throws InvalidCastException when the name is registered to a different
                // CtxTraceListener type.
                return (SystemdProvider)target;
            }

            var listener = new SystemdProvider(name);
            // The setting getter returns null for every key, and false marks this as a provider
            // rather than a configured listener; this call also runs openlog.
            listener.InitializeProvider((obj, key) => null, false);

            return listener;
        }

        /// <summary>
        /// The parameterless and single-string constructors are the shapes System.Diagnostics
        /// configuration uses to create listeners, the string coming from initializeData.
        /// </summary>
        public SystemdProvider()
            : base()
        { }

        public SystemdProvider(string name)
            : base(name)
        { }
        
        #endregion

        #region Protected methods

        /// <summary>
        /// Gets the custom attributes supported by the trace listener.
        /// </summary>
        /// <returns>A string array naming the custom attributes supported by the trace listener, or null if there are no custom attributes.</returns>
        protected override string[] GetSupportedAttributes()
        {
            // Enabled is the only custom attribute accepted; other attributes on this listener's
            // configuration element are not supported.
            return new[]
            {
                EnabledAttribute
            };
        }

        #endregion

        #region Protected internal methods

        protected internal override CtxTraceListener InitializeProvider(SettingGetter settingGetter, bool isListener)
        {
            // Checked before the base call, so a null getter leaves both the base state and the
            // syslog connection untouched.
            if (settingGetter == null)
            {
                throw new ArgumentNullException("settingGetter");
            }

            base.InitializeProvider(settingGetter, isListener);

            // openlog keeps the ident pointer for later syslog calls rather than copying the text,
            // so the unmanaged copy of the friendly name has to stay valid while logging goes on.
            openlog(Marshal.StringToHGlobalAnsi(AppDomain.CurrentDomain.FriendlyName), LOG_PID, 1);

            return this;
        }

        #endregion

        /// <summary>
        /// Releases resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The syslog connection is process-wide, so closing it here also affects any other
            // SystemdProvider instances in the same process.
            closelog();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Indexed by TraceCategory.Index: 0 maps to alert, 1 to error, 2 to warning, 3 to info,
        /// and 4 through 11 to debug; there are 12 entries in all.
        /// </summary>
        private static readonly int[] loggingLevelMap =
        {
                                     LOG_ALERT,
                                     LOG_ERR,
                                     LOG_WARNING,
                                     LOG_INFO,
                                     LOG_DEBUG,
                                     LOG_DEBUG,
                                     LOG_DEBUG,
                                     LOG_DEBUG,
                                     LOG_DEBUG,
                                     LOG_DEBUG,
                                     LOG_DEBUG,
                                     LOG_DEBUG
                                 };
    }
}
