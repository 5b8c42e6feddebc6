/*
 * Writes trace messages as comma-separated rows to a log file managed by LogFileProvider, one row
 * per message, under a fourteen-column header that is written at the start of each new file. The
 * public Trace* overloads, listener writes, the ICdfProviderBackend entry point and the in-memory
 * record writer all lead into one fourteen-argument InternalWrite, which builds the row and hands
 * it to WriteFile. Sequence numbers come from one static counter shared by every instance.
 * Messages and comments are quoted with doubled quotes, and line breaks in messages can be
 * replaced by a character sequence that InitializeProvider reads from configuration.
 */
using System;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
    public class CsvProvider : LogFileProvider, ICdfProviderBackend
    {
        /// <summary>
        /// Configuration attribute whose value is a comma-separated list of character codes,
        /// decimal or 0x-prefixed hex, which InitializeProvider turns into m_newLineEncoding.
        /// </summary>
        public const string NewLineEncodingAttribute = "newLineEncoding";

        /// <summary>
        /// Shared by all instances and bumped with Interlocked.Increment, so rows from different
        /// providers and threads get distinct numbers, and the first counted row gets 1. After
        /// int.MaxValue the increment wraps to int.MinValue, which the (uint) casts turn into
        /// 2147483648, so written numbers keep rising until the uint range ends.
        /// </summary>
        private static int s_sequence;

        /// <summary>
        /// The column order here must match the append order in InternalWrite: fourteen columns,
        /// with Src, Line and Function left empty when no trace context supplies them.
        /// </summary>
        internal const string c_fileHeader =
            "#,CPU,Time,Thread ID,Process ID,Session ID,Module,Src,Line,Function,Level,Class,Message,Comments";

        /// <summary>
        /// Stays null unless configuration yields at least one valid character code; while it is
        /// null, line breaks in messages are written unchanged inside the quoted field.
        /// </summary>
        internal string m_newLineEncoding;

        #region Write Method Implementations

        /// <summary>
        /// Each plain overload passes a fixed category name that becomes the Class column; this
        /// path has no source file, line or thread, so those columns come out empty or 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string message)
        {
            InternalWrite("Verbose", message);
        }

        /// <summary>
        /// Format overloads format with the invariant culture before writing, so numbers in args
        /// look the same on every machine; a bad format string throws FormatException from
        /// string.Format to the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string format, params object[] args)
        {
            InternalWrite(
                "Verbose",
                string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string message)
        {
            InternalWrite("Information", message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string format, params object[] args)
        {
            InternalWrite(
                "Information",
                string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string message)
        {
            InternalWrite("Warning", message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string format, params object[] args)
        {
            InternalWrite(
                "Warning",
                string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string message)
        {
            InternalWrite("Error", message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string format, params object[] args)
        {
            InternalWrite(
                "Error",
                string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// With no argument, CallerMemberName fills message with the caller's member name, so
        /// TraceEntryExit() called from a method Foo writes "Foo".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit([CallerMemberName] string message = "")
        {
            InternalWrite("EntryExit", message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(string format, params object[] args)
        {
            InternalWrite(
                "EntryExit",
                string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string message)
        {
            InternalWrite("Performance", message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string format, params object[] args)
        {
            InternalWrite(
                "Performance",
                string.Format(CultureInfo.InvariantCulture, format, args));
        }

        #endregion

        #region TC message params Write Method Implementations

        /// <summary>
        /// The TC overloads get source file, line, method and thread id from the trace context
        /// through the three-argument InternalWrite, which parses them out of it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string message)
        {
            InternalWrite("Verbose", traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            InternalWrite(
                "Verbose",
                traceContext,
                string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string message)
        {
            InternalWrite("Information", traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string format, params object[] args)
        {
            InternalWrite(
                "Information",
                traceContext,
                string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string message)
        {
            InternalWrite("Warning", traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string format, params object[] args)
        {
            InternalWrite(
                "Warning",
                traceContext,
                string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string message)
        {
            InternalWrite("Error", traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string format, params object[] args)
        {
            InternalWrite(
                "Error",
                traceContext,
                string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, [CallerMemberName] string message = "")
        {
            InternalWrite("EntryExit", traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            InternalWrite(
                "EntryExit",
                traceContext,
                string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string message)
        {
            InternalWrite("Performance", traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string format, params object[] args)
        {
            InternalWrite(
                "Performance",
                traceContext,
                string.Format(CultureInfo.InvariantCulture, format, args));
        }

        #endregion

        /// <summary>
        /// The returned writer changes this provider's module name while it is in use; disposing it
        /// restores the name.
        /// </summary>
        public override IInMemoryTracingRecordWriter GetRecordWriter()
        {
            return new InMemoryTracingRecordWriter(this);
        }

        /// <summary>
        /// Replays InMemoryTracingRecord entries through the provider's row writer, keeping each
        /// record's own timestamp, processor number and thread id instead of current values.
        /// </summary>
        private sealed class InMemoryTracingRecordWriter : IInMemoryTracingRecordWriter
        {
            private readonly CsvProvider m_provider;
            private readonly string m_moduleName;

            public InMemoryTracingRecordWriter(CsvProvider provider)
            {
                m_provider = provider;
                // Saved so that Dispose can put the provider's module name back after WriteRecord
                // has overwritten it.
                m_moduleName = m_provider.m_moduleName;
            }

            public void WriteRecord(InMemoryTracingRecord traceRecord)
            {
                // The provider's module name stays at the last record's module until Dispose; rows
                // built here pass the module explicitly, but the two- and three-argument
                // InternalWrite paths read this field.
                m_provider.m_moduleName = traceRecord.Provider.ModuleName;

                if (traceRecord.TraceContext != null)
                {
                    // Parse yields the method, file and line text plus a description that becomes
                    // the Comments column; a line text that is not an integer makes int.Parse
                    // throw FormatException.
                    var message = traceRecord.TraceContext.Parse(out var method, out var file, out var line);
                    // Replayed records are written with sequence 0 and level 0 instead of drawing
                    // from the shared counter; when Args is null, Message is used as is, otherwise
                    // it is treated as a format string.
                    m_provider.InternalWrite(
                        0,
                        traceRecord.Timestamp,
                        traceRecord.LogicalProcessorNumber,
                        traceRecord.ThreadId,
                        ProcessId,
                        InMemoryTracing.CurrentSessionId,
                        traceRecord.Provider.ModuleName,
                        file,
                        int.Parse(line, CultureInfo.InvariantCulture),
                        method,
                        0,
                        traceRecord.Category.Name,
                        traceRecord.Args == null
                            ? traceRecord.Message
                            : string.Format(CultureInfo.InvariantCulture, traceRecord.Message, traceRecord.Args),
                        message);
                }
                else
                {
                    // Without a trace context the Src, Line, Function and Comments columns stay
                    // empty.
                    m_provider.InternalWrite(
                        0,
                        traceRecord.Timestamp,
                        traceRecord.LogicalProcessorNumber,
                        traceRecord.ThreadId,
                        ProcessId,
                        InMemoryTracing.CurrentSessionId,
                        traceRecord.Provider.ModuleName,
                        null,
                        0,
                        null,
                        0,
                        traceRecord.Category.Name,
                        traceRecord.Args == null
                            ? traceRecord.Message
                            : string.Format(CultureInfo.InvariantCulture, traceRecord.Message, traceRecord.Args),
                        null);
                }
            }

            public void Dispose()
            {
                m_provider.m_moduleName = m_moduleName;
            }
        }

        #region Configuration methods
        
        /// <summary>
        /// Hands the base Create a factory for a provider with this name and forwards the optional
        /// file settings unchanged.
        /// </summary>
        public static CsvProvider Create(
            string name,
            string baseFileName = null,
            bool? appendMode = null,
            int? sizeLimit = null,
            int? trailCount = null,
            bool? processSafe = null)
        {
            return Create(
                () => new CsvProvider(name),
                name,
                baseFileName,
                appendMode,
                sizeLimit,
                trailCount,
                processSafe);
        }

        /// <summary>
        /// Leaves the base name and module name unset; only the named constructor registers a
        /// module name through the base constructor.
        /// </summary>
        public CsvProvider()
        {
        }

        public CsvProvider(string name)
            : base(name)
        {
        }

        /// <summary>
        /// The base attribute set is extended with NewLineEncodingAttribute so the newLineEncoding
        /// setting is recognized.
        /// </summary>
        protected override string[] GetSupportedAttributes()
        {
            return new[]
                {EnabledAttribute, AppendModeAttribute, SizeLimitAttribute, TrailCountAttribute,
                BaseFilenameAttribute, ProcessSafeAttribute, NewLineEncodingAttribute};
        }

        /// <summary>
        /// Base initialization runs first (module name, guid, enabled state and file settings), and
        /// only then is the new line encoding read.
        /// </summary>
        protected internal override CtxTraceListener InitializeProvider(SettingGetterContext context, bool isListener)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));

            base.InitializeProvider(context, isListener);

            var attribString = context.GetAttribute(NewLineEncodingAttribute);
            if (attribString != null)
            {
                var sb = new StringBuilder();

                // Example: "0x0A, 10" gives two entries that both parse to code 10, so
                // m_newLineEncoding becomes two characters of code 10; empty entries such as those
                // from ",," are dropped by the split.
                foreach (var newLineEncoding in attribString.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries))
                {
                    var encoding = newLineEncoding.Trim();

                    // The prefix check ignores case, so "0X0A" works too; the text after the
                    // prefix is parsed as hex.
                    if (encoding.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    {
                        // Entries that do not parse as a ushort (negative, above 65535 or not
                        // numeric) are skipped without error.
                        if (ushort.TryParse(encoding.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
                        {
                            sb.Append((char)value);
                        }
                    }
                    else
                    {
                        if (ushort.TryParse(encoding, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                        {
                            sb.Append((char)value);
                        }
                    }
                }

                // If every entry was skipped, the field keeps its earlier value rather than
                // becoming an empty string.
                if (sb.Length > 0)
                {
                    m_newLineEncoding = sb.ToString();
                }
            }

            return this;
        }

        #endregion

        /// <summary>
        /// Optional new line encoding.  Destructively encodes input string during writes.  Uses the same
        /// encoding produced by Mobile/Browser CDFs.
        ///
        /// 0x10 - control 
        /// 0x13 - control
        /// 0X16 - control
        /// 0x17 - control
        /// 0x15 - control
        /// 0x14 - control
        /// 0x23 - #
        /// 0x2C - ,
        /// 0xFEFF - Byte order mark.  WCHAR - 2 bytes
        /// </summary>
        public string NewLineEncoding => m_newLineEncoding;

        /// <summary>
        /// Extension the base class uses when it names log files.
        /// </summary>
        protected internal override string DefaultFileExtension => ".csv";

        #region Type specific write operates

        /// <summary>
        /// Entry for standard TraceListener calls; it initializes lazily first, so a listener built
        /// from configuration is set up before its first row.
        /// </summary>
        public override void ListenerWrite(TraceEventCache eventCache, string source, TraceCategory traceCategory,
            string message)
        {
            InitializeListenerIfNeeded();
            InternalWrite(traceCategory.Name, message);
        }

        /// <summary>
        /// Path with no trace context: it stamps DateTime.UtcNow (passed as the localTime parameter
        /// and written in the Time column), uses processor and thread 0, and leaves the source
        /// columns empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void InternalWrite(
            string traceCategory,
            string message)
        {
            InternalWrite(
                (uint)Interlocked.Increment(ref s_sequence),
                DateTime.UtcNow,
                0,
                0,
                ProcessId,
                InMemoryTracing.CurrentSessionId,
                m_moduleName,
                null,
                0,
                null,
                0,
                traceCategory,
                message,
                null);
        }

        /// <summary>
        /// Parse returns the description that goes into the Comments column; the line text must
        /// parse as an integer or int.Parse throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void InternalWrite(
            string traceCategory,
            TC traceContext,
            string message)
        {
            var desc = traceContext.Parse(out var method, out var file, out var line);
            InternalWrite(
                (uint)Interlocked.Increment(ref s_sequence),
                DateTime.UtcNow,
                0,
                traceContext.m_threadId,
                ProcessId,
                InMemoryTracing.CurrentSessionId,
                m_moduleName,
                file,
                int.Parse(line, CultureInfo.InvariantCulture),
                method,
                0,
                traceCategory,
                message,
                desc);
        }

        /// <summary>
        /// Backend entry where the trace context already holds parsed fields, so no Parse call is
        /// needed; time, module, level and category come from the context rather than from the
        /// provider.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void ICdfProviderBackend.Write(TC traceContext, string message, string comment)
        {
            InternalWrite(
                (uint)Interlocked.Increment(ref s_sequence),
                traceContext.m_time,
                0,
                traceContext.m_threadId,
                ProcessId,
                InMemoryTracing.CurrentSessionId,
                traceContext.m_moduleName,
                traceContext.m_file,
                traceContext.m_line,
                traceContext.m_method,
                traceContext.m_traceCategory.Level,
                traceContext.m_traceCategory.Name,
                message,
                comment);
        }

        /// <summary>
        /// Builds one row in the exact column order of c_fileHeader and ends it with CRLF. Example:
        /// sequence 5, processor 0, thread 0, module "Module", no source, null function, level 0,
        /// category "Warning", message "hi" and no comment produce
        /// 5,0,&lt;time&gt;,0,&lt;pid&gt;,&lt;session&gt;,Module,,,,0,Warning,"hi", followed by an
        /// empty Comments field.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void InternalWrite(
            long sequence,
            DateTime localTime,
            int processorNumber,
            int threadId,
            string processId,
            int sessionId,
            string moduleName,
            string sourceFile,
            int lineNumber,
            string functionName,
            int level,
            string traceCategory,
            string message,
            string comment)
        {
            // The sequence text passed to GetLocal is the first column, since the next append is
            // its separating comma; every later value follows its own comma.
            var sb = ThreadStaticStringBuilder.GetLocal(sequence.ToString(CultureInfo.InvariantCulture));
            // Append values blind since values should not have commas in them.
            sb.Append(',');
            sb.Append(processorNumber.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
            // Five fractional digits give a resolution of ten microseconds.
            sb.Append(localTime.ToString("yyyy/MM/dd HH:mm:ss.fffff", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(threadId.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(processId);
            sb.Append(',');
            sb.Append(sessionId.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(moduleName);
            sb.Append(',');

            // When no source file is given, the line number is not written even if it is nonzero,
            // so both columns stay empty.
            if (sourceFile == null)
            {
                // Use ""s when there's no source file info.
                sb.Append(",,");
            }
            else
            {
                sb.Append(sourceFile);
                sb.Append(',');
                sb.Append(lineNumber);
                sb.Append(',');
            }

            // A null function name leaves the Function column empty.
            if (functionName != null)
                sb.Append(functionName);

            sb.Append(',');
            sb.Append(level);
            sb.Append(',');
            sb.Append(traceCategory);
            sb.Append(',');

            // A null or empty message writes only the separating comma; any other message is
            // quoted, so commas or quotes inside it cannot shift later columns.
            if (string.IsNullOrEmpty(message))
            {
                // New thinking.  It's better to put ""s when there's no message since it is less error prone for
                // parsers.
                sb.Append(',');
            }
            else
            {
                sb.Append('"');
                // The message goes through the line-break-aware encoder, while the comment below
                // uses the quote-only encoder.
                AppendCsvEncodedMessage(sb, message);
                sb.Append("\",");
            }

            // New thinking.  Comments get appended without starting comma since there's no parsing cases where a
            // '"' follows a comma + ' '.
            if (!string.IsNullOrEmpty(comment))
            {
                sb.Append('"');
                AppendCsvEncodedString(sb, comment);
                sb.Append('"');
            }

            // Rows end in CRLF on every platform, while the header written in StartNewFile uses
            // Environment.NewLine.
            sb.Append("\r\n");
            var s = ThreadStaticStringBuilder.ReleaseLocalToString(sb);
            // WriteFile receives the complete row in a single call.
            WriteFile(s);
        }

        /// <summary>
        /// Copies value into sb in runs, flushing the pending run only when it meets a quote or,
        /// with an encoding set, a CR or LF. Example with encoding "X": a"b followed by CR, LF and
        /// c becomes a""bXc, because the quote is doubled and the CR with the LF after it becomes
        /// one X.
        /// </summary>
        private void AppendCsvEncodedMessage(StringBuilder sb, string value)
        {
            // Escapes quotes and replaces newline with client specific new line sequence.

            var indexToStartAppend = 0;
            var numCharsToAppend = 0;
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] == '"')
                {
                    // Flush pending chars.
                    if (numCharsToAppend > 0)
                        sb.Append(value, indexToStartAppend, numCharsToAppend);

                    // New value will start at character after '"'
                    indexToStartAppend = i + 1;
                    numCharsToAppend = 0;

                    // Normal escaping for '"' is to make it '""'
                    sb.Append("\"\"");
                }
                else
                {
                    if (m_newLineEncoding != null)
                    {
                        if (value[i] == '\n' || value[i] == '\r')
                        {
                            // Flush pending chars.
                            if (numCharsToAppend > 0)
                                sb.Append(value, indexToStartAppend, numCharsToAppend);

                            // New value will start at character after '\r' or '\n'
                            indexToStartAppend = i + 1;

                            // Consume \r\n as a single line ending if found.  Note: Don't need to check for '\n' only since it's
                            // impossible to find.  Not if we reach here.
                            if (indexToStartAppend < value.Length)
                            {
                                // Any two adjacent break characters collapse into one encoding, so
                                // an LF followed by a CR, or two CRs, also give a single copy; a
                                // third break character starts a new copy.
                                if (value[indexToStartAppend] == '\n' || value[indexToStartAppend] == '\r')
                                {
                                    i += 1;
                                    indexToStartAppend = indexToStartAppend + 1;
                                }
                            }

                            numCharsToAppend = 0;

                            sb.Append(m_newLineEncoding);
                            continue;
                        }
                    }
                    // Ordinary characters, and CR or LF when no encoding is set, only lengthen the
                    // pending run.
                    numCharsToAppend++;
                }
            }

            // Avoid extra string alloc if value is simple.
            if (indexToStartAppend == 0)
            {
                sb.Append(value);
                return;
            }

            // Flush any remainings chars in value.
            if (numCharsToAppend > 0)
                sb.Append(value, indexToStartAppend, numCharsToAppend);
        }

        /// <summary>
        /// Quote-only counterpart used for the Comments column; line breaks pass through unchanged
        /// inside the quotes.
        /// </summary>
        private static void AppendCsvEncodedString(StringBuilder sb, string value)
        {
            // Only escapes "

            var indexToStartAppend = 0;
            var numCharsToAppend = 0;
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] == '"')
                {
                    // Flush pending chars.
                    if (numCharsToAppend > 0)
                        sb.Append(value, indexToStartAppend, numCharsToAppend);

                    // New value will start at character after '"'
                    indexToStartAppend = i + 1;
                    numCharsToAppend = 0;

                    // Normal escaping for '"' is to make it '""'
                    sb.Append("\"\"");
                }
                else
                {
                    numCharsToAppend++;
                }
            }

            // Avoid extra string alloc if value is simple.
            if (indexToStartAppend == 0)
            {
                sb.Append(value);
                return;
            }

            // Flush any remainings chars in value.
            if (numCharsToAppend > 0)
                sb.Append(value, indexToStartAppend, numCharsToAppend);
        }
        #endregion

        /// <summary>
        /// Whenever the base reports that it started a new file, the header is written and flushed
        /// before any row, so each such file begins with the column names.
        /// </summary>
        protected override bool StartNewFile(bool isInit)
        {
            var newFile = base.StartNewFile(isInit);
            if (newFile)
            {
                WriteFile(c_fileHeader + Environment.NewLine);
                FlushFile();
            }

            return newFile;
        }
    }
}
