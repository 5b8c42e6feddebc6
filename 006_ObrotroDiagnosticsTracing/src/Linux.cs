/*
 * Routes debug trace calls for one module to a swappable trace provider, and can record them into
 * a shared in-memory ring buffer instead. Each trace method checks a static category bit mask: a
 * set bit sends the call to the provider, and a clear bit with in-memory tracing on stores a
 * record in the next buffer slot. The provider changes the mask through a callback that also
 * switches in-memory tracing and raises a change event. Installer classes build a trace module
 * and, for listener providers, hand install and uninstall work to that listener. Tracker objects
 * write paired "Enter:" and "Exit:" records around a scope.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Obrotro.Diagnostics.Tracing;

/// <summary>
/// All state is static, so each closed type such as DebugTraceModuleEx&lt;SomeInstaller&gt; has its
/// own provider, filter and modifier, separate from other TInstaller arguments.
/// </summary>
[CLSCompliant(false)]
public class DebugTraceModuleEx<TInstaller> where TInstaller : DebugTraceModuleInstaller
{
    /// <summary>
    /// Bit mask of the categories sent to the provider; every trace method ANDs its own category
    /// bit against it, so zero turns off provider output for all categories.
    /// </summary>
    private static TraceCategoryIds s_categoryFilter = TraceCategoryIds.All;

    /// <summary>
    /// Null until the static constructor builds a provider through the factory or the TraceProvider
    /// setter assigns one.
    /// </summary>
    private static ITraceProvider s_provider;

    /// <summary>
    /// Never null: the TcModifier setter replaces null with the identity modifier, so trace paths
    /// call ModifyTc without a null check.
    /// </summary>
    private static ITcModifier s_tcModifier = NullTcModifier.Singleton;

    /// <summary>
    /// Captured by SetProvider so that assigning a null provider later can rebuild one for the same
    /// module.
    /// </summary>
    private static string s_moduleName;

    private static string s_moduleGuid;

    /// <summary>
    /// Read without locking; a trace call may see the old or the new mask while
    /// ChangeCategoryFilter runs.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
    public static TraceCategoryIds CategoryFilter => s_categoryFilter;

    /// <summary>
    /// Swapping providers moves the filter-change callback, so only the current CtxTraceListener
    /// can change this module's mask.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
    public static ITraceProvider TraceProvider
    {
        get
        {
            return s_provider;
        }
        set
        {
            // The static constructor cleared the filter for lack of a provider; it opens again
            // once a provider is assigned.
            if (s_provider == null)
            {
                s_categoryFilter = TraceCategoryIds.All;
            }
            ITraceProvider traceProvider;
            // A null value never clears the provider: a new one is built from the stored module
            // name and guid instead, and the callback step below is skipped.
            if (value == null)
            {
                traceProvider = TraceProviderFactory.CreateProvider(s_moduleName, s_moduleGuid, ChangeCategoryFilter);
                // Interlocked.Exchange stores the new reference atomically for trace calls on
                // other threads.
                Interlocked.Exchange(ref s_provider, traceProvider);
                return;
            }
            // The old listener is detached first so it can no longer push filter changes into this
            // module.
            if (s_provider is CtxTraceListener ctxTraceListener)
            {
                ctxTraceListener.SetChangeCategoryFilterCallback(null);
            }
            if (value is CtxTraceListener ctxTraceListener2)
            {
                ctxTraceListener2.SetChangeCategoryFilterCallback(ChangeCategoryFilter);
            }
            Interlocked.Exchange(ref s_provider, value);
        }
    }

    /// <summary>
    /// The modifier runs on every trace context before it reaches the provider or the in-memory
    /// buffer.
    /// </summary>
    public static ITcModifier TcModifier
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            return s_tcModifier;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set
        {
            ITcModifier iTcModifier;
            // Null means "no change": the identity singleton is kept instead.
            if (value == null)
            {
                iTcModifier = NullTcModifier.Singleton;
            }
            else
            {
                iTcModifier = value;
            }
            s_tcModifier = iTcModifier;
        }
    }

    /// <summary>
    /// Raised only from ChangeCategoryFilter when the callback passes a non-null provider; the
    /// sender is null because the class is static.
    /// </summary>
    public static event EventHandler<CategoryFilterChangedEventArgs> CategoryFilterChanged;

    /// <summary>
    /// The forwarder wraps the provider current at call time; a later TraceProvider assignment does
    /// not change what it holds.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
    public static ITraceProvider NewAppDomainForwarder()
    {
        return new AppDomainForwarder(s_provider);
    }

    protected DebugTraceModuleEx()
    {
    }

    static DebugTraceModuleEx()
    {
        // The static provider is only built when the factory allows it. Otherwise s_provider stays
        // null and the filter is cleared, so trace calls do not go to the provider.
        if (!TraceProviderFactory.InitStaticTraceModuleProviders)
        {
            s_categoryFilter = 0;
        }
        else
        {
            // SetProvider also records the module name and guid, which the TraceProvider setter
            // needs when given null.
            SetProvider(TraceProviderFactory.CreateProvider(typeof(TInstaller), ChangeCategoryFilter));
        }
    }

    /// <summary>
    /// Expects a non-null provider, since its ModuleName and ModuleGuid are read right away.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
    private static void SetProvider(ITraceProvider provider)
    {
        s_provider = provider;
        s_moduleName = s_provider.ModuleName;
        s_moduleGuid = s_provider.ModuleGuid;
    }

    /// <summary>
    /// Callback given to providers. With a provider it stores the new mask, turns in-memory tracing
    /// on for that provider when any bit is set (off when the mask is 0), and raises
    /// CategoryFilterChanged with old and new masks; with a null provider it only stores the mask.
    /// </summary>
    private static void ChangeCategoryFilter(ITraceProvider provider, TraceCategoryIds categoryFilter)
    {
        if (provider != null)
        {
            TraceCategoryIds oldCategoryFilter = s_categoryFilter;
            s_categoryFilter = categoryFilter;
            // For example, a new mask of Verbose passes true, and a mask of 0 passes false.
            InMemoryTracing.SetTraceInMemory(provider, categoryFilter != 0);
            OnCategoryFilterChanged(oldCategoryFilter, categoryFilter);
        }
        else
        {
            // No event and no in-memory switch on this path.
            s_categoryFilter = categoryFilter;
        }
    }

    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
    [SuppressMessage("Microsoft.Design", "CA1003:UseGenericEventHandlerInstances")]
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private static void OnCategoryFilterChanged(TraceCategoryIds oldCategoryFilter, TraceCategoryIds newCategoryFilter)
    {
        CategoryFilterChanged?.Invoke(null, new CategoryFilterChangedEventArgs(oldCategoryFilter, newCategoryFilter));
    }

    /// <summary>
    /// Pattern shared by every Trace* method below: calls are dropped at compile time unless the
    /// caller builds with DEBUG. A set category bit sends to the provider; otherwise, if in-memory
    /// tracing is on, the record goes into the ring buffer, so a category cut from the provider can
    /// still be kept in memory.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public static void TraceVerbose(TC traceContext, string message)
    {
        if ((s_categoryFilter & TraceCategoryIds.Verbose) != 0)
        {
            s_provider.TraceVerbose(s_tcModifier.ModifyTc(traceContext), message);
        }
        else if (InMemoryTracing.s_isOn)
        {
            InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
            // Interlocked.Increment gives each thread its own slot, and the modulo wraps over the
            // buffer: with s_bufferSize 4 and Slot at 5, the record lands in slot 6 % 4 = 2,
            // overwriting the older entry there.
            buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(s_provider, TraceCategory.Verbose, s_tcModifier.ModifyTc(traceContext), message, null);
        }
    }

    /// <summary>
    /// The format and args are handed to the provider or buffer record as they are; this method
    /// does no formatting itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public static void TraceVerbose(TC traceContext, string format, params object[] args)
    {
        if ((s_categoryFilter & TraceCategoryIds.Verbose) != 0)
        {
            s_provider.TraceVerbose(s_tcModifier.ModifyTc(traceContext), format, args);
        }
        else if (InMemoryTracing.s_isOn)
        {
            InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
            buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(s_provider, TraceCategory.Verbose, s_tcModifier.ModifyTc(traceContext), format, args);
        }
    }

    /// <summary>
    /// Same flow as TraceVerbose, gated by the Information bit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public static void TraceInformation(TC traceContext, string message)
    {
        if ((s_categoryFilter & TraceCategoryIds.Information) != 0)
        {
            s_provider.TraceInformation(s_tcModifier.ModifyTc(traceContext), message);
        }
        else if (InMemoryTracing.s_isOn)
        {
            InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
            buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(s_provider, TraceCategory.Information, s_tcModifier.ModifyTc(traceContext), message, null);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public static void TraceInformation(TC traceContext, string format, params object[] args)
    {
        if ((s_categoryFilter & TraceCategoryIds.Information) != 0)
        {
            s_provider.TraceInformation(s_tcModifier.ModifyTc(traceContext), format, args);
        }
        else if (InMemoryTracing.s_isOn)
        {
            InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
            buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(s_provider, TraceCategory.Information, s_tcModifier.ModifyTc(traceContext), format, args);
        }
    }

    /// <summary>
    /// Same flow as TraceVerbose, gated by the Warning bit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public static void TraceWarning(TC traceContext, string message)
    {
        if ((s_categoryFilter & TraceCategoryIds.Warning) != 0)
        {
            s_provider.TraceWarning(s_tcModifier.ModifyTc(traceContext), message);
        }
        else if (InMemoryTracing.s_isOn)
        {
            InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
            buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(s_provider, TraceCategory.Warning, s_tcModifier.ModifyTc(traceContext), message, null);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public static void TraceWarning(TC traceContext, string format, params object[] args)
    {
        if ((s_categoryFilter & TraceCategoryIds.Warning) != 0)
        {
            s_provider.TraceWarning(s_tcModifier.ModifyTc(traceContext), format, args);
        }
        else if (InMemoryTracing.s_isOn)
        {
            InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
            buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(s_provider, TraceCategory.Warning, s_tcModifier.ModifyTc(traceContext), format, args);
        }
    }

    /// <summary>
    /// Same flow as TraceVerbose, gated by the Error bit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public static void TraceError(TC traceContext, string message)
    {
        if ((s_categoryFilter & TraceCategoryIds.Error) != 0)
        {
            s_provider.TraceError(s_tcModifier.ModifyTc(traceContext), message);
        }
        else if (InMemoryTracing.s_isOn)
        {
            InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
            buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(s_provider, TraceCategory.Error, s_tcModifier.ModifyTc(traceContext), message, null);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    public static void TraceError(TC traceContext, string format, params object[] args)
    {
        if ((s_categoryFilter & TraceCategoryIds.Error) != 0)
        {
            s_provider.TraceError(s_tcModifier.ModifyTc(traceContext), format, args);
        }
        else if (InMemoryTracing.s_isOn)
        {
            InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
            buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(s_provider, TraceCategory.Error, s_tcModifier.ModifyTc(traceContext), format, args);
        }
    }

    /// <summary>
    /// With no message, CallerMemberName fills in the calling member's name, so a call from Load
    /// records "Enter: Load". Entry and exit share the EntryExit bit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    [Conditional("DEBUG")]
    public static void TraceEntry(TC traceContext, [CallerMemberName] string message = "")
    {
        if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
        {
            s_provider.TraceEntryExit(s_tcModifier.ModifyTc(traceContext), "Enter: " + message);
        }
        else if (InMemoryTracing.s_isOn)
        {
            InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
            buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(s_provider, TraceCategory.EntryExit, s_tcModifier.ModifyTc(traceContext), "Enter: " + message, null);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters#region", Justification = "NOT an issue, maintainer decision.")]
    [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", Justification = "NOT an issue, maintainer decision.")]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    public static void TraceEntry(TC traceContext, string format, params object[] args)
    {
        if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
        {
            s_provider.TraceEntryExit(s_tcModifier.ModifyTc(traceContext), "Enter: " + format, args);
        }
        else if (InMemoryTracing.s_isOn)
        {
            InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
            buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(s_provider, TraceCategory.EntryExit, s_tcModifier.ModifyTc(traceContext), "Enter: " + format, args);
        }
    }

    /// <summary>
    /// Mirrors TraceEntry with an "Exit: " prefix; this overload has no CallerMemberName default,
    /// so callers pass the message.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Conditional("DEBUG")]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    public static void TraceExit(TC traceContext, string message)
    {
        if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
        {
            s_provider.TraceEntryExit(s_tcModifier.ModifyTc(traceContext), "Exit: " + message);
        }
        else if (InMemoryTracing.s_isOn)
        {
            InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
            buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(s_provider, TraceCategory.EntryExit, s_tcModifier.ModifyTc(traceContext), "Exit: " + message, null);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters#region", Justification = "NOT an issue, maintainer decision.")]
    [Conditional("DEBUG")]
    [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", Justification = "NOT an issue, maintainer decision.")]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    public static void TraceExit(TC traceContext, string format, params object[] args)
    {
        if ((s_categoryFilter & TraceCategoryIds.EntryExit) != 0)
        {
            s_provider.TraceEntryExit(s_tcModifier.ModifyTc(traceContext), "Exit: " + format, args);
        }
        else if (InMemoryTracing.s_isOn)
        {
            InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
            buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(s_provider, TraceCategory.EntryExit, s_tcModifier.ModifyTc(traceContext), "Exit: " + format, args);
        }
    }

    /// <summary>
    /// Returns null; a C# using statement accepts a null resource and then calls no Dispose, so
    /// callers may wrap a scope in it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static EntryExitTracker TraceEntryExit(TC traceContext, [CallerMemberName] string message = "")
    {
        return null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static EntryExitTracker TraceEntryExit(TC traceContext, string format, params object[] args)
    {
        return null;
    }

    /// <summary>
    /// Each TracePerformance overload returns null as well.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static PerformanceTracker TracePerformance(TC traceContext, string message)
    {
        return null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static PerformanceTracker TracePerformance(TC traceContext, string format, params object[] args)
    {
        return null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static PerformanceTracker TracePerformance(TC traceContext, PostStopAction postStopAction)
    {
        return null;
    }
}

/// <summary>
/// Identity modifier: returns the context it was given, so the default TcModifier leaves trace
/// contexts as they are.
/// </summary>
internal sealed class NullTcModifier : ITcModifier
{
    public static readonly NullTcModifier Singleton = new NullTcModifier();

    public TC ModifyTc(TC traceContext)
    {
        return traceContext;
    }
}

/// <summary>
/// Installer that builds a TraceModule in its constructor and forwards install and uninstall to the
/// module's provider when it is a CtxTraceListener.
/// </summary>
[CLSCompliant(false)]
public class TraceModuleInstaller : Installer
{
    /// <summary>
    /// Stays null only when the parameterless constructor returns early.
    /// </summary>
    private readonly TraceModule m_traceModule;

    [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "Requiring a provider is deliberate.")]
    public TraceModuleInstaller(string moduleName)
    {
        m_traceModule = new TraceModule(moduleName);
        // If the first module's provider is disposable, it is disposed and a second module is
        // built; the second module's provider is the one kept and checked below.
        if (m_traceModule.TraceProvider is IDisposable disposable)
        {
            disposable.Dispose();
            m_traceModule = new TraceModule(moduleName);
        }
        // Construction fails outright instead of leaving an installer with no provider.
        if (m_traceModule.TraceProvider == null)
        {
            throw new InvalidOperationException("Trace module for ModuleName: " + moduleName + " couldn't load a provider.");
        }
    }

    [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "Requiring a provider is deliberate.")]
    public TraceModuleInstaller(string moduleName, string moduleGuid)
    {
        m_traceModule = new TraceModule(moduleName, moduleGuid);
        if (m_traceModule.TraceProvider is IDisposable disposable)
        {
            disposable.Dispose();
            m_traceModule = new TraceModule(moduleName, moduleGuid);
        }
        if (m_traceModule.TraceProvider == null)
        {
            throw new InvalidOperationException("Trace module for ModuleName: " + moduleName + ", ModuleGuid: " + moduleGuid + " couldn't load a provider.");
        }
    }

    [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "Requiring a provider is deliberate.")]
    public TraceModuleInstaller()
    {
        // GetType returns the runtime subclass, so the attribute is read from the derived
        // installer and not from this base type.
        Type type = GetType();
        // inherit: false means an attribute on a base class does not count; each installer
        // subclass needs its own.
        object[] customAttributes = type.GetCustomAttributes(typeof(TraceModuleAttribute), inherit: false);
        if (customAttributes == null || customAttributes.Length == 0)
        {
            // A missing attribute is allowed only for the base TraceModuleInstaller itself or when
            // DebuggerSupport.IsDevEnv is true; then the constructor returns with no trace module.
            if (type == typeof(TraceModuleInstaller) || DebuggerSupport.IsDevEnv)
            {
                return;
            }
            throw new InvalidOperationException("Trace module installer type: " + type.FullName + " should be marked with [TraceModuleAttribute(...)]");
        }
        // The module is built from the installer type, whose attribute supplies the module
        // details.
        m_traceModule = new TraceModule(type);
        if (m_traceModule.TraceProvider is IDisposable disposable)
        {
            disposable.Dispose();
            m_traceModule = new TraceModule(type);
        }
        if (m_traceModule.TraceProvider == null)
        {
            throw new InvalidOperationException("Trace module for type: " + type.FullName + " couldn't load a provider.");
        }
    }

    /// <summary>
    /// Providers that are not CtxTraceListener get no install work.
    /// </summary>
    public virtual void Install()
    {
        if (m_traceModule.TraceProvider is CtxTraceListener ctxTraceListener)
        {
            ctxTraceListener.Install(CreateLogger());
        }
    }

    public virtual void Uninstall()
    {
        if (m_traceModule.TraceProvider is CtxTraceListener ctxTraceListener)
        {
            ctxTraceListener.Uninstall(CreateLogger());
        }
    }

    /// <summary>
    /// The base Installer install runs first, then the listener install.
    /// </summary>
    public override void Install(IDictionary stateSaver)
    {
        base.Install(stateSaver);
        Install();
    }

    public override void Uninstall(IDictionary savedState)
    {
        base.Uninstall(savedState);
        Uninstall();
    }

    /// <summary>
    /// Context is null when the installer is not run with an install context, such as a direct call
    /// to Install(); output then goes to the console.
    /// </summary>
    private IInstallerLogger CreateLogger()
    {
        if (base.Context == null)
        {
            return new ConsoleLogger();
        }
        return new ContextLogger(base.Context);
    }
}

/// <summary>
/// Shares the constructor and Install/Uninstall shapes of TraceModuleInstaller, but its
/// constructors and parameterless Install/Uninstall do nothing; only the base Installer runs during
/// an install.
/// </summary>
[CLSCompliant(false)]
public class DebugTraceModuleInstaller : Installer
{
    private readonly DebugTraceModule m_traceModule;

    public DebugTraceModuleInstaller(string moduleName)
    {
    }

    public DebugTraceModuleInstaller(string moduleName, string moduleGuid)
    {
    }

    public DebugTraceModuleInstaller()
    {
    }

    public virtual void Install()
    {
    }

    public virtual void Uninstall()
    {
    }

    public override void Install(IDictionary stateSaver)
    {
        base.Install(stateSaver);
    }

    public override void Uninstall(IDictionary savedState)
    {
        base.Uninstall(savedState);
    }
}

/// <summary>
/// Holds the provider, trace context and final message for a traced scope; subclasses write the
/// entry record on construction and the exit record on Dispose.
/// </summary>
public abstract class EntryExitTracker : IDisposable
{
    internal ITraceProvider m_provider;

    internal TC m_traceContext;

    internal string m_message;

    public string Message => m_message;

    public TC TraceContext
    {
        get
        {
            return m_traceContext;
        }
        set
        {
            m_traceContext = value;
        }
    }

    /// <summary>
    /// The context is built here with the Performance category, and CallerMemberName supplies the
    /// calling member's name as the message.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected EntryExitTracker(ITraceProvider traceProvider, [CallerMemberName] string message = "")
    {
        m_provider = traceProvider;
        m_traceContext = new TC(traceProvider.ModuleName, TraceCategory.Performance, message);
        m_message = message;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters")]
    protected EntryExitTracker(ITraceProvider traceProvider, string format, params object[] args)
    {
        m_provider = traceProvider;
        m_traceContext = new TC(traceProvider.ModuleName, TraceCategory.Performance, format, args);
        // Formatting uses the invariant culture, so "id={0}" with 42 gives "id=42" under any
        // thread culture; a format whose placeholders outnumber args throws FormatException here.
        m_message = string.Format(CultureInfo.InvariantCulture, format, args);
    }

    /// <summary>
    /// These two overloads reuse the caller's context and stamp it with the current UTC time and
    /// managed thread id before keeping it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected EntryExitTracker(ITraceProvider traceProvider, TC traceContext, [CallerMemberName] string message = "")
    {
        m_provider = traceProvider;
        traceContext.m_time = DateTime.UtcNow;
        traceContext.m_threadId = AppDomain.GetCurrentThreadId();
        m_traceContext = traceContext;
        m_message = message;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters")]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    protected EntryExitTracker(ITraceProvider traceProvider, TC traceContext, string format, params object[] args)
    {
        m_provider = traceProvider;
        traceContext.m_time = DateTime.UtcNow;
        traceContext.m_threadId = AppDomain.GetCurrentThreadId();
        m_traceContext = traceContext;
        m_message = string.Format(CultureInfo.InvariantCulture, format, args);
    }

    /// <summary>
    /// Explicit and empty; InMemoryEntryExit lists IDisposable again in its base list, so for it
    /// the interface maps to its public Dispose instead of this one.
    /// </summary>
    void IDisposable.Dispose()
    {
    }
}

/// <summary>
/// Writes an "Enter:" record into the in-memory ring buffer when built and an "Exit:" record when
/// disposed, so a using block leaves a matched pair. It reads InMemoryTracing.s_buffer directly, so
/// that buffer must exist before construction.
/// </summary>
public sealed class InMemoryEntryExit : EntryExitTracker, IDisposable
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    internal InMemoryEntryExit(ITraceProvider traceProvider, [CallerMemberName] string message = "")
        : base(traceProvider, message)
    {
        InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
        // The base constructor has already set m_message, so the entry record uses the formatted
        // text, not the raw format string.
        buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(m_provider, TraceCategory.EntryExit, "Enter: " + m_message, null);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", Justification = "NOT an issue, maintainer decision.")]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters#region", Justification = "NOT an issue, maintainer decision.")]
    internal InMemoryEntryExit(ITraceProvider traceProvider, string format, params object[] args)
        : base(traceProvider, format, args)
    {
        InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
        buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(m_provider, TraceCategory.EntryExit, "Enter: " + m_message, null);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
    internal InMemoryEntryExit(ITraceProvider traceProvider, TC traceContext, [CallerMemberName] string message = "")
        : base(traceProvider, traceContext, message)
    {
        InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
        // The context-taking overloads pass the stamped context into the entry record; the first
        // two use the Load overload without a context.
        buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(m_provider, TraceCategory.EntryExit, traceContext, "Enter: " + m_message, null);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
    [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", Justification = "NOT an issue, maintainer decision.")]
    [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters#region", Justification = "NOT an issue, maintainer decision.")]
    internal InMemoryEntryExit(ITraceProvider traceProvider, TC traceContext, string format, params object[] args)
        : base(traceProvider, traceContext, format, args)
    {
        InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
        buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(m_provider, TraceCategory.EntryExit, traceContext, "Enter: " + m_message, null);
    }

    /// <summary>
    /// Every constructor path leads to this one exit write; disposing twice writes two exit
    /// records.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [SuppressMessage("Microsoft.Design", "CA1816:CallGCSuppressFinalizeCorrectly")]
    public void Dispose()
    {
        InMemoryTracingBuffer buffer = InMemoryTracing.s_buffer;
        // The exit record always carries m_traceContext, including the context built by the base
        // constructor, which a caller may have replaced through TraceContext.
        buffer.Records[Interlocked.Increment(ref buffer.Slot) % InMemoryTracing.s_bufferSize].Load(m_provider, TraceCategory.EntryExit, m_traceContext, "Exit: " + m_message, null);
    }
}
