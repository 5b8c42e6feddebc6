/*
 * Writes trace output as lines in the Configuration Manager log format, one line per call, through
 * the WriteFile of its log-file base. Every entry point funnels into InternalWrite: the simple and
 * context trace methods, the listener hook, the CDF backend write and the nested in-memory record
 * writer. InternalWrite cleans the message, appends any context text and fills LineFormat.
 * Severity comes either from a fixed code per method or from the SmsCodes table indexed by a trace
 * category. The static constructor reads the time-zone bias from Windows and fills SmsCodes, and
 * both must finish before any write.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Trace levels collapse to three type codes: verbose, entry/exit and performance all share the
    /// information code with information itself.
    /// </summary>
    public class SmsProvider : LogFileProvider, ITraceProvider, ITraceProviderInfo, IHaveInMemoryTracingRecordWriter, ICdfProviderBackend
    {
        /// <summary>
        /// The Configuration Manager log-file format (Platform Health)
        /// </summary>
        private const string LineFormat = @"<![LOG[{0}]LOG]!><time=""{1:HH:mm:ss.fff}{2:0000}"" date=""{3:MM-dd-yyyy}"" component=""{4}"" context="""" type=""{5}"" thread=""{6}"" file=""{7}"">" + "\r\n";

        /// <summary>
        /// Maps a trace category index to a type code. It has 12 slots filled by Mapping.Init, so
        /// an index outside 0 to 11 throws IndexOutOfRangeException during the write.
        /// </summary>
        private static readonly String[] SmsCodes;

        /// <summary>
        /// These are the values written into each line's type attribute, chosen per method or
        /// through SmsCodes.
        /// </summary>
        private const string SmsCodeError = "3";
        private const string SmsCodeWarning = "2";
        private const string SmsCodeInformation = "1";

        /// <summary>
        /// Signed time-zone bias text, computed once in the static constructor and placed right
        /// after the clock time in every line; for example, a Bias of 300 gives +300, and -60 stays
        /// -60.
        /// </summary>
        private static readonly String s_timeZoneBias;

        #region Simple tracing methods

        /// <summary>
        /// Simple overloads stamp the current UTC time and the native thread id and pass null
        /// metadata, so no bracketed suffix is added to the line.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(String message)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, message, NativeMethods.GetCurrentThreadId(), null);
        }

        /// <summary>
        /// Format overloads expand args with the invariant culture before writing, so numbers and
        /// dates read the same on every machine; a malformed format throws FormatException out of
        /// the call and nothing is written.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(String format, params Object[] args)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, String.Format(CultureInfo.InvariantCulture, format, args), NativeMethods.GetCurrentThreadId(), null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(String message)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, message, NativeMethods.GetCurrentThreadId(), null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(String format, params Object[] args)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, String.Format(CultureInfo.InvariantCulture, format, args), NativeMethods.GetCurrentThreadId(), null);
        }

        /// <summary>
        /// Warnings take code 2 but otherwise follow the same path as the information overloads.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(String message)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeWarning, message, NativeMethods.GetCurrentThreadId(), null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(String format, params Object[] args)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeWarning, String.Format(CultureInfo.InvariantCulture, format, args), NativeMethods.GetCurrentThreadId(), null);
        }

        /// <summary>
        /// Errors take code 3, the only difference from the other simple overloads.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(String message)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeError, message, NativeMethods.GetCurrentThreadId(), null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(String format, params Object[] args)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeError, String.Format(CultureInfo.InvariantCulture, format, args), NativeMethods.GetCurrentThreadId(), null);
        }

        /// <summary>
        /// When message is omitted, the compiler supplies the caller's member name, so the line
        /// carries that name with the information code.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit([System.Runtime.CompilerServices.CallerMemberName]String message = "")
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, message, NativeMethods.GetCurrentThreadId(), null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(String format, params Object[] args)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, String.Format(CultureInfo.InvariantCulture, format, args), NativeMethods.GetCurrentThreadId(), null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(String message)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, message, NativeMethods.GetCurrentThreadId(), null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(String format, params Object[] args)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, String.Format(CultureInfo.InvariantCulture, format, args), NativeMethods.GetCurrentThreadId(), null);
        }

        #endregion

        #region Context tracing methods

        /// <summary>
        /// Context overloads pass traceContext.ToString() as metadata, which InternalWrite appends
        /// in brackets after a blank line; a null context throws NullReferenceException before
        /// anything is written.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, String message)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, message, NativeMethods.GetCurrentThreadId(), traceContext.ToString());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, String format, params Object[] args)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, String.Format(CultureInfo.InvariantCulture, format, args), NativeMethods.GetCurrentThreadId(), traceContext.ToString());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, String message)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, message, NativeMethods.GetCurrentThreadId(), traceContext.ToString());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, String format, params Object[] args)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, String.Format(CultureInfo.InvariantCulture, format, args), NativeMethods.GetCurrentThreadId(), traceContext.ToString());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, String message)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeWarning, message, NativeMethods.GetCurrentThreadId(), traceContext.ToString());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, String format, params Object[] args)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeWarning, String.Format(CultureInfo.InvariantCulture, format, args), NativeMethods.GetCurrentThreadId(), traceContext.ToString());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, String message)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeError, message, NativeMethods.GetCurrentThreadId(), traceContext.ToString());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, String format, params Object[] args)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeError, String.Format(CultureInfo.InvariantCulture, format, args), NativeMethods.GetCurrentThreadId(), traceContext.ToString());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, [System.Runtime.CompilerServices.CallerMemberName]String message = "")
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, message, NativeMethods.GetCurrentThreadId(), traceContext.ToString());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, String format, params Object[] args)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, String.Format(CultureInfo.InvariantCulture, format, args), NativeMethods.GetCurrentThreadId(), traceContext.ToString());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, String message)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, message, NativeMethods.GetCurrentThreadId(), traceContext.ToString());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, String format, params Object[] args)
        {
            InternalWrite(DateTime.UtcNow, m_componentName, m_moduleName, SmsCodeInformation, String.Format(CultureInfo.InvariantCulture, format, args), NativeMethods.GetCurrentThreadId(), traceContext.ToString());
        }

        #endregion

        /// <summary>
        /// Returns a new writer bound to this provider on each call; records it receives go through
        /// the same InternalWrite path as direct trace calls.
        /// </summary>
        public override IInMemoryTracingRecordWriter GetRecordWriter()
        {
            return new InMemoryTracingRecordWriter(this);
        }

        #region Create

        /// <summary>
        /// Creates a new 'singleton instance' SmsProvider and validates whether the arguments
        /// are eligible for this case.
        /// </summary>
        /// <remarks>
        /// SmsProvider does not officially support 'singleton' support of this functionality in terms of usage 
        /// (as SMS will be centrally managed), this is provided for potential 'local registration' 
        /// scenario => where default file paths etc are NOT going to be modified at runtime.
        /// </remarks>
        public static SmsProvider Create(string name, string baseFileName = null, bool? appendMode = null, int? sizeLimit = null, int? trailCount = null, bool? processSafe = null)
        {
            // The lambda lets the base Create decide whether to construct a provider, while the
            // name and optional settings are passed through unchanged, nulls included.
            return Create(() => new SmsProvider(name), name, baseFileName, appendMode, sizeLimit, trailCount, processSafe);
        }

        #endregion

        #region Constructors and Destructors
        /// <summary>
        /// Both constructors only forward to the base constructors and add no state of their own.
        /// </summary>
        public SmsProvider()
            : base()
        {
        }

        public SmsProvider(string name)
            : base(name)
        {
        }
        #endregion

        #region TraceProvider Implementation

        /// <summary>
        /// Initializes the listener on demand before the first write, then maps the category
        /// through SmsCodes. When a component name is set, source fills the file column; otherwise
        /// source becomes the component and the process id the file. No metadata is appended.
        /// </summary>
        public override void ListenerWrite(TraceEventCache eventCache, string source, TraceCategory traceCategory, string message)
        {
            InitializeListenerIfNeeded();
            InternalWrite(DateTime.UtcNow, m_componentName, source, SmsCodes[traceCategory.Index], message, NativeMethods.GetCurrentThreadId());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void ICdfProviderBackend.Write(TC traceContext, string message, string comment)
        {
            // Uses the time and module name stored in the context instead of the current ones,
            // puts the process id in the source position, and turns comment into the bracketed
            // metadata.
            InternalWrite(traceContext.m_time, traceContext.m_moduleName, s_processId, SmsCodes[traceContext.m_traceCategory.Index], message, NativeMethods.GetCurrentThreadId(), comment);
        }

        /// <summary>
        /// Builds one log line and passes it to WriteFile. NUL characters become spaces first, and
        /// message must not be null because Replace is called on it. When componentName is null,
        /// source fills the component column and s_processId the file column; otherwise
        /// componentName is the component and source is the file.
        /// </summary>
        private void InternalWrite(DateTime time, string componentName, string source, string smsCode, string message, int currentThreadId, string metadata = null)
        {
            message = message.Replace('\0', ' ');

            // Add metadata at the end of the message.
            if (metadata != null)
            {
                // Two newlines leave a blank line before the context; for example, message done
                // with metadata ctx becomes done, a blank line, then [ctx].
                message += Environment.NewLine + Environment.NewLine + "[" + metadata + "]";
            }

            // The same time value fills both the clock part and the date part, so both always
            // describe one instant.
            WriteFile(string.Format(CultureInfo.InvariantCulture, LineFormat, new object[]
            {
                message,        // LogLine
                time,           // Time
                s_timeZoneBias, // TimeZoneBias
                time,           // Time (for Date part)
                (componentName != null) ? componentName : source,
                smsCode,
                currentThreadId,
                (componentName != null) ? source : s_processId
            }));
        }

        #endregion

        #region In-memory Tracing Support

        /// <summary>
        /// Adapts in-memory trace records to this provider's output. It holds only the provider
        /// reference, so Dispose has nothing to release.
        /// </summary>
        private sealed class InMemoryTracingRecordWriter : IInMemoryTracingRecordWriter, IDisposable
        {
            private readonly SmsProvider m_provider;

            public InMemoryTracingRecordWriter(SmsProvider provider)
            {
                m_provider = provider;
            }

            /// <summary>
            /// Passes null as componentName, so the record's provider module name fills the
            /// component column and the process id the file column. The message is formatted with
            /// the invariant culture only when Args is present, so braces in a message without args
            /// are written literally.
            /// </summary>
            public void WriteRecord(InMemoryTracingRecord traceRecord)
            {
                m_provider.InternalWrite(
                    traceRecord.Timestamp,
                    null,
                    traceRecord.Provider.ModuleName,
                    SmsCodes[traceRecord.Category.Index],
                    traceRecord.Args != null ? string.Format(CultureInfo.InvariantCulture, traceRecord.Message, traceRecord.Args) : traceRecord.Message,
                    traceRecord.ThreadId);
            }

            #region IDisposable implementation
            public void Dispose() { }
            #endregion
        }

        #endregion

        #region Static Values

        /// <summary>
        /// Runs once before first use: it allocates SmsCodes, reads the bias, then fills SmsCodes
        /// through Mapping.Init. The allocation must come before Mapping.Init, or the fill would
        /// hit a null array.
        /// </summary>
        static SmsProvider()
        {
            SmsCodes = new String[12];

            // 0xFFFFFFFF is the failure result of GetTimeZoneInformation; on failure the error is
            // traced and a zero bias is used so lines still format.
            if (0xFFFFFFFF == NativeMethods.GetTimeZoneInformation(out NativeMethods.TIME_ZONE_INFORMATION timeZone))
            {
                Trace.TraceError(new Win32Exception().ToString());
                s_timeZoneBias = "+000";
            }
            else
            {
                // NOTE: 'Bias' represents value to subtract from local time to arrive at UTC
                s_timeZoneBias = timeZone.Bias.ToString("G", CultureInfo.InvariantCulture);
                // ToString adds a sign only to negative values, so a plus is prefixed to make
                // every bias signed; a zero bias becomes +0.
                if (s_timeZoneBias[0] != '-')
                {
                    s_timeZoneBias = '+' + s_timeZoneBias;
                }
            }

            Mapping.Init();
        }

        /// <summary>
        /// P/Invoke declarations into kernel32; SuppressUnmanagedCodeSecurity skips the stack walk
        /// for unmanaged-code permission on these calls.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        private static class NativeMethods
        {
            /// <summary>
            /// Return values of GetTimeZoneInformation that tell whether standard or daylight time
            /// is in effect.
            /// </summary>
            public const UInt32 TIME_ZONE_ID_UNKNOWN = 0;
            public const UInt32 TIME_ZONE_ID_STANDARD = 1;
            public const UInt32 TIME_ZONE_ID_DAYLIGHT = 2;

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            public static extern UInt32 GetTimeZoneInformation([Out] out NativeMethods.TIME_ZONE_INFORMATION lpTimeZoneInformation);

            /// <summary>
            /// Returns the operating system thread id, which is what each line's thread attribute
            /// records, not the managed thread id.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            public static extern Int32 GetCurrentThreadId();

            /// <summary>
            /// Mirrors the Win32 SYSTEMTIME layout field by field; the order and sizes must match
            /// for marshaling to work.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct SYSTEMTIME
            {
                public UInt16 wYear;
                public UInt16 wMonth;
                public UInt16 wDayOfWeek;
                public UInt16 wDay;
                public UInt16 wHour;
                public UInt16 wMinute;
                public UInt16 wSecond;
                public UInt16 wMilliseconds;
            }

            /// <summary>
            /// Mirrors the Win32 TIME_ZONE_INFORMATION layout: Bias is in minutes, and the two
            /// names are fixed 32-character inline buffers.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct TIME_ZONE_INFORMATION
            {
                [MarshalAs(UnmanagedType.I4)]
                public Int32 Bias;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                public String StandardName;
                public SYSTEMTIME StandardDate;
                [MarshalAs(UnmanagedType.I4)]
                public Int32 StandardBias;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
                public String DaylightName;
                public SYSTEMTIME DaylightDate;
                [MarshalAs(UnmanagedType.I4)]
                public Int32 DaylightBias;
            }
        }

        /// <summary>
        /// Fills SmsCodes: indexes 0 and 1 map to error, 2 to warning, and 3 through 11 to
        /// information; for example, a category with Index 2 writes type 2.
        /// </summary>
        private static class Mapping
        {
            public static void Init()
            {
                SmsCodes[0] = SmsCodeError;
                SmsCodes[1] = SmsCodeError;
                SmsCodes[2] = SmsCodeWarning;
                SmsCodes[3] = SmsCodeInformation;
                SmsCodes[4] = SmsCodeInformation;
                SmsCodes[5] = SmsCodeInformation;
                SmsCodes[6] = SmsCodeInformation;
                SmsCodes[7] = SmsCodeInformation;
                SmsCodes[8] = SmsCodeInformation;
                SmsCodes[9] = SmsCodeInformation;
                SmsCodes[10] = SmsCodeInformation;
                SmsCodes[11] = SmsCodeInformation;
            }
        }

        #endregion
    }
}
