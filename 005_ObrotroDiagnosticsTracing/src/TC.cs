using System;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// TraceContext: key-value metadata and caller info for a trace.
    /// </summary>
    [Serializable]
    public class TC : IEnumerable<KeyValuePair<string, string>>
    {
        #region Keynames

        /// <summary>
        /// The key that the Method is saved under
        /// </summary>
        public const string MethodKey = KeyPrefixString + "Method";

        /// <summary>
        /// The key that the File is saved under
        /// </summary>
        public const string FileKey = KeyPrefixString + "File";

        /// <summary>
        /// The key that the Line is saved under
        /// </summary>
        public const string LineKey = KeyPrefixString + "Line";

        #endregion

        /// <summary>
        /// Prefixes the reserved Method, File and Line keys so they do not collide with user keys.
        /// KeyPrefixChar and KeyPrefixString must hold the same character.
        /// </summary>
        internal const char KeyPrefixChar = '✹';
        internal const string KeyPrefixString = "✹";
        /// <summary>
        /// When set, index 0 holds a '\0' placeholder and the serialized pairs start at index 1.
        /// That is why Length &lt;= 1 means empty and readers skip the first character.
        /// </summary>
        internal StringBuilder m_sb;

        internal string m_method;
        internal int m_line;
        internal string m_file;

        internal string m_moduleName;
        internal TraceCategory m_traceCategory;
        internal string m_format;
        internal object[] m_args;
        internal DateTime m_time;
        internal int m_threadId;
        /// <summary>
        /// Deferred pairs that are not formatted until ToMetadata or one of the list methods runs.
        /// Each Add wraps the previous sequence in another iterator.
        /// </summary>
        internal IEnumerable<KeyValuePair<string, object>> m_keyObjectPairs;
        internal ICdfProviderBackend[] m_replicateTo;

        /// <summary>
        /// No trace metadata has been collected, valid until the first call to Add()
        /// </summary>
        public bool IsEmpty => this.m_sb == null || this.m_sb.Length <= 1;

        /// <summary>
        /// Some metadata has been added, invalid after ToMetadata() is called
        /// </summary>
        public bool HasData => this.m_sb != null && this.m_sb.Length > 1;

        /// <summary>
        /// Create metadata using the Add() method
        /// </summary>
        public static TC Create()
        {
            // m_sb stays null until the first Add creates the buffer.
            return new TC(null);
        }

        /// <summary>
        /// Create metadata using the Add() method
        /// </summary>
        /// <param name="metadata"></param>
        public static TC Create(string metadata)
        {
            // Capacity is the metadata length plus one for the '\0' placeholder. The metadata is
            // appended as it is, without escaping, so it must already be in the serialized form. A
            // null metadata throws.
            return metadata.Length > 0 ? new TC(new StringBuilder("\0", 0, 1, metadata.Length + 1).Append(metadata)) : new TC(null);
        }

        /// <summary>
        /// Create metadata using the Add() method
        /// </summary>
        /// <param name="sb"></param>
        internal TC(StringBuilder sb)
        {
            this.m_sb = sb;
        }

        /// <summary>
        /// Create a TraceContext with caller info
        /// </summary>
        /// <param name="line">CallerLineNumber</param>
        /// <param name="method">CallerMemberName</param>
        /// <param name="file">CallerFilePath</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TC([CallerLineNumber] int line = 0, [CallerMemberName] string method = "", [CallerFilePath] string file = "")
        {
            this.m_method = method;
            // Keeps only the file name. For example "C:\src\Foo.cs" becomes "Foo.cs" when the
            // separator is '\'. With no separator, LastIndexOf returns -1, the start is 0, and the
            // whole string is kept.
            var lastIndexOf = file.LastIndexOf(Path.DirectorySeparatorChar) + 1;
            var filenameLength = file.Length - lastIndexOf;
            this.m_line = line;
            this.m_file = file.Substring(lastIndexOf, filenameLength);
        }

        /// <summary>
        /// Create metadata using the specified metadata and also collects CallerInfo
        /// </summary>
        /// <param name="metadata"></param>
        /// <param name="line">CallerLineNumber</param>
        /// <param name="method">CallerMemberName</param>
        /// <param name="file">CallerFilePath</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TC(string metadata, [CallerLineNumber] int line = 0, [CallerMemberName] string method = "", [CallerFilePath] string file = "")
        {
            this.m_method = method;
            var lastIndexOf = file.LastIndexOf(Path.DirectorySeparatorChar) + 1;
            var filenameLength = file.Length - lastIndexOf;
            this.m_line = line;
            this.m_file = file.Substring(lastIndexOf, filenameLength);

            // Empty metadata leaves m_sb null.
            if (metadata.Length > 0)
                this.m_sb = new StringBuilder("\0", 0, 1, metadata.Length + 1).Append(metadata);
        }

        /// <summary>
        /// Create metadata using the specified metadata and  also collects CallerInfo
        /// </summary>
        /// <param name="captureCallerInfo"></param>
        /// <param name="metadata"></param>
        /// <param name="line">CallerLineNumber</param>
        /// <param name="method">CallerMemberName</param>
        /// <param name="file">CallerFilePath</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TC(string metadata, bool captureCallerInfo, [CallerLineNumber] int line = 0, [CallerMemberName] string method = "", [CallerFilePath] string file = "")
        {
            if (captureCallerInfo)
            {
                this.m_method = method;
                var lastIndexOf = file.LastIndexOf(Path.DirectorySeparatorChar) + 1;
                var filenameLength = file.Length - lastIndexOf;
                this.m_line = line;
                this.m_file = file.Substring(lastIndexOf, filenameLength);
                if (metadata.Length > 0)
                    this.m_sb = new StringBuilder("\0", 0, 1, metadata.Length + 1).Append(metadata);
            }
            else
            {
                // Without caller info the buffer is always created, so IsEmpty and HasData can be
                // read at once.
                this.m_sb = metadata.Length > 0 ? new StringBuilder("\0", 0, 1, metadata.Length + 1).Append(metadata) : new StringBuilder("\0", 0, 1, 1);
            }
        }

        /// <summary>
        /// Optionally collects CallerInfo
        /// </summary>
        /// <param name="captureCallerInfo"></param>
        /// <param name="line">CallerLineNumber</param>
        /// <param name="method">CallerMemberName</param>
        /// <param name="file">CallerFilePath</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TC(bool captureCallerInfo, [CallerLineNumber] int line = 0, [CallerMemberName] string method = "", [CallerFilePath] string file = "")
        {
            if (captureCallerInfo)
            {
                this.m_method = method;
                var lastIndexOf = file.LastIndexOf(Path.DirectorySeparatorChar) + 1;
                var filenameLength = file.Length - lastIndexOf;
                this.m_line = line;
                this.m_file = file.Substring(lastIndexOf, filenameLength);
            }
            else
            {
                // Creates just the '\0' placeholder, so the context reads as empty but not null.
                this.m_sb = new StringBuilder("\0", 0, 1, 1);
            }
        }

        /// <summary>
        /// Captures the trace event data with the current time and thread
        /// </summary>
        /// <param name="moduleName"></param>
        /// <param name="traceCategory"></param>
        /// <param name="format"></param>
        /// <param name="args"></param>
        internal TC(
            string moduleName, TraceCategory traceCategory, string format, object[] args)
        {
            // Time and thread are captured when the context is built, not when it is written out.
            this.m_time = DateTime.UtcNow;
            this.m_moduleName = moduleName;
            this.m_traceCategory = traceCategory;
            this.m_format = format;
            this.m_args = args;
            // AppDomain.GetCurrentThreadId returns the operating system thread id, not the managed
            // thread id.
            this.m_threadId = AppDomain.GetCurrentThreadId();
        }

        /// <summary>
        /// Captures the trace event data with the current time and thread
        /// </summary>
        /// <param name="moduleName"></param>
        /// <param name="traceCategory"></param>
        /// <param name="format"></param>
        internal TC(
            string moduleName, TraceCategory traceCategory, string format)
        {
            this.m_time = DateTime.UtcNow;
            this.m_moduleName = moduleName;
            this.m_traceCategory = traceCategory;
            this.m_format = format;
            this.m_threadId = AppDomain.GetCurrentThreadId();
        }

        internal TC(ICdfProviderBackend[] replicateTo, string moduleName, TraceCategory traceCategory, string format, object[] args)
        {
            this.m_time = DateTime.UtcNow;
            this.m_replicateTo = replicateTo;
            this.m_moduleName = moduleName;
            this.m_traceCategory = traceCategory;
            this.m_format = format;
            this.m_args = args;
            this.m_threadId = AppDomain.GetCurrentThreadId();
        }

        internal TC(ICdfProviderBackend[] replicateTo, string moduleName, TraceCategory traceCategory, string format)
        {
            this.m_time = DateTime.UtcNow;
            this.m_replicateTo = replicateTo;
            this.m_moduleName = moduleName;
            this.m_traceCategory = traceCategory;
            this.m_format = format;
            this.m_threadId = AppDomain.GetCurrentThreadId();
        }

        private const string KeySeparator = ", ";

        /// <summary>
        /// Add a key-value pair
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TC Add(string key, string value)
        {

            if (this.m_sb == null)
            {
                // Starts with the placeholder and the opening quote. The capacity counts the
                // opening quote, the closing quote, the three characters of "=\"", and one more.
                this.m_sb = new StringBuilder("\0\"", 0, 2, key.Length + (value?.Length ?? 0) + 5);
            }
            else if (this.m_sb.Length > 1)
            {
                this.m_sb.Append(KeySeparator + "\"");
            }
            else
            {
                this.m_sb.Append('"');
            }


            // Escaping is limited to the span just appended, so quotes already escaped earlier are
            // not escaped again. For example the key a"b is written as a\"b.
            var index = this.m_sb.Length;
            this.m_sb.Append(key);
            this.m_sb.Replace("\"", "\\\"", index, key.Length);

            // A null value writes the key alone as "key", with no =.
            if (value != null)
            {
                this.m_sb.Append("\"=\"");

                index = this.m_sb.Length;
                this.m_sb.Append(value);
                this.m_sb.Replace("\"", "\\\"", index, value.Length);
            }

            this.m_sb.Append('"');
            return this;
        }

        /// <summary>
        /// Add a key with no value
        /// </summary>
        /// <param name="key"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TC Add(string key)
        {
            if (this.m_sb == null)
            {
                this.m_sb = new StringBuilder("\0\"", 0, 2, key.Length + 2);
            }
            else if (this.m_sb.Length > 1)
            {
                this.m_sb.Append(KeySeparator + "\"");
            }
            else
            {
                this.m_sb.Append('"');
            }

            var index = this.m_sb.Length;
            this.m_sb.Append(key);
            this.m_sb.Replace("\"", "\\\"", index, key.Length);

            this.m_sb.Append('"');
            return this;
        }

        /// <summary>
        /// Append a delegate
        /// </summary>
        /// <param name="addAction"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TC Add(Action<TC> addAction)
        {
            // A null delegate is ignored and the context is returned unchanged.
            addAction?.Invoke(this);
            return this;
        }

        /// <summary>
        /// Append existing key-value pairs
        /// </summary>
        /// <param name="keyValuePairs"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TC Add(IEnumerable<KeyValuePair<string, string>> keyValuePairs)
        {
            foreach (var keyValuePair in keyValuePairs)
            {
                this.Add(keyValuePair.Key, keyValuePair.Value);
            }
            return this;
        }

        /// <summary>
        /// This should generally only be used immediately before cleanup to avoid seeing intermediate state
        /// </summary>
        public override string ToString()
        {
            // Uses a new builder rather than the per-thread cache.
            var sb = new StringBuilder();

            sb.Append("Method=").Append(this.m_method).
                Append(", File=").Append(this.m_file).
                Append(", Line=").Append(this.m_line);

            // Skips the '\0' placeholder at index 0. Deferred object pairs are not included.
            if (this.m_sb != null)
                sb.Append(KeySeparator).Append(this.m_sb.ToString(1, this.m_sb.Length - 1));

            return sb.ToString();
        }

        /// <summary>
        /// Add a key-value pair to object-valued dictionary
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TC Add(string key, Func<string> value)
        {
            if (this.m_keyObjectPairs == null)
            {
                // The Func is stored unevaluated and is called only when the metadata is
                // serialized or listed.
                this.m_keyObjectPairs = new[] { new KeyValuePair<string, object>(key, value) };
            }
            else
            {
                this.m_keyObjectPairs = ConcatIterator(this.m_keyObjectPairs, new KeyValuePair<string, object>(key, value));
            }
            return this;
        }

        /// <summary>
        /// Add a key-value pair
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TC Add(string key, object value)
        {
            if (this.m_keyObjectPairs == null)
            {
                this.m_keyObjectPairs = new[] { new KeyValuePair<string, object>(key, value) };
            }
            else
            {
                // Each addition wraps the sequence once more, so n additions create n nested
                // iterators, and enumeration costs grow with every step.
                this.m_keyObjectPairs = ConcatIterator(this.m_keyObjectPairs, new KeyValuePair<string, object>(key, value));
            }
            return this;
        }

        /// <summary>
        /// Simulate LINQ's Concat
        /// </summary>
        /// <param name="first"></param>
        /// <param name="second"></param>
        static private IEnumerable<TSource> ConcatIterator<TSource>(IEnumerable<TSource> first, TSource second)
        {
            foreach (var element in first)
                yield return element;
            yield return second;
        }

        /// <summary>
        /// Append existing key-value pairs
        /// </summary>
        /// <param name="keyObjectPairs"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TC Add(IEnumerable<KeyValuePair<string, object>> keyObjectPairs)
        {
            if (this.m_keyObjectPairs == null)
            {
                this.m_keyObjectPairs = keyObjectPairs;
            }
            else
            {
                // Stores the caller's enumerable by reference and not as a copy, so changes made
                // to it before serialization will show up in the output.
                this.m_keyObjectPairs = ConcatIterator(this.m_keyObjectPairs, keyObjectPairs);
            }
            return this;
        }

        /// <summary>
        /// Simulate LINQ's Concat
        /// </summary>
        /// <param name="first"></param>
        /// <param name="second"></param>
        static private IEnumerable<TSource> ConcatIterator<TSource>(IEnumerable<TSource> first, IEnumerable<TSource> second)
        {
            // A null first sequence is treated as empty. A null second sequence throws when
            // enumerated.
            if (first != null)
            {
                foreach (var element in first)
                    yield return element;
            }

            foreach (var element in second)
                yield return element;
        }

        /// <summary>
        /// Serializes all collected key-value pairs into the metadata string
        /// </summary>
        public string ToMetadata()
        {
            if (this.m_sb != null)
            {
                // With no deferred pairs, the text is returned without being rebuilt.
                if (this.m_keyObjectPairs == null)
                {
                    return this.m_sb.ToString(1, this.m_sb.Length - 1);
                }
            }
            else
            {
                // Returns null, not an empty string, when nothing at all was added.
                if (this.m_keyObjectPairs == null)
                    return null;

                this.m_sb = new StringBuilder("\0", 0, 1, 128);
            }

            foreach (var keyObjectPair in m_keyObjectPairs)
            {
                var key = keyObjectPair.Key;
                // Values are formatted here, so each Func runs at this point. A null non-Func
                // value writes the key alone.
                string formatted = keyObjectPair.Value is Func<string> valueFunc ? valueFunc() : keyObjectPair.Value?.ToString();

                if (this.m_sb.Length > 1)
                {
                    this.m_sb.Append(KeySeparator + "\"");
                }
                else
                {
                    this.m_sb.Append('"');
                }

                var index = this.m_sb.Length;
                this.m_sb.Append(key);
                // Escaping is applied the same way as in Add(string, string), so deferred pairs
                // serialize exactly like direct ones.
                this.m_sb.Replace("\"", "\\\"", index, key.Length);

                if (formatted != null)
                {
                    this.m_sb.Append("\"=\"");

                    index = this.m_sb.Length;
                    this.m_sb.Append(formatted);
                    this.m_sb.Replace("\"", "\\\"", index, formatted.Length);
                }

                this.m_sb.Append('"');
            }

            // The deferred pairs have been merged into m_sb. Clearing them means a second call
            // does not append them again, and HasData changes once they are merged.
            m_keyObjectPairs = null; // Prevent double serialization
            return this.m_sb.ToString(1, this.m_sb.Length - 1);
        }

        #region Parse Comment

        /// <summary>
        /// Extracts the Method, File and Line and returns the comments that have been fully parsed
        /// </summary>
        /// <param name="method"></param>
        /// <param name="file"></param>
        /// <param name="line"></param>
        public string Parse(out string method, out string file, out string line)
        {
            method = this.m_method;
            file = this.m_file;
            // Uses the invariant culture so the line number is written without culture-specific
            // formatting.
            line = this.m_line.ToString(CultureInfo.InvariantCulture);
            return this.ToMetadata();
        }

        /// <summary>
        /// *** WARNING: closure is captured.
        /// A memory leak can result if the closure is unknowingly tied to a liveobject.
        /// </summary>
        internal IEnumerable<Tuple<string, string, bool>> ToMetadataListEx()
        {
            var list = new List<KeyValuePair<string, string>>();
            if (this.m_sb != null)
            {
                unsafe
                {
                    var p = m_sb.ToString();
                    var parser = new CommentMetadataParser();
                    // fixed pins the string so the pointer stays valid. Parsing starts at pp + 1
                    // to skip the '\0' placeholder.
                    fixed (char* pp = p)
                    {
                        parser.Parse(pp + 1, list);
                    }
                }
            }
            // The reserved Method, File and Line entries come after the parsed pairs. Line is
            // added only together with File.
            if (this.m_method != null)
            {
                list.Add(new KeyValuePair<string, string>(MethodKey, this.m_method));
            }
            if (this.m_file != null)
            {
                list.Add(new KeyValuePair<string, string>(FileKey, this.m_file));
                list.Add(new KeyValuePair<string, string>(LineKey, this.m_line.ToString(CultureInfo.InvariantCulture)));
            }
            // The list is turned into a lazy sequence. The bool is false for pairs taken from the
            // text and true for deferred object pairs.
            var routed = list.Select(item => new Tuple<string, string, bool>(item.Key, item.Value, false));
            if (this.m_keyObjectPairs != null)
            {
                // Deferred values are formatted only when the result is enumerated, so the Funcs
                // run at that time and may run again on each enumeration.
                routed = ConcatIterator(routed, m_keyObjectPairs.Select(item =>
                {
                    string valueAsString = item.Value is Func<string> valueFunc ? valueFunc() : item.Value?.ToString();

                    return new Tuple<string, string, bool>(item.Key, valueAsString, true);
                }));
            }
            return routed;
        }

        /// <summary>
        /// *** SaveCapture: a memory leak can result if the closure is unknowingly tied to a liveobject.
        /// </summary>
        public List<KeyValuePair<string, string>> ToMetadataList()
        {
            var list = new List<KeyValuePair<string, string>>();
            if (this.m_sb != null)
            {
                unsafe
                {
                    var p = m_sb.ToString();
                    var parser = new CommentMetadataParser();
                    fixed (char* pp = p)
                    {
                        parser.Parse(pp + 1, list);
                    }
                }
            }
            if (this.m_method != null)
            {
                list.Add(new KeyValuePair<string, string>(MethodKey, this.m_method));
            }
            if (this.m_file != null)
            {
                list.Add(new KeyValuePair<string, string>(FileKey, this.m_file));
                list.Add(new KeyValuePair<string, string>(LineKey, this.m_line.ToString(CultureInfo.InvariantCulture)));
            }
            if (this.m_keyObjectPairs != null)
            {
                // Unlike ToMetadata, this does not clear m_keyObjectPairs, so every call runs the
                // Funcs again.
                foreach (var item in m_keyObjectPairs)
                {
                    string valueAsString = item.Value is Func<string> valueFunc ? valueFunc() : item.Value?.ToString();

                    list.Add(new KeyValuePair<string, string>(item.Key, valueAsString));
                }
            }
            return list;
        }

        /// <summary>
        /// *** WARNING: closure is captured.
        /// A memory leak can result if the closure is unknowingly tied to a live object.
        /// </summary>
        public Dictionary<string, string> ToMetadataDictionary()
        {
            var dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
            if (this.m_sb != null)
            {
                unsafe
                {
                    var p = m_sb.ToString();
                    var parser = new CommentMetadataParser();
                    fixed (char* pp = p)
                    {
                        parser.Parse(pp + 1, dictionary);
                    }
                }
            }
            if (this.m_method != null)
            {
                // Dictionary.Add throws on a duplicate key, such as a user key equal to MethodKey
                // or a deferred key repeated in the text.
                dictionary.Add(MethodKey, this.m_method);
            }
            if (this.m_file != null)
            {
                dictionary.Add(FileKey, this.m_file);
                dictionary.Add(LineKey, this.m_line.ToString(CultureInfo.InvariantCulture));
            }
            if (this.m_keyObjectPairs != null)
            {
                foreach (var item in m_keyObjectPairs)
                {
                    string valueAsString = item.Value is Func<string> valueFunc ? valueFunc() : item.Value?.ToString();

                    dictionary.Add(item.Key, valueAsString);
                }
            }
            return dictionary;
        }

        /// <summary>
        /// *** SaveCapture: a memory leak can result if the closure is unknowingly tied to a live object.
        /// </summary>
        /// <param name="comparer"></param>
        public Dictionary<string, string> ToMetadataDictionary(IEqualityComparer<string> comparer)
        {
            // The comparer decides which keys count as duplicates; Add throws on any key it treats
            // as equal to one already present.
            var dictionary = new Dictionary<string, string>(comparer);
            if (this.m_sb != null)
            {
                unsafe
                {
                    var tempPtr = m_sb.ToString();
                    var parser = new CommentMetadataParser();
                    fixed (char* pp = tempPtr)
                    {
                        parser.Parse(pp + 1, dictionary);
                    }
                }
            }
            if (this.m_method != null)
            {
                dictionary.Add(MethodKey, this.m_method);
            }
            if (this.m_file != null)
            {
                dictionary.Add(FileKey, this.m_file);
                dictionary.Add(LineKey, this.m_line.ToString(CultureInfo.InvariantCulture));
            }
            if (this.m_keyObjectPairs != null)
            {
                foreach (var item in m_keyObjectPairs)
                {
                    string valueAsString = item.Value is Func<string> valueFunc ? valueFunc() : item.Value?.ToString();

                    dictionary.Add(item.Key, valueAsString);
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Creates a brand new TraceContext with the current parsed comments
        /// </summary>
        public TC Normalized()
        {
            // new TC(false) creates an empty buffer without caller info. The Method, File and Line
            // values come back as ordinary prefixed keys.
            var newMetadata = new TC(false);
            var dictionary = ToMetadataList();
            foreach (var pair in dictionary)
            {
                // The values are added again and escaped once more, so the new context holds flat
                // text pairs with no deferred values.
                newMetadata.Add(pair.Key, pair.Value);
            }
            return newMetadata;
        }

        /// <summary>
        /// Extracts the Method, File and Line and returns the comments that have been fully parsed
        /// </summary>
        /// <param name="metadata"></param>
        /// <param name="method"></param>
        /// <param name="file"></param>
        /// <param name="line"></param>
        public static string Parse(string metadata, out string method, out string file, out string line)
        {
            // Null and empty input are both rejected with ArgumentException.
            if (string.IsNullOrEmpty(metadata))
                throw new ArgumentException("metadata cannot be empty", nameof(metadata));

            unsafe
            {
                var parser = new CommentMetadataParser();
                // The string is parsed directly with no placeholder, so it starts at cComment and
                // not cComment + 1.
                fixed (char* cComment = metadata)
                {
                    // The length is passed in bytes: two bytes per UTF-16 char.
                    parser.Parse(cComment, metadata.Length * 2);
                }
                method = parser.m_method;
                file = parser.m_file;
                line = parser.m_line;
                return parser.m_comment;
            }
        }

        /// <summary>
        /// Parses the metadata into the list
        /// </summary>
        /// <param name="metadata"></param>
        /// <param name="list"></param>
        public static void Parse(string metadata, List<KeyValuePair<string, string>> list)
        {
            if (string.IsNullOrEmpty(metadata))
                throw new ArgumentException("metadata cannot be empty", nameof(metadata));

            unsafe
            {
                var parser = new CommentMetadataParser();
                fixed (char* cComment = metadata)
                {
                    parser.Parse(cComment, list);
                }
            }
        }

        /// <summary>
        /// Parses the metadata into the dictionary
        /// </summary>
        /// <param name="metadata"></param>
        /// <param name="dictionary"></param>
        public static void Parse(string metadata, Dictionary<string, string> dictionary)
        {
            if (string.IsNullOrEmpty(metadata))
                throw new ArgumentException("metadata cannot be empty", nameof(metadata));

            unsafe
            {
                var parser = new CommentMetadataParser();
                fixed (char* cComment = metadata)
                {
                    parser.Parse(cComment, dictionary);
                }
            }
        }
        #endregion

        /// <summary>
        /// Same as ToMetadataList due to interface ambiguity
        /// </summary>
        IEnumerator<KeyValuePair<string, string>> IEnumerable<KeyValuePair<string, string>>.GetEnumerator()
        {
            // Each enumeration builds a new list and runs any deferred Func values again.
            return ToMetadataList().GetEnumerator();
        }

        /// <summary>
        /// Same as ToMetadataList due to interface ambiguity
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ToMetadataList().GetEnumerator();
        }
    }
}
