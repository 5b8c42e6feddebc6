/*
 * Writes trace records as comma-separated rows into log files managed by LogFileProvider. Each
 * time the base starts a new file, a header line is written and flushed first. The context
 * overloads, listener writes, ICdfProviderBackend writes and a nested in-memory record writer all
 * end in one private InternalWrite. That method lays out the fourteen columns named in
 * c_fileHeader and passes the row to WriteFile. The context, listener and backend paths number
 * rows from a static counter shared by all instances, while in-memory records are written with
 * sequence 0. The nested writer swaps the provider's module name while it is in use and restores
 * it on Dispose.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Obrotro.Diagnostics.Tracing
{
    public class CsvProvider : LogFileProvider, ITraceProvider, ITraceProviderInfo, IHaveInMemoryTracingRecordWriter, ICdfProviderBackend
    {
        /// <summary>
        /// Shared by every CsvProvider instance and advanced with Interlocked.Increment. Callers
        /// cast the result through uint, so after int.MaxValue the wrap to int.MinValue shows up as
        /// 2147483648. Numbering then climbs to 4294967295 before it reaches 0.
        /// </summary>
        private static int s_sequence = 0;
        /// <summary>
        /// Fourteen column names; InternalWrite must append exactly this many fields in this order,
        /// so a new column means changing both places.
        /// </summary>
        internal const string c_fileHeader = @"#,CPU,Time,Thread ID,Process ID,Session ID,Module,Src,Line,Function,Level,Class,Message,Comments";

        /// <summary>
        /// The overloads without a TC pass a TraceCategory to Write. The TC overloads below instead
        /// call InternalWrite with the category name as a string literal.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string message)
        {
            this.Write(TraceCategory.Verbose, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string format, params object[] args)
        {
            this.Write(TraceCategory.Verbose, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string message)
        {
            this.Write(TraceCategory.Information, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string format, params object[] args)
        {
            this.Write(TraceCategory.Information, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string message)
        {
            this.Write(TraceCategory.Warning, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string format, params object[] args)
        {
            this.Write(TraceCategory.Warning, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string message)
        {
            this.Write(TraceCategory.Error, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string format, params object[] args)
        {
            this.Write(TraceCategory.Error, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit([CallerMemberName] string message = "")
        {
            this.Write(TraceCategory.EntryExit, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(string format, params object[] args)
        {
            this.Write(TraceCategory.EntryExit, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string message)
        {
            this.Write(TraceCategory.Performance, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string format, params object[] args)
        {
            this.Write(TraceCategory.Performance, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// The category name here is a literal, so what the Class column shows for these overloads
        /// does not follow TraceCategory.Name.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string message)
        {
            this.InternalWrite("Verbose", traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            this.InternalWrite("Verbose", traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string message)
        {
            this.InternalWrite("Information", traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string format, params object[] args)
        {
            this.InternalWrite("Information", traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string message)
        {
            this.InternalWrite("Warning", traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string format, params object[] args)
        {
            this.InternalWrite("Warning", traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string message)
        {
            this.InternalWrite("Error", traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string format, params object[] args)
        {
            this.InternalWrite("Error", traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, [CallerMemberName] string message = "")
        {
            this.InternalWrite("EntryExit", traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            this.InternalWrite("EntryExit", traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string message)
        {
            this.InternalWrite("Performance", traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string format, params object[] args)
        {
            this.InternalWrite("Performance", traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Each call creates a new writer bound to this provider; disposing it restores the module
        /// name the writer found when it was created.
        /// </summary>
        public override IInMemoryTracingRecordWriter GetRecordWriter()
        {
            return new InMemoryTracingRecordWriter(this);
        }

        /// <summary>
        /// Extension this provider supplies to LogFileProvider for its files.
        /// </summary>
        protected internal override string DefaultFileExtension
        {
            get { return ".csv"; }
        }

        /// <summary>
        /// Creates an instance of the <see cref="CsvProvider"/> in
        /// case there is no other request from configuration.
        /// </summary>
        /// <param name="name">Unique also used in app.config to identify the instance.</param>
        public static new CsvProvider Create(string name, string baseFileName = null, bool? appendMode = null, int? sizeLimit = null, int? trailCount = null, bool? processSafe = null)
        {
            // The factory delegate lets the shared LogFileProvider.Create construct a CsvProvider
            // only when it needs one. The optional arguments are handed on unchanged, nulls
            // included.
            return LogFileProvider.Create<CsvProvider>(() => new CsvProvider(name), name, baseFileName, appendMode, sizeLimit, trailCount, processSafe);
        }

        public CsvProvider() { }
        public CsvProvider(string name) : base(name) { }

        public override void ListenerWrite(TraceEventCache eventCache, string source, TraceCategory traceCategory, string message)
        {
            InitializeListenerIfNeeded();

            // Listener rows carry thread id 0 and level 0, and leave the source file, line and
            // function empty.
            InternalWrite(traceCategory.Name, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void InternalWrite(string traceCategory, string message)
        {
            // The cast through uint keeps the sequence non-negative after the counter wraps, as
            // described at s_sequence.
            var sequence = (long)((uint)Interlocked.Increment(ref s_sequence));
            InternalWrite(sequence, DateTime.UtcNow, 0, 0, s_processId, InMemoryTracing.CurrentSessionId, m_moduleName, null, 0, null, 0, traceCategory, message, null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void InternalWrite(string traceCategory, TC traceContext, string message)
        {
            string function, fn, xxx;
            // Parse returns the comment and fills function, fn and xxx. fn goes into the Src
            // column, and xxx goes through int.Parse into the Line column, so xxx must hold an
            // integer or int.Parse throws FormatException.
            var comment = traceContext.Parse(out function, out fn, out xxx);
            // The processor number and level are written as 0; the thread id comes from the
            // context.
            InternalWrite((long)((uint)Interlocked.Increment(ref s_sequence)), DateTime.UtcNow, 0, traceContext.m_threadId, s_processId, InMemoryTracing.CurrentSessionId, m_moduleName, fn, int.Parse(xxx, CultureInfo.InvariantCulture), function, 0, traceCategory, message, comment);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void ICdfProviderBackend.Write(TC traceContext, string message, string comment)
        {
            var sequence = (long)((uint)Interlocked.Increment(ref s_sequence));
            InternalWrite(sequence, traceContext.m_time, 0, traceContext.m_threadId, s_processId, InMemoryTracing.CurrentSessionId, traceContext.m_moduleName, traceContext.m_file, traceContext.m_line, traceContext.m_method, traceContext.m_traceCategory.Level, traceContext.m_traceCategory.Name, message, comment);
        }

        private void InternalWrite(long sequence, DateTime localTime, int processorNumber, int threadId, string processId, int sessionId, string moduleName, 
            string sourceFile, int lineNumber, string functionName, int level, string traceCategory, string message, string comment)
        {
            // Fields are appended in c_fileHeader order, starting with the sequence number, and
            // each field after the first is preceded by a comma.
            var line = ThreadStaticStringBuilder.GetLocal(sequence.ToString(CultureInfo.InvariantCulture), 512);

            line.Append(',');
            line.Append(processorNumber.ToString(CultureInfo.InvariantCulture));

            line.Append(',');
            // The time gets five fractional-second digits in the invariant culture. It is written
            // as given, with no time-zone conversion; the direct trace paths pass DateTime.UtcNow.
            line.Append(localTime.ToString("yyyy/MM/dd HH:mm:ss.fffff", CultureInfo.InvariantCulture));

            line.Append(',');
            line.Append(threadId.ToString(CultureInfo.InvariantCulture));

            line.Append(',');
            line.Append(processId);

            line.Append(',');
            line.Append(sessionId.ToString(CultureInfo.InvariantCulture));

            line.Append(',');
            line.Append(moduleName);

            line.Append(',');
            // A null source file writes empty Src and Line fields and ignores lineNumber. Both
            // branches end with the comma that opens the Function field.
            if (sourceFile == null)
            {
                line.Append(",,");
            }
            else
            {
                line.Append(sourceFile);
                line.Append(',');
                line.Append(lineNumber);
                line.Append(',');
            }

            // A null function name leaves the Function field empty.
            if (functionName != null)
            {
                line.Append(functionName);
            }
            line.Append(',');
            line.Append(level);

            line.Append(',');
            line.Append(traceCategory);

            line.Append(",");
            // A null or empty message gives an empty field. Otherwise the message is quoted with
            // its inner quotes doubled: he said "hi" becomes "he said ""hi""". Commas and line
            // breaks then stay inside the field.
            if (string.IsNullOrEmpty(message))
                line.Append(",");
            else
            {
                line.Append('"');
                line.Append(message.Replace("\"", "\"\""));
                line.Append("\",");
            }

            // The comment is the last field, quoted the same way. When it is empty the field is
            // left out entirely, so the row ends right after the Message comma.
            if (!string.IsNullOrEmpty(comment))
            {
                line.Append('"');
                line.Append(comment.Replace("\"", "\"\""));
                line.Append('"');
            }

            // Rows always end with CRLF, while the header line uses Environment.NewLine.
            line.Append("\r\n");

            WriteFile(ThreadStaticStringBuilder.ReleaseLocalToString(line));
        }

        protected override bool StartNewFile(bool isInit)
        {
            // The header is written only when the base reports that it started a new file, and it
            // is flushed right away, ahead of any row.
            if (base.StartNewFile(isInit))
            {
                WriteFile(c_fileHeader + Environment.NewLine);
                FlushFile();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes in-memory records through the owning provider's InternalWrite and temporarily
        /// changes that provider's m_moduleName.
        /// </summary>
        private sealed class InMemoryTracingRecordWriter : IInMemoryTracingRecordWriter
        {
            private readonly CsvProvider m_provider;
            private readonly string m_moduleName;

            public InMemoryTracingRecordWriter(CsvProvider provider)
            {
                m_provider = provider;
                // Saves the provider's module name at creation so that Dispose can put it back.
                m_moduleName = m_provider.m_moduleName;
            }

            public void WriteRecord(InMemoryTracingRecord traceRecord)
            {
                // Overwrites the provider's module name with the record's. The row itself gets its
                // module from the explicit argument below, but other writes through the provider
                // before Dispose see this value.
                m_provider.m_moduleName = traceRecord.Provider.ModuleName;
                // Records with a context get Src, Line, Function and comment from Parse, as in the
                // TC overloads. Records without one leave those columns empty.
                if (traceRecord.TraceContext != null)
                {
                    string function, fn, xxx;
                    var comment = traceRecord.TraceContext.Parse(out function, out fn, out xxx);
                    // These rows are written with sequence 0 and level 0. When Args is not null,
                    // Message is treated as a format string and formatted here with the invariant
                    // culture.
                    m_provider.InternalWrite(0, traceRecord.Timestamp, traceRecord.LogicalProcessorNumber, traceRecord.ThreadId, s_processId,
                                          InMemoryTracing.CurrentSessionId, traceRecord.Provider.ModuleName, fn, int.Parse(xxx, CultureInfo.InvariantCulture), function,
                                          0, traceRecord.Category.Name, traceRecord.Args == null ? traceRecord.Message : string.Format(CultureInfo.InvariantCulture, traceRecord.Message, traceRecord.Args), comment);
                }
                else
                {
                    m_provider.InternalWrite(0, traceRecord.Timestamp, traceRecord.LogicalProcessorNumber, traceRecord.ThreadId, s_processId, 
                                          InMemoryTracing.CurrentSessionId, traceRecord.Provider.ModuleName, null, 0, null,
                                          0, traceRecord.Category.Name, traceRecord.Args == null ? traceRecord.Message : string.Format(CultureInfo.InvariantCulture, traceRecord.Message, traceRecord.Args), null);
                }
            }

            public void Dispose()
            {
                // Restores the saved name; until Dispose is called, the provider keeps the module
                // name of the last record written.
                m_provider.m_moduleName = m_moduleName;
            }
        }
    }
}
