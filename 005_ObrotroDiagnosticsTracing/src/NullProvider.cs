/*
 * Implements the tracing provider interfaces, but every trace call does nothing, so callers can
 * hold a provider that produces no output. Only the constructors do work. They set ModuleName and
 * ModuleGuid, either keeping the GUID text given or deriving one from the name through
 * Rfc4122.GenerateGuidFromName. That method hashes the name with SHA-1, so the same name always
 * yields the same GUID. The trace overloads come in two sets, plain and with a TC context, each
 * with message or format-plus-arguments forms, and they ignore all arguments, null ones included.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Marked Serializable; its only state is the two module strings set by the constructors.
    /// </summary>
    [Serializable]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
    [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance", Justification = "Unavoidable due to inheritance from Concrete Provider")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Disposable methods have been annotated to remove naming convention analysis warnings")]
    public class NullProvider : ITraceProvider, ITraceProviderInfo
    {
        /// <summary>
        /// Uses an empty module name, and the GUID is still derived from that name by the same
        /// hashing path, so every default instance gets the same GUID.
        /// </summary>
        public NullProvider()
        {
            ModuleName = "";
            ModuleGuid = Rfc4122.GenerateGuidFromName(ModuleName).ToString();
        }

        /// <summary>
        /// Rejects a null name before hashing; any other string, empty included, is accepted and
        /// hashed into ModuleGuid.
        /// </summary>
        public NullProvider(string moduleName)
        {
            if (moduleName == null)
            {
                throw new ArgumentNullException(nameof(moduleName));
            }
            ModuleName = moduleName;
            ModuleGuid = Rfc4122.GenerateGuidFromName(ModuleName).ToString();
        }

        /// <summary>
        /// Stores the GUID text verbatim without parsing it; only null is rejected for either
        /// argument.
        /// </summary>
        public NullProvider(string moduleName, string moduleGuid)
        {
            if (moduleName == null)
            {
                throw new ArgumentNullException(nameof(moduleName));
            }
            if (moduleGuid == null)
            {
                throw new ArgumentNullException(nameof(moduleGuid));
            }
            ModuleName = moduleName;
            ModuleGuid = moduleGuid;
        }

        /// <summary>
        /// Assigned only in the constructors; the private setter keeps it fixed for callers.
        /// </summary>
        public string ModuleName { get; private set; }

        /// <summary>
        /// GUID as text: either the caller-supplied string or the string form of the hashed GUID.
        /// </summary>
        public string ModuleGuid { get; private set; }

        // Begin simple tracing API

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string message)
        {
        }

        /// <summary>
        /// Ignores both the format and args, so no formatting work is done and a malformed format
        /// string raises no error.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string format, params object[] args)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string message)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string format, params object[] args)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string message)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string format, params object[] args)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string message)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string format, params object[] args)
        {
        }

        /// <summary>
        /// CallerMemberName makes the compiler fill message with the calling member's name when it
        /// is omitted; the value is still discarded.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit([System.Runtime.CompilerServices.CallerMemberName]string message = "")
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(string format, params object[] args)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string message)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string format, params object[] args)
        {
        }

        // Begin context tracing API

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string message)
        {
        }

        /// <summary>
        /// Context overloads never read the TC argument, so a null context raises nothing here,
        /// unlike SmsProvider, which calls ToString on it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string format, params object[] args)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string message)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string format, params object[] args)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string message)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string format, params object[] args)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string message)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string format, params object[] args)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, [System.Runtime.CompilerServices.CallerMemberName]string message = "")
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string format, params object[] args)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string message)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string format, params object[] args)
        {
        }
    }
}
