/*
 * Defines the trace category flags, the tracing contract with a plain-message and a
 * format-plus-arguments overload at each level (each optionally taking a TC value), the module
 * identity that contract exposes, and delegate shapes for filter setup, setting lookup and
 * deferred values.
 */
using System;
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Available TraceCategoryIds
    /// </summary>
    [Flags]
    public enum TraceCategoryIds
    {
        /// <summary>
        /// Categories are bit flags, so they combine; for example Error | Warning is 0x06, while
        /// None has no bits set.
        /// </summary>
        None = 0,
        Critical = 0x01,
        Error = 0x02,
        Warning = 0x04,
        Information = 0x08,
        Verbose = 0x10,
        Performance = 0x20,
        EntryExit = 0x40,
        /// <summary>
        /// -1 sets every bit, so All contains any current or added category.
        /// </summary>
        All = -1
    }

    public interface ITraceProvider : ITraceProviderInfo
    {

        void TraceVerbose(string message);
        void TraceVerbose(string format, params object[] args);
        void TraceInformation(string message);
        void TraceInformation(string format, params object[] args);
        void TraceWarning(string message);
        void TraceWarning(string format, params object[] args);
        void TraceError(string message);
        void TraceError(string format, params object[] args);
        /// <summary>
        /// Called with no argument, the compiler passes the calling member's name through
        /// CallerMemberName.
        /// </summary>
        void TraceEntryExit([CallerMemberName] string message = "");
        void TraceEntryExit(string format, params object[] args);
        void TracePerformance(string message);
        void TracePerformance(string format, params object[] args);
        void TraceVerbose(TC traceContext, string message);
        void TraceVerbose(TC traceContext, string format, params object[] args);
        void TraceInformation(TC traceContext, string message);
        void TraceInformation(TC traceContext, string format, params object[] args);
        void TraceWarning(TC traceContext, string message);
        void TraceWarning(TC traceContext, string format, params object[] args);
        void TraceError(TC traceContext, string format, params object[] args);
        void TraceError(TC traceContext, string message);
        /// <summary>
        /// Same caller-name default as the overload without a TC value.
        /// </summary>
        void TraceEntryExit(TC traceContext, [CallerMemberName] string message = "");
        void TraceEntryExit(TC traceContext, string format, params object[] args);
        void TracePerformance(TC traceContext, string message);
        void TracePerformance(TC traceContext, string format, params object[] args);
    }

    public interface ITraceProviderInfo
    {
        string ModuleName { get; }
        string ModuleGuid { get; }
    }

    public delegate void InitCategoryFilter(TraceCategoryIds category);

    public delegate string SettingGetter(SettingGetterContext context, string key);

    /// <summary>
    /// The out modifier makes it covariant, so a ValueAction&lt;string&gt; can be used where a
    /// ValueAction&lt;object&gt; is expected.
    /// </summary>
    public delegate TResult ValueAction<out TResult>();
}
