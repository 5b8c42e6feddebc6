using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Tracing provider that can both consume other providers or parsing configuration
    /// in order to provide info for other providers. Traces to a file as UTF8 encoding.
    /// UTF8 encoding is chosen to avoid problems when handling file content containing non-ANSI characters.
    /// </summary>
    public class LogFileProvider : CtxTraceListener, ITraceProvider, ITraceProviderInfo, IHaveInMemoryTracingRecordWriter, ICdfProviderBackend
    {
        /// <summary>
        /// Sets the component name used in the trace message. This must not be null.
        /// Different providers may share the same component name.
        /// </summary>
        protected const string ComponentNameAttribute = "componentName";

        /// <summary>
        /// Used to specify if the file will always be appended to, or will the file be
        /// truncated when it is being opened. Default is append and it will probably
        /// remain to be the default.
        /// </summary>
        protected const string AppendModeAttribute = "appendMode";

        /// <summary>
        /// The maximum size of each log file in megabytes. When set to zero or an invalid value,
        /// the size limit is disabled.
        /// </summary>
        protected const string SizeLimitAttribute = "sizeLimit";

        /// <summary>
        /// The maximum number of log files allowed.
        /// </summary>
        protected const string TrailCountAttribute = "trailCount";

        /// <summary>
        /// Default log file name.
        /// </summary>
        protected const string BaseFilenameAttribute = "baseFilename";

        /// <summary>
        /// Indicate whether Mutex is used to guarantee multiple process safeness.
        /// </summary>
        protected const string ProcessSafeAttribute = "processSafe";

        /// <summary>
        /// Process is identified by process id now, but it is possible that process id can repeat
        /// and this incorrect assumption could lead to an issue. This issue can be addressed in the
        /// future. Storing the string format of process is to avoid future string convert overhead.
        /// </summary>
        protected static readonly string s_processId = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
        private const bool DefaultAppendMode = true;
        /// <summary>
        /// 100 MB, which is 104,857,600 bytes.
        /// </summary>
        private const long DefaultSizeLimit = 100 * 1024 * 1024;
        /// <summary>
        /// A sentinel meaning no size limit. Comparisons against it switch off archiving and
        /// timestamped names.
        /// </summary>
        private const long MaxSizeLimit = long.MaxValue - 1;
        /// <summary>
        /// With the default of two, one archived file is kept beside the current file.
        /// </summary>
        private const int DefaultTrailCount = 2; // (current file + one previous archived file)
        protected bool m_appendMode = DefaultAppendMode;
        private string m_baseFileName;
        protected string m_componentName;
        private FileStream m_stream; // null when file is closed
        private Mutex m_writeMutex; // We need this lock to make sure file offset does not change midway between seek() and write() calls.
        protected long m_sizeLimit = DefaultSizeLimit;
        protected int m_trailCount = DefaultTrailCount;
        private const int BufferSize = 16 * 1024;
        private Encoder m_encoder; // Encodes strings into UTF8.
        private byte[] m_byteBuffer;
        private char[] m_charBuffer;
        private int m_charPos;
        private int m_charLen;
        /// <summary>
        /// Define the encoding scheme which can support ANSI, UTF8, restricted Unicode characters.
        /// </summary>
        protected static readonly Encoding s_encoding = Encoding.UTF8;

        /// <summary>
        /// Write the message as verbose.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string message)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Verbose, message: message);
        }
        /// <summary>
        /// Format the message using the formatting arguments and then write the message as verbose.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string format, params object[] args)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Verbose, message: string.Format(CultureInfo.InvariantCulture, format, args));
        }
        /// <summary>
        /// Write the message as informational.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string message)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Information, message: message);
        }
        /// <summary>
        /// Format the message using the formatting arguments and then write the message as informational.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string format, params object[] args)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Information, message: string.Format(CultureInfo.InvariantCulture, format, args));
        }
        /// <summary>
        /// Write the message as warning.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string message)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Warning, message: message);
        }
        /// <summary>
        /// Format the message using the formatting arguments and then write the message as warning.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string format, params object[] args)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Warning, message: string.Format(CultureInfo.InvariantCulture, format, args));
        }
        /// <summary>
        /// Write the message as error.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string message)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Error, message: message);
        }
        /// <summary>
        /// Format the message using the formatting arguments and then write the message as error.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string format, params object[] args)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Error, message: string.Format(CultureInfo.InvariantCulture, format, args));
        }
        /// <summary>
        /// Write the message as entry/exit trace. If message is empty, the caller member name is used as message.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit([CallerMemberName]string message = "")
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.EntryExit, message: message);
        }
        /// <summary>
        /// Format the message using the formatting arguments and then write the message as entry/exit trace.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(string format, params object[] args)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.EntryExit, message: string.Format(CultureInfo.InvariantCulture, format, args));
        }
        /// <summary>
        /// Write the message as performance trace.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string message)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Performance, message: message);
        }
        /// <summary>
        /// Format the message using the formatting arguments and then write the message as performance trace.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string format, params object[] args)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Performance, message: string.Format(CultureInfo.InvariantCulture, format, args));
        }
        /// <summary>
        /// Write the message and metadata as verbose trace context and its metadata.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string message)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Verbose, message: message, metadata: traceContext.ToString());
        }
        /// <summary>
        /// Format the message using the formatting arguments and then write the message as verbose with the given trace context and its metadata.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Verbose, message: string.Format(CultureInfo.InvariantCulture, format, args), metadata: traceContext.ToString());
        }
        /// <summary>
        /// Write the message and metadata as informational trace context and its metadata.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string message)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Information, message: message, metadata: traceContext.ToString());
        }
        /// <summary>
        /// Format the message using the formatting arguments and then write the message as informational with the given trace context and its metadata.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string format, params object[] args)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Information, message: string.Format(CultureInfo.InvariantCulture, format, args), metadata: traceContext.ToString());
        }
        /// <summary>
        /// Write the message and metadata as warning trace context and its metadata.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string message)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Warning, message: message, metadata: traceContext.ToString());
        }
        /// <summary>
        /// Format the message using the formatting arguments and then write the message as warning with the given trace context and its metadata.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string format, params object[] args)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Warning, message: string.Format(CultureInfo.InvariantCulture, format, args), metadata: traceContext.ToString());
        }
        /// <summary>
        /// Write the message and metadata as error trace context and its metadata.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string message)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Error, message: message, metadata: traceContext.ToString());
        }
        /// <summary>
        /// Format the message using the formatting arguments and then write the message as error with the given trace context and its metadata.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string format, params object[] args)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Error, message: string.Format(CultureInfo.InvariantCulture, format, args), metadata: traceContext.ToString());
        }
        /// <summary>
        /// Write the message and metadata as entry/exit trace context and its metadata. If message is empty, the caller member name is used as message.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, [CallerMemberName]string message = "")
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.EntryExit, message: message, metadata: traceContext.ToString());
        }
        /// <summary>
        /// Format the message using the formatting arguments and then write the message as entry/exit with the given trace context and its metadata.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.EntryExit, message: string.Format(CultureInfo.InvariantCulture, format, args), metadata: traceContext.ToString());
        }
        /// <summary>
        /// Write the message and metadata as performance trace context and its metadata.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string message)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Performance, message: message, metadata: traceContext.ToString());
        }
        /// <summary>
        /// Format the message using the formatting arguments and then write the message as performance with the given trace context and its metadata.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string format, params object[] args)
        {
            InternalWrite(componentName: m_componentName, source: s_processId, traceCategory: TraceCategory.Performance, message: string.Format(CultureInfo.InvariantCulture, format, args), metadata: traceContext.ToString());
        }

        /// <summary>
        /// Create an in-memory record writer which writes the records to this provider.
        /// </summary>
        public virtual IInMemoryTracingRecordWriter GetRecordWriter()
        {
            return new InMemoryTracingRecordWriter(this);
        }
        /// <summary>
        /// Yes, we are thread safe unless <see cref="LogFileProvider.ProcessSafeAttribute"/> is set to false.
        /// </summary>
        public override bool IsThreadSafe => m_writeMutex != null;

        /// <summary>
        /// This method is intended to be called by user to create the provider instance, initialize it
        /// by attributes read from a XML file, and then register it as a listener.
        /// </summary>
        /// <param name="name">Provider Name.</param>
        /// <param name="baseFileName">Base File Name of Log files.</param>
        /// <param name="appendMode">Append Mode of log file stream.</param>
        /// <param name="sizeLimit">Size limit of log file.</param>
        /// <param name="trailCount">Maximum number of log files.</param>
        /// <param name="processSafe">Flag for process safeness.</param>
        /// <returns></returns>
        public static LogFileProvider Create(string name, string baseFileName = null, bool? appendMode = null, int? sizeLimit = null, int? trailCount = null, bool? processSafe = null)
        {
            return Create(() => new LogFileProvider(name: name), name, baseFileName: baseFileName, appendMode: appendMode, sizeLimit: sizeLimit, trailCount: trailCount, processSafe: processSafe);
        }

        /// <summary>
        /// This method is intended to be called by user to create the provider instance, initialize it
        /// by attributes read from a XML file, and then register it as a listener.
        /// </summary>
        /// <param name="construct"></param>
        /// <param name="name">Provider Name.</param>
        /// <param name="baseFileName">Base File Name of Log files.</param>
        /// <param name="appendMode">Append Mode of log file stream.</param>
        /// <param name="sizeLimit">Size limit of log file.</param>
        /// <param name="trailCount">Maximum number of log files.</param>
        /// <param name="processSafe">Flag for process safeness.</param>
        /// <returns></returns>
        protected static TProvider Create<TProvider>(ValueAction<TProvider> construct, string name, string baseFileName = null, bool? appendMode = null, int? sizeLimit = null, int? trailCount = null, bool? processSafe = null)
            where TProvider : LogFileProvider
        {
            CtxTraceListener provider;
            // An instance already registered under this name is returned as is. The other
            // arguments are then ignored.
            if (LookupInstance(name, out provider))
            {
                return (TProvider)provider;
            }
            if (construct == null)
            {
                throw new ArgumentNullException(nameof(construct));
            }
            var instance = construct();
            // The getter answers only the keys passed in and returns null for the rest, so
            // InitializeProvider keeps its defaults for them. sizeLimit is in megabytes.
            instance.InitializeProvider((obj, key) =>
            {
                if (BaseFilenameAttribute.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return baseFileName;
                }
                if (ProcessSafeAttribute.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return processSafe?.ToString(CultureInfo.InvariantCulture);
                }
                if (AppendModeAttribute.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return appendMode?.ToString(CultureInfo.InvariantCulture);
                }
                if (SizeLimitAttribute.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return sizeLimit?.ToString(CultureInfo.InvariantCulture);
                }
                if (TrailCountAttribute.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return trailCount?.ToString(CultureInfo.InvariantCulture);
                }
                return null;
            }, isListener: false);
            return instance;
        }

        /// <summary>
        /// Default Constructor.
        /// </summary>
        public LogFileProvider()
        {
        }

        /// <summary>
        /// Constructor which specifies the name of the provider which is to be instantiated.
        /// </summary>
        /// <param name="name"></param>
        public LogFileProvider(string name)
            : base(name: name)
        {
        }

        /// <summary>
        /// Get the folder path where the log files are created.
        /// </summary>
        public string FolderPath { get { return m_folderPath; } }
        /// <summary>
        /// Get the base file name without extension. <see cref="LogFileProvider.BaseFileName"/>, <see cref="LogFileProvider.FileExtension"/>.
        /// </summary>
        public string BaseFileNameWithoutExtension { get { return m_baseFileName; } }

        /// <summary>
        /// Get the base file name. Base file name is the one which identifies all files produced by this instance of the provider.
        /// <see cref="LogFileProvider.BaseFileNameWithoutExtension"/>, <see cref="LogFileProvider.FileExtension"/>.
        /// </summary>
        public string BaseFileName { get { return m_baseFileName + FileExtension; } }

        /// <summary>
        /// Get the base file path name. <see cref="LogFileProvider.BaseFileNameWithoutExtension"/>, <see cref="LogFileProvider.FileExtension"/>.
        /// </summary>
        public string BaseFilePathName { get { return Path.Combine(m_folderPath, m_baseFileName) + FileExtension; } }

        /// <summary>
        /// Specify the default file extension. <see cref="LogFileProvider.FileExtension"/>.
        /// </summary>
        protected internal virtual string DefaultFileExtension { get { return ".log"; } }

        /// <summary>
        /// The FileExtension property stores the file extension with dot
        /// always, e.g. ".txt", or "" if there is no extension.
        /// If the base file name stored in configuration does not have an extension,
        /// this property will be set to the DefaultFileExtension property value.
        /// <see cref="LogFileProvider.BaseFileNameWithoutExtension"/>, <see cref="LogFileProvider.BaseFileName"/>.
        /// </summary>
        public string FileExtension
        {
            get;
            protected set;
        }

        /// <summary>
        /// Set the maximum index limit for the given log files. Files beyond the limit set are automatically deleted.
        /// The default limit is 2 files, including the current file.
        /// </summary>
        public int TrailCount
        {
            get { return m_trailCount; }
            set
            {
                if (m_trailCount == value)
                {
                    return;
                }
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(paramName: "value", message: "TrailCount cannot be negative");
                }
                m_trailCount = value;
                var ext = ArchiveExtension ?? FileExtension;
                // The pattern matches only timestamped names, "base.yyyy-MM-dd.HH.mm.ss[.fff]"
                // plus the archive extension, or the file extension when no archive extension is
                // set.
                var files = Directory.GetFiles(m_folderPath, string.Format("{0}.????-??-??.??.??.*{1}", m_baseFileName, ext), SearchOption.TopDirectoryOnly);
                if (files.Length != 0)
                {
                    Array.Sort(files, StringComparer.CurrentCultureIgnoreCase);
                    // One place is left free for the file that will be written next. Example: five
                    // archives and a TrailCount of 2 delete 1 + 5 - 2 = 4, leaving one. When the
                    // result is zero or negative, nothing is deleted.
                    var deleteCount = 1 + files.Length - m_trailCount;
                    for (int i = 0; i < deleteCount; ++i)
                    {
                        try
                        {
                            File.Delete(files[i]);
                        }
                        catch (global::System.Exception e)
                        {
                            TraceModules.System.TraceError(e.ToString());
                            continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns existing archive files which belong to this tracing provider instance.
        /// The array is sorted in the ascending order.
        /// </summary>
        /// <returns>List of file paths</returns>
        public string[] GetArchiveFiles()
        {
            string ext = ArchiveExtension ?? FileExtension;
            var files = Directory.GetFiles(m_folderPath, string.Format("{0}.????-??-??.??.??.*{1}", m_baseFileName, ext), SearchOption.TopDirectoryOnly);
            Array.Sort(files, StringComparer.CurrentCultureIgnoreCase);
            return files;
        }

        /// <summary>
        /// Check and update TrailCount according to the available free space on the disk.
        /// Returns true if TrailCount value have been updated in order to accommodate
        /// requested number of log files on the disk; otherwise return false.
        /// </summary>
        /// <param name="defaultAvgSize">Defines the default average size of log files which are generated. Automatically determined if provided value is zero or to not specified.</param>
        /// <param name="diskSpaceSlack">Defines the extra space on the disk which is left unoccupied by log files. Default is 1 MB if the value is not specified.</param>
        /// <returns>True if TrailCount has been updated.</returns>
        public bool CheckAvailableFreeSpace(long defaultAvgSize = 0, long diskSpaceSlack = 0)
        {
            string[] existingFiles = this.GetArchiveFiles();
            int n = 0;
            long totalSize = 0;
            foreach (string filePath in existingFiles)
            {
                // The current file can match the archive pattern. It is left out of the average
                // because it is still growing.
                if (this.FilePathName != filePath)
                {
                    FileInfo fileInformation = new FileInfo(filePath);
                    totalSize += fileInformation.Length;
                    ++n;
                }
            }
            long averageSize;
            if (totalSize == 0)
            {
                if (defaultAvgSize == 0)
                {
                    defaultAvgSize = m_sizeLimit;
                }
                averageSize = defaultAvgSize;
            }
            else
            {
                // n is not zero here, because a nonzero total means at least one file was counted.
                averageSize = totalSize / n;
            }

            // The check applies only to paths that start with a drive letter, such as "C:\...".
            // Any other path returns false without changing TrailCount.
            if (this.FolderPath.Length >= 2 && this.FolderPath[1] == ':')
            {
                DriveInfo driveInfo = new System.IO.DriveInfo(new string(this.FolderPath[0], 1));//just get the drive name, no need to expose
                if (diskSpaceSlack == 0)
                {
                    diskSpaceSlack = 1 * 1024 * 1024;
                }
                long requiredFreeSpace = this.TrailCount * averageSize + diskSpaceSlack; //e.g.: 2 * 2GB + 1MB
                // Existing archives are counted as space that can be reclaimed. Two full files (2
                // * m_sizeLimit) are held back for the current file and the next one. Example: 100
                // MB free, three archives of 100 MB each, sizeLimit 100 MB, TrailCount 5. Required
                // is 5 * 100 MB + 1 MB = 501 MB, and available is 100 + 300 - 200 = 200 MB. The
                // new TrailCount is then 200 / 100 - 1 = 1.
                long availableFreeSpace = driveInfo.AvailableFreeSpace + totalSize - 2 * m_sizeLimit; //if driveInfo.AvailableFreeSpace will change then this method is not safe
                if (availableFreeSpace < requiredFreeSpace)
                {
                    int newTrailCount = (int)(availableFreeSpace / averageSize) - 1; //set the file limit to one less since we are considering total disk available space in the current calculation.
                    if (newTrailCount < 0)
                    {
                        // The thrown exception carries IoNotEnoughStorage as its HResult, the same
                        // code HandleIOException tests for.
                        throw new IOException("There is not enough space on the disk.", IoNotEnoughStorage);
                    }
                    // Setting TrailCount deletes surplus archives immediately, which is how the
                    // space is actually freed.
                    this.TrailCount = newTrailCount;
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Specify the archive file extension.
        /// </summary>
        public string ArchiveExtension
        {
            get { return m_archiveExtension; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    // An empty value means archives are found using FileExtension.
                    m_archiveExtension = null;
                    return;
                }

                // A leading dot is added so "zip" and ".zip" give the same search pattern.
                if (!value.StartsWith(".", StringComparison.Ordinal))
                {
                    value = "." + value;
                }
                m_archiveExtension = value;
            }
        }

        private string m_archiveExtension;

        /// <summary>
        /// Get the current file path name or null if not available.
        /// </summary>
        public string FilePathName { get; private set; }

        /// <summary>
        /// The component name specified provider instance creation
        /// </summary>
        public string ComponentName => m_componentName;

        /// <summary>
        /// Add more supported attributes for this especial provider type.
        /// </summary>
        protected override string[] GetSupportedAttributes()
        {
            return new[]
            {
                EnabledAttribute,
                ComponentNameAttribute,
                AppendModeAttribute,
                SizeLimitAttribute,
                TrailCountAttribute,
                BaseFilenameAttribute,
                ProcessSafeAttribute
            };
        }

        /// <summary>
        /// Initialize a log file provider instance.
        /// 
        /// Example:
        /// <trace name="LogFileProvider" enabled="true" componentName="DesktopDaemon" appendMode="true" sizeLimit="100" trailCount="5" baseFilename="c:\tmp\dd" />
        /// </summary>
        /// <param name="settingGetter"> Provides config settings. Can be null.</param>
        /// <param name="isListener">Is a listener.</param>
        /// <returns></returns>
        protected internal override CtxTraceListener InitializeProvider(SettingGetter settingGetter, bool isListener)
        {
            if (settingGetter == null)
            {
                settingGetter = (obj, key) =>
                {
                    return null;
                };
            }

            base.InitializeProvider(settingGetter, isListener);
            var context = new SettingGetterContext { Provider = this };

            // Take XML attributes.
            string value = settingGetter(context, ComponentNameAttribute);
            if (value != null)
            {
                value = value.Replace("{ProcessId}", s_processId);
                value = value.Replace("{AppDomain}", AppDomain.CurrentDomain.FriendlyName);
                m_componentName = value;
            }

            value = settingGetter(context, AppendModeAttribute);
            if (value != null)
            {
                // bool.TryParse sets false on unparsable text, so any invalid value means truncate
                // on open rather than the default append.
                bool.TryParse(value, out m_appendMode);
            }

            value = settingGetter(context, SizeLimitAttribute);
            if (value != null)
            {
                int sizeLim;
                // The value is in megabytes. For example, 100 gives 100 * 1024 * 1024 =
                // 104,857,600 bytes. Zero or text that is not an integer disables rotation through
                // the MaxSizeLimit sentinel.
                if (int.TryParse(value, out sizeLim) && sizeLim != 0)
                {
                    m_sizeLimit = sizeLim * 1024L * 1024L;
                }
                else
                {
                    m_sizeLimit = MaxSizeLimit;
                }
            }

            value = settingGetter(context, TrailCountAttribute);
            if (value != null)
            {
                int trailCnt;
                // An unparsable value leaves the current trail count in place, because trailCnt is
                // only copied on success.
                if (int.TryParse(value, out trailCnt))
                {
                    m_trailCount = trailCnt;
                }
            }

            value = settingGetter(context, BaseFilenameAttribute);
            if (value != null)
            {
                // FileExtension must be set before ProcessBaseFileName, which strips it from the
                // path. It is appended again after the timestamp.
                FileExtension = Path.GetExtension(value);
                if (string.IsNullOrEmpty(FileExtension))
                {
                    FileExtension = DefaultFileExtension;
                }
                else if (!FileExtension.StartsWith(".", StringComparison.Ordinal))
                {
                    FileExtension = "." + FileExtension;
                }
                var baseFilePathName = ProcessBaseFileName(value);
                m_baseFileName = Path.GetFileName(baseFilePathName);
                var tmpFolderPath = Path.GetDirectoryName(baseFilePathName);

                // An empty directory keeps the folder already set, which by default is Logs under
                // the current directory.
                if (!string.IsNullOrEmpty(tmpFolderPath))
                {
                    m_folderPath = tmpFolderPath;
                }
            }
            else if (string.IsNullOrEmpty(m_baseFileName))
            {
                FileExtension = DefaultFileExtension;
                m_baseFileName = this.Name;
            }

            bool processSafe = true;
            value = settingGetter(context, ProcessSafeAttribute);
            if (value != null)
            {
                // As with appendMode, unparsable text yields false. No mutex is created and writes
                // become buffered and single-process.
                bool.TryParse(value, out processSafe);
            }

            m_encoder = s_encoding.GetEncoder();
            m_charBuffer = new char[BufferSize];
            // This array holds the worst-case encoding of one full char buffer. For UTF-8 that is
            // (16384 + 1) * 3 = 49155 bytes, so GetBytes never overflows it.
            m_byteBuffer = new byte[s_encoding.GetMaxByteCount(BufferSize)];

            // m_charLen stays at BufferSize. m_charPos counts chars waiting to be encoded, and the
            // two are equal when the buffer is full.
            m_charLen = BufferSize;
            lock (this.SyncRoot)
            {
                if (processSafe)
                {
                    if (m_writeMutex == null)
                    {
                        // Every provider that resolves to the same full base path gets the same
                        // named mutex. This is what serialises writers across processes and
                        // AppDomains.
                        var originalWriteMutex = OpenOrCreateMutex(BuildObjectName(Path.Combine(Path.GetFullPath(m_folderPath), m_baseFileName), "WriteMutex"));
                        Interlocked.Exchange(ref m_writeMutex, originalWriteMutex);
                    }
                }
                try
                {
                    if (m_writeMutex != null)
                    {
                        // The mutex is held while the file is chosen and opened. Two processes
                        // starting together then see the same file set, and they do not both
                        // archive or both create.
                        m_writeMutex.WaitOne();
                    }
                    this.StartNewFile(isInit: true);
                }
                catch (global::System.Exception e)
                {
                    TraceModules.System.TraceError(e.ToString());
                }
                finally
                {
                    if (m_writeMutex != null)
                    {
                        m_writeMutex.ReleaseMutex();
                    }
                }
            }
            return this;
        }

        /// <summary>
        /// Replace some special identifiers inside <paramref name="baseFileName"/>.
        /// </summary>
        /// <param name="baseFileName"> Cans have special identifier.</param>
        /// <returns>File name with replaced identifier.</returns>
        private string ProcessBaseFileName(string baseFileName)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Both separator styles are accepted in configuration and are mapped to the
                // platform separator before the path is split.
                baseFileName = baseFileName.Replace('/', Path.DirectorySeparatorChar);
            }
            else
            {
                baseFileName = baseFileName.Replace('\\', Path.DirectorySeparatorChar);
            }
            Process currentProcess = Process.GetCurrentProcess();
            ProcessModule mainModule = currentProcess.MainModule;
            baseFileName = baseFileName.Replace("{ModuleName}", this.m_moduleName);
            baseFileName = baseFileName.Replace("{ComponentName}", this.m_componentName);
            baseFileName = baseFileName.Replace("{ProcessFolder}", Path.GetDirectoryName(mainModule.FileName));
            baseFileName = baseFileName.Replace("{EntryAssemblyFolder}", Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location));
            baseFileName = baseFileName.Replace("{ProcessName}", mainModule.ModuleName);
            baseFileName = baseFileName.Replace("{ProcessNameWithoutExtension}", Path.GetFileNameWithoutExtension(mainModule.ModuleName));
            baseFileName = baseFileName.Replace("{ProcessId}", currentProcess.Id.ToString(CultureInfo.InvariantCulture));
            // The AppDomain friendly name can contain ':' or other characters that are not allowed
            // in paths. Each of these is replaced with '_' before it is placed in the path.
            if (baseFileName.Contains("{AppDomain}"))
            {
                var tmp = AppDomain.CurrentDomain.FriendlyName;
                var invalidPathChars = new Dictionary<char, bool>();
                invalidPathChars.Add(':', false);
                foreach (var c in Path.GetInvalidPathChars())
                {
                    invalidPathChars.Add(c, true);
                }
                unsafe
                {
                    fixed (char* chars = tmp)
                    {
                        for (int i = tmp.Length - 1; i >= 0; --i)
                        {
                            if (invalidPathChars.ContainsKey(chars[i]))
                            {
                                chars[i] = '_';
                            }
                        }
                    }
                }
                baseFileName = baseFileName.Replace("{AppDomain}", tmp);
            }

            // The extension is removed case-insensitively, so a base of "app.LOG" with extension
            // ".log" still yields "app".
            if (baseFileName.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase))
            {
                baseFileName = baseFileName.Substring(0, baseFileName.Length - FileExtension.Length);
            }

            // Relative paths are resolved against the entry assembly's folder, not the current
            // directory.
            if (!Path.IsPathRooted(baseFileName))
            {
                baseFileName = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), baseFileName);
            }

            return baseFileName;
        }

        /// <summary>
        /// Get the file path name of the log file stream if any.
        /// </summary>
        public static string GetLogFile(TraceListenerCollection listeners)
        {
            if (listeners == null)
            {
                throw new ArgumentNullException(nameof(listeners));
            }

            foreach (var t in listeners)
            {
                // Only the first LogFileProvider in the collection is considered.
                if (t is LogFileProvider logFileProvider)
                {
                    return logFileProvider.FilePathName;
                }
            }
            return null;
        }

        /// <summary>
        /// Raised when starting a new file and the old ones are about to be
        /// archived.
        /// </summary>
        public event EventHandler<EventArgs> ArchiveFile;

        /// <summary>
        /// Called when starting a new file and the old ones are about to be
        /// archived. 
        /// </summary>
        protected virtual void OnArchiveFile()
        {
            ArchiveFile?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The folder path for log files.</summary>
        private string m_folderPath = DefaultFolderPath;

        /// <summary>
        /// Resolved against the current directory when the instance is constructed.
        /// </summary>
        private static string DefaultFolderPath { get { return Path.GetFullPath(@".\Logs"); } }

        /// <summary>
        /// Start a new log file stream by:
        /// 1. Creating the folder if it does not exist.
        /// 2. Creating a new log file stream in the folder.
        /// 3. Archive the previous log file streams.
        /// 4. Delete archived log file streams to keep the maximum file stream count less than or equal to m_trailCount.
        /// </summary>
        /// <returns>True if file is a new empty file; otherwise, file is an existing file which was partially filled. A new UTF8 file has UTF8 preamble with zero length.</returns>
        protected virtual bool StartNewFile(bool isInit)
        {
            if (m_writeMutex != null)
            {
                // With a shared mutex, every rotation is handled like startup. No extra file is
                // deleted, and the newest file is reused if it is still under the limit. A process
                // that rotates after another process already did joins the file that process
                // created instead of starting a second one.
                isInit = true;
            }
            lock (SyncRoot)
            {
                if (m_stream != null)
                {
                    try
                    {
                        m_stream.Close();
                    }
                    finally
                    {
                        m_stream = null;
                    }
                }
            }
            var newFile = false;
            try
            {
                Directory.CreateDirectory(m_folderPath); // Create directory if it does not exist already. Doing it like this is safe, no race condition.
                if (m_sizeLimit != MaxSizeLimit)
                {
                    try
                    {
                        OnArchiveFile();
                    }
                    catch (global::System.Exception e)
                    {
                        TraceModules.System.TraceError(e.ToString());
                    }
                    var ext = ArchiveExtension ?? FileExtension;
                    var files = Directory.GetFiles(m_folderPath, string.Format("{0}.????-??-??.??.??.*{1}", m_baseFileName, ext), SearchOption.TopDirectoryOnly);
                    // Make sure current file path is included and does not have hole in archived file names.
                    if (FilePathName != null && -1 == Array.FindLastIndex(files, (file) => FilePathName.Equals(file, StringComparison.OrdinalIgnoreCase)))
                    {
                        var l = files.Length;
                        Array.Resize(ref files, l + 1);
                        files[l] = FilePathName;
                    }
                    // Clearing the name here means the code below decides again whether to reuse a
                    // file or create one.
                    FilePathName = null;
                    if (files.Length > 0)
                    {
                        Array.Sort(files, StringComparer.CurrentCultureIgnoreCase); // Sort files from old to new.
                        // Sorting works because the timestamp format orders text the same way as
                        // time. Example with trailCount 2 and three matching files: a rotation
                        // deletes 3 - 2 + 1 = 2 of them, leaving one old file plus the new one. At
                        // startup it deletes 1, and the newest survivor may be reused. A
                        // trailCount of 0 on rotation also deletes the file just closed.
                        var archiveCount = files.Length - m_trailCount;
                        if (!isInit)
                        {
                            ++archiveCount; // Delete a file in order to create a place for a new archive file name to be created.
                        }
                        for (var i = 0; i < archiveCount; ++i)
                        {
                            try
                            {
                                File.Delete(files[i]);
                            }
                            catch (global::System.Exception e)
                            {
                                TraceModules.System.TraceError(e.ToString());
                                continue;
                            }
                        }

                        if (isInit)
                        {
                            var lastFilePathName = files[files.Length - 1];
                            var fileInformation = new FileInfo(lastFilePathName);
                            // Exists is checked because the loop above may have deleted this file,
                            // or a delete may have failed and been logged. A full or missing
                            // newest file makes a new timestamped file instead.
                            if (fileInformation.Exists && fileInformation.Length < m_sizeLimit)
                            {
                                FilePathName = lastFilePathName;
                            }
                        }
                    }
                    if (FilePathName == null)
                    {
                        var format = m_sizeLimit != MaxSizeLimit ? ".yyyy-MM-dd.HH.mm.ss" : string.Empty;
                        FilePathName = Path.Combine(m_folderPath, m_baseFileName) + DateTime.Now.ToString(format, CultureInfo.InvariantCulture) + FileExtension;
                        // Two rotations within the same second would produce the same name.
                        // Milliseconds are added, and the loop repeats until a free name is found.
                        while (File.Exists(FilePathName))
                        {
                            format = m_sizeLimit != MaxSizeLimit ? ".yyyy-MM-dd.HH.mm.ss.fff" : string.Empty;
                            FilePathName = Path.Combine(m_folderPath, m_baseFileName) + DateTime.Now.ToString(format, CultureInfo.InvariantCulture) + FileExtension;
                        }
                    }
                }
                else
                {
                    // With no size limit there is no rotation. One fixed file without a timestamp
                    // is always used, and it does not match the archive pattern.
                    FilePathName = Path.Combine(m_folderPath, m_baseFileName) + FileExtension;
                }
            }
            finally
            {
                // The file is opened even if archiving threw, so tracing can continue. OpenFile
                // still throws if no file name was chosen.
                newFile = OpenFile();
            }
            return newFile;
        }

        private bool OpenFile()
        {
            var mode = m_appendMode ? FileMode.Append : FileMode.Create;
            var options = m_writeMutex == null ? FileOptions.SequentialScan : FileOptions.SequentialScan;
            // FileShare.ReadWrite lets other processes using the same mutex write to this file,
            // and lets readers follow it while it is open.
            var stream = new FileStream(FilePathName, mode, FileAccess.Write, FileShare.ReadWrite, BufferSize, options);
            // The preamble is written only to an empty file, so reopening or appending never
            // places a byte order mark in the middle of the file. When appendMode is false,
            // FileMode.Create truncates the file, so the preamble is written again.
            var newFile = stream.Length == 0;
            if (newFile) // new empty file - write UTF8 preamble
            {
                var utf8preamble = s_encoding.GetPreamble();
                stream.Write(utf8preamble, 0, utf8preamble.Length);
                stream.Flush();
            }
            m_stream = stream;
            return newFile;
        }

        /// <summary>
        /// Tested against the low word of IOException.HResult, and used as the HResult of the
        /// IOException thrown when even zero archives would not fit.
        /// </summary>
        private const int IoNotEnoughStorage = 112;

        /// <summary>
        /// Close currently opened file and run action, then start a new file.
        /// If action returns true, new file is reopened, otherwise a new file is initialized.
        /// </summary>
        public bool CloseAndReopen(CloseAndReopenAction action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            lock (SyncRoot)
            {
                if (m_stream == null)
                {
                    throw new ObjectDisposedException(GetType().FullName, "File is already closed");
                }
                var reopenFile = false;
                try
                {
                    // Pending chars are written before the stream closes, so the action sees every
                    // line traced so far.
                    FlushFile();
                    try
                    {
                        m_stream.Close();
                    }
                    finally
                    {
                        m_stream = null;
                    }
                    // The action runs while the file is closed, so it can move, rename or read the
                    // file without sharing conflicts.
                    reopenFile = action();
                }
                finally
                {
                    // If the action throws, reopenFile stays false. A new file is started, and the
                    // exception then propagates.
                    if (reopenFile)
                    {
                        try
                        {
                            OpenFile();
                        }
                        catch (global::System.Exception ex)
                        {
                            TraceModules.System.TraceError(ex.ToString());
                            // If the same path cannot be reopened, tracing continues in a new
                            // file.
                            StartNewFile(isInit: false);
                        }
                    }
                    else
                    {
                        StartNewFile(isInit: false);
                    }
                }
                return reopenFile;
            }
        }


        /// <summary>
        /// Listener which intent is to write trace data to a file.
        /// One or more instances of log file provider listener can be instantiated.
        /// Each such instance writes trace data to a file, which may or may not be shared
        /// with other listener instances (each instance is configured differently).
        /// Both configured and custom listeners use this method to store trace data to a file.
        /// New log files are stated in these conditions:
        /// - Always at application startup
        /// - If size threshold is passed.
        /// - Trail count limit can be used maximum number of log files at any given point of time including the current file.
        /// </summary>
        /// <param name="eventCache"> provides event identification information. Not used.</param>
        /// <param name="source"> Source process.</param>
        /// <param name="traceCategory"> Trace category.</param>
        /// <param name="message"> Message to store.</param>
        public override void ListenerWrite(TraceEventCache eventCache, String source,
            TraceCategory traceCategory,
            string message)
        {
            InitializeListenerIfNeeded();
            // Unlike the Trace* methods, the source comes from the caller and is not the cached
            // process id.
            InternalWrite(componentName: m_componentName, source: source, traceCategory: traceCategory, message: message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void ICdfProviderBackend.Write(TC traceContext, string message, string comment)
        {
            // The trace context's module name is used as the component.
            InternalWrite(componentName: traceContext.m_moduleName, source: s_processId, traceCategory: traceContext.m_traceCategory, message: message, metadata: comment);
        }

        /// <summary>
        /// Formats a trace line and writes it to the file.
        /// </summary>
        private void InternalWrite(string componentName, string source, TraceCategory traceCategory, string message, string metadata = null)
        {
            // The line has the form "[time] [source] [component] [category] message [metadata]"
            // followed by a newline. When componentName is null, the source and component fields
            // are replaced by "[module]".
            var builder = ThreadStaticStringBuilder.GetLocal("[", 512);
            // This is local time with seven fractional digits, so lines written within the same
            // millisecond are still ordered.
            builder.Append(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture));
            builder.Append("] [");
            if (componentName != null)
            {
                builder.Append(source);
                builder.Append("] [");
                builder.Append(componentName);
            }
            else
            {
                builder.Append(m_moduleName);
            }
            builder.Append("] [");
            builder.Append(traceCategory.Name);
            builder.Append("] ");
            builder.Append(message); // message may contain up to 32736 unicode char-s (64KB in UTF8 encoding).
            if (metadata != null)
            {
                builder.Append(" [");
                builder.Append(metadata);
                builder.Append(']');
            }
            builder.Append(Environment.NewLine);
            WriteFile(ThreadStaticStringBuilder.ReleaseLocalToString(builder));
        }

        protected void WriteFile(string line)
        {
            try
            {
                int count = line.Length;
                int index = 0;
                int num;
                if (m_writeMutex == null)
                {
                    while (count > 0)
                    {
                        if (m_charPos == m_charLen)
                        {
                            // flush is false, so an encoder holding the first half of a surrogate
                            // pair at the buffer end carries it into the next call. The pair is
                            // not split into two invalid bytes.
                            int writeLen = m_encoder.GetBytes(m_charBuffer, 0, m_charPos, m_byteBuffer, 0, false);
                            m_charPos = 0;
                            if (writeLen > 0)
                            {
                                m_stream.Write(m_byteBuffer, 0, writeLen);
                            }
                        }
                        num = m_charLen - m_charPos;// between 0 and 16384
                        if (num > count)
                        {
                            num = count;
                        }
                        line.CopyTo(index, m_charBuffer, m_charPos, num);
                        m_charPos += num;
                        index += num;
                        count -= num;
                    }
                    // The size check uses only bytes already handed to the stream. Up to one char
                    // buffer (16384 chars) can still be pending, so a file can pass the limit by
                    // that much before rotating. Pending chars are written first so they land in
                    // the old file rather than the new one.
                    if (m_stream.Length >= m_sizeLimit)
                    {
                        if (m_charPos > 0)
                        {
                            int writeLen = m_encoder.GetBytes(m_charBuffer, 0, m_charPos, m_byteBuffer, 0, false);
                            m_charPos = 0;
                            if (writeLen> 0)
                            {
                                m_stream.Write(m_byteBuffer, 0, writeLen);
                            }
                        }
                        StartNewFile(isInit: false);
                    }
                }
                else
                {
                    lock (SyncRoot) // learned from .net library, maybe not necessary
                    {
                        try
                        {
                            m_writeMutex.WaitOne();
                            // Another process holding the same named mutex may have appended since
                            // this stream last wrote, so the position is moved to the current end
                            // before writing. The whole line is encoded, written and flushed while
                            // the mutex is held, so lines from different processes never
                            // interleave.
                            m_stream.Seek(0, SeekOrigin.End);
                            while (count > 0)
                            {
                                if (m_charPos == m_charLen)
                                {
                                    int writeLen = m_encoder.GetBytes(m_charBuffer, 0, m_charPos, m_byteBuffer, 0, false);
                                    m_charPos = 0;
                                    if (writeLen > 0)
                                    {
                                        m_stream.Write(m_byteBuffer, 0, writeLen);
                                    }
                                }
                                num = m_charLen - m_charPos;
                                if (num > count)
                                {
                                    num = count;
                                }
                                line.CopyTo(index, m_charBuffer, m_charPos, num);
                                m_charPos += num;
                                index += num;
                                count -= num;
                            }

                            // In the shared-file mode no characters stay buffered after the mutex
                            // is released. Otherwise they would be written later at an end that
                            // another process has already moved.
                            if (m_charPos > 0)
                            {
                                int writeLen = m_encoder.GetBytes(m_charBuffer, 0, m_charPos, m_byteBuffer, 0, false);
                                m_charPos = 0;
                                if (writeLen > 0)
                                {
                                    m_stream.Write(m_byteBuffer, 0, writeLen);
                                }
                            }
                            if (m_stream.Length >= m_sizeLimit)
                            {
                                StartNewFile(isInit: false);
                            }
                            else
                            {
                                m_stream.Flush(); // Flush stream so other processes see current data instantly.
                            }
                        }
                        finally
                        {
                            try
                            {
                                m_writeMutex.ReleaseMutex();
                            }
                            catch (global::System.Exception e)
                            {
                                TraceModules.System.TraceError(e.ToString());
                            }
                        }
                    }
                }
            }
            catch (IOException ioException)
            {
                if (false == HandleIOException(ioException))
                {
                    TraceModules.System.TraceError(ioException.ToString());
                }
            }
            catch (global::System.Exception e)
            {
                TraceModules.System.TraceError(e.ToString());
            }
        }

        protected internal void FlushFile()
        {
            try
            {
                if (m_writeMutex == null)
                {
                    // Without a mutex, the flush is the point where buffered chars reach the disk.
                    // With a mutex, WriteFile already drains the buffer on every line.
                    if (m_charPos > 0)
                    {
                        int writeLen = m_encoder.GetBytes(m_charBuffer, 0, m_charPos, m_byteBuffer, 0, false);
                        m_charPos = 0;
                        if (writeLen > 0)
                        {
                            m_stream.Write(m_byteBuffer, 0, writeLen);
                            m_stream.Flush();
                        }
                    }
                }
                else
                    if (m_charPos > 0)
                    {
                        try
                        {
                            m_writeMutex.WaitOne();
                            // Same reason as in WriteFile: other processes may have extended the
                            // file since this one last wrote.
                            m_stream.Seek(0, SeekOrigin.End);
                            int writeLen = m_encoder.GetBytes(m_charBuffer, 0, m_charPos, m_byteBuffer, 0, false);
                            m_charPos = 0;
                            if (writeLen > 0)
                            {
                                m_stream.Write(m_byteBuffer, 0, writeLen);
                                m_stream.Flush();
                            }
                        }
                        finally
                        {
                            m_writeMutex.ReleaseMutex();
                        }
                    }
            }
            catch (IOException ioException)
            {
                if (false == HandleIOException(ioException))
                {
                    TraceModules.System.TraceError(ioException.ToString());
                }
            }
            catch (global::System.Exception e)
            {
                TraceModules.System.TraceError(e.ToString());
            }
        }
        protected bool HandleIOException(System.IO.IOException ioException)
        {
            // Only the low 16 bits of the HResult are compared, so the storage error code matches
            // whatever facility bits are set above it.
            if (ioException != null && (ioException.HResult & 0x0000FFFF) == IoNotEnoughStorage)
            {
                if (this.CheckAvailableFreeSpace())
                {
                    TraceModules.System.TraceWarning(new TC(1677, "HandleIOException", "H:\\work\\b59689c9405fbc45\\Library\\LogFileProvider.cs"), "CdfCaptureService.ArchiverThread - Lowered TrailCount to: {0}", this.TrailCount);
                }
                // True is returned for every disk-full error, whether or not TrailCount changed.
                // The caller then does not log it again. The line that failed is dropped, not
                // retried.
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// flush the current FileTrace
        /// </summary>
        public override void Flush()
        {
            try
            {
                lock (SyncRoot)
                {
                    // The listener is initialised first, so a flush before the first write does
                    // not touch buffers that have not been created.
                    InitializeListenerIfNeeded();
                    FlushFile();
                }
            }
            catch (global::System.Exception e)
            {
                TraceModules.System.TraceError(e.ToString());
            }
        }
        /// <summary>
        /// Writes in-memory records through the provider using each record's module name. The
        /// provider's module name is replaced for every record. It stays at the last record's value
        /// until Dispose restores the value captured at construction.
        /// </summary>
        private sealed class InMemoryTracingRecordWriter : IInMemoryTracingRecordWriter, IDisposable
        {
            private readonly LogFileProvider m_provider;
            private readonly string m_moduleName;
            public InMemoryTracingRecordWriter(LogFileProvider provider)
            {
                m_provider = provider;
                m_moduleName = m_provider.m_moduleName;
            }


            public void WriteRecord(InMemoryTracingRecord traceRecord)
            {
                m_provider.m_moduleName = traceRecord.Provider.ModuleName;
                // A null componentName makes InternalWrite print the module name instead of the
                // source and component fields.
                m_provider.InternalWrite(componentName: null, source: null, traceCategory: traceRecord.Category, message: traceRecord.Args == null ? traceRecord.Message : string.Format(CultureInfo.InvariantCulture, traceRecord.Message, traceRecord.Args));
            }

            public void Dispose()
            {
                m_provider.m_moduleName = m_moduleName;
            }
        }

        private static Mutex OpenOrCreateMutex(string mutexName)
        {
            try
            {
                return Mutex.OpenExisting(mutexName);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                bool createdNew;
                // If another process creates the mutex between the two calls, this constructor
                // opens that existing mutex. Both processes still share one object.
                return new Mutex(initiallyOwned: false, name: mutexName, createdNew: out createdNew);
            }
        }

        private static string BuildObjectName(string filePathName, string objectSuffix)
        {
            // The capacity is the path length plus the suffix length, plus one for the '_' joining
            // them.
            var builder = ThreadStaticStringBuilder.GetLocal(filePathName, filePathName.Length + objectSuffix.Length + 1);
            // Directory separators are replaced because a backslash in a mutex name is read as a
            // namespace separator. Example: "C:\Logs\app" becomes "C:_Logs_app_WriteMutex".
            for (int i = filePathName.Length - 1; i >= 0; --i)
            {
                if (builder[i] == Path.DirectorySeparatorChar)
                {
                    builder[i] = '_';
                }
            }
            builder.Append('_');
            builder.Append(objectSuffix);
            return ThreadStaticStringBuilder.ReleaseLocalToString(builder);
        }

        /// <summary>Dispose the file trace listener</summary>
        /// <param name="disposing">true if called from Dispose.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (SyncRoot)
                {
                    if (!this.IsDisposed)
                    {
                        try
                        {
                            if (m_stream != null)
                            {
                                // Buffered chars are written before the stream is closed. The
                                // mutex is closed afterwards because FlushFile may still need it.
                                this.FlushFile();
                                try
                                {
                                    m_stream.Close();
                                }
                                finally
                                {
                                    m_stream = null;
                                }
                            }
                        }
                        catch (global::System.Exception e)
                        {
                            TraceModules.System.TraceError(e.ToString());
                        }
                        try
                        {
                            if (m_writeMutex != null)
                            {
                                try
                                {
                                    m_writeMutex.Close();
                                }
                                finally
                                {
                                    m_writeMutex = null;
                                }
                            }
                        }
                        catch (global::System.Exception e)
                        {
                            TraceModules.System.TraceError(e.ToString());
                        }
                    }
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>Install the diagnostics</summary>
        protected internal override void Install(IInstallerLogger logger)
        {
            base.Install(logger);
            // The world SID is translated instead of using a literal account name, because that
            // name is localised.
            var everyone = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null).Translate(typeof(System.Security.Principal.NTAccount)); // Get everyone
            // These rights let processes running under other accounts write, append to and rotate
            // files in the log folder.
            var accessRule = new System.Security.AccessControl.FileSystemAccessRule(everyone, System.Security.AccessControl.FileSystemRights.Read | System.Security.AccessControl.FileSystemRights.WriteData | System.Security.AccessControl.FileSystemRights.AppendData | System.Security.AccessControl.FileSystemRights.Delete, System.Security.AccessControl.AccessControlType.Allow);
            var dirInfo = System.IO.Directory.CreateDirectory(m_folderPath);
            var dirSec = dirInfo.GetAccessControl();
            dirSec.AddAccessRule(accessRule);
            dirInfo.SetAccessControl(dirSec);
        }

        /// <summary>Uninstall the diagnostics</summary>
        protected internal override void Uninstall(IInstallerLogger logger)
        {
            base.Uninstall(logger);
            DeleteAllLogFiles();
        }

        private void DeleteAllLogFiles()
        {
            // The stream is disposed first, so the current file is not held open while it is
            // deleted.
            Dispose();
            // Only timestamped files with FileExtension match. A fixed-name file and files using
            // ArchiveExtension are not matched.
            var files = Directory.GetFiles(m_folderPath, string.Format("{0}.????-??-??.??.??.*{1}", m_baseFileName, FileExtension), SearchOption.TopDirectoryOnly);
            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch (global::System.Exception e)
                {
                    TraceModules.System.TraceError(e.ToString());
                    continue;
                }
            }
            try
            {
                // A directory that still holds other files cannot be removed this way. The failure
                // is logged.
                Directory.Delete(m_folderPath);
            }
            catch (global::System.Exception e)
            {
                TraceModules.System.TraceError(e.ToString());
            }
        }
    }
}
