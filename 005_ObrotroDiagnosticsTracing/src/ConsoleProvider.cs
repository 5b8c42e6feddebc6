/*
 * Writes trace messages to the console, one line each, prefixed with the module name and the
 * category name. Every public trace overload, the listener entry point and the ICdfProviderBackend
 * entry all feed one private writer. That writer picks a color by comparing the category index
 * with Warning's: lower indexes print red, Warning's own index prints yellow, and higher ones
 * print in the console's current color. Each line is built in a thread-static string builder. Any
 * exception while building or writing the line is sent to TraceModules.System and does not reach
 * the caller. Whether writes take a lock shared by all instances is decided by InitializeProvider
 * from the "synchronized" setting.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;


namespace Obrotro.Diagnostics.Tracing
{
    public class ConsoleProvider : CtxTraceListener, ITraceProvider, ITraceProviderInfo, ICdfProviderBackend
    {
        /// <summary>
        /// Setting key that InitializeProvider reads and GetSupportedAttributes declares; its value
        /// decides m_isSynchronized.
        /// </summary>
        private const string SynchronizedAttribute = "synchronized";

        /// <summary>
        /// This lock object is the type object, so it is shared by every ConsoleProvider instance.
        /// While synchronized, a color change, write and reset from different instances therefore
        /// cannot interleave.
        /// </summary>
        public static readonly object Sync = typeof(ConsoleProvider);
        /// <summary>
        /// Stays false until InitializeProvider runs, so an instance that is built but never
        /// initialized writes without taking the lock.
        /// </summary>
        private bool m_isSynchronized = false;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string message)
        {
            InternalWrite(TraceCategory.Verbose, message);
        }

        /// <summary>
        /// The format overloads format with the invariant culture, so numbers look the same on
        /// every machine. A format string that does not match its args makes string.Format throw
        /// here, before the try block in InternalWrite, so the exception reaches the caller.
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
        /// With no argument, CallerMemberName fills in the calling member's name, so
        /// TraceEntryExit() called from a method named Run logs "Run".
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
        /// The overloads that take a TC behave like the ones above but append the context's
        /// ToString() in brackets after the message.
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

        /// <summary>
        /// Reports the synchronized setting, so this listener counts as thread safe only when its
        /// writes take the Sync lock.
        /// </summary>
        public override bool IsThreadSafe
        {
            get { return m_isSynchronized; }
        }

        public override void ListenerWrite(System.Diagnostics.TraceEventCache eventCache, string source,
            TraceCategory traceCategory, string message)
        {
            // Listener setup runs before the message is formatted. The eventCache and source
            // arguments are not used; only the category and the message reach the console.
            InitializeListenerIfNeeded();
            InternalWrite(traceCategory, message);
        }

        /// <summary>
        /// Builds "[Module] [Category] message" and hands it to the colored writer by category
        /// index. For example, module "Db" with Warning gives "[Db] [Warning] text".
        /// </summary>
        void InternalWrite(TraceCategory traceCategory, string message)
        {
            try
            {
                // GetLocal seeds the builder with the opening bracket, so the appends below finish
                // the first bracketed field.
                var message2 = ThreadStaticStringBuilder.GetLocal("[", 512);
                message2.Append(m_moduleName);
                message2.Append("] [");
                message2.Append(traceCategory.Name);
                message2.Append("] ");
                message2.Append(message);
                InternalWrite(traceCategory.Index, ThreadStaticStringBuilder.ReleaseLocalToString(message2));
            }
            catch (Exception ex)
            {
                // Errors are traced through the system module and swallowed, so a failing console
                // write never breaks the code that traced.
                TraceModules.System.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Same layout as the overload above with the context added at the end. For example, "[Db]
        /// [Error] failed [ctx]", where ctx is traceContext.ToString().
        /// </summary>
        void InternalWrite(TraceCategory traceCategory, TC traceContext, string message)
        {
            try
            {
                var message2 = ThreadStaticStringBuilder.GetLocal("[", 512);
                message2.Append(m_moduleName);
                message2.Append("] [");
                message2.Append(traceCategory.Name);
                message2.Append("] ");
                message2.Append(message);
                message2.Append(" [");
                message2.Append(traceContext.ToString());
                message2.Append(']');
                InternalWrite(traceCategory.Index, ThreadStaticStringBuilder.ReleaseLocalToString(message2));
            }
            catch (Exception ex)
            {
                TraceModules.System.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Takes the category, method, file and line from the context itself rather than from
        /// parameters.
        /// </summary>
        void ICdfProviderBackend.Write(TC traceContext, string message, string comment)
        {
            try
            {
                var message2 = ThreadStaticStringBuilder.GetLocal("[", 512)
                    .Append(m_moduleName)
                    .Append("] [")
                    .Append(traceContext.m_traceCategory.Name)
                    .Append("] ")
                    .Append(message);
                if (traceContext.m_line != 0)
                {
                    message2.Append(" [");
                    message2.Append("Method=");
                    message2.Append(traceContext.m_method);
                    message2.Append(", File=");
                    message2.Append(traceContext.m_file);
                    message2.Append(", Line=");
                    message2.Append(traceContext.m_line);
                }
                // A null comment adds nothing, but an empty string still adds the ", " separator.
                if (comment != null)
                {
                    message2.Append(", ");
                    message2.Append(comment);
                }
                message2.Append(']');
                InternalWrite(traceContext.m_traceCategory.Index, ThreadStaticStringBuilder.ReleaseLocalToString(message2));
            }
            catch (Exception ex)
            {
                TraceModules.System.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Console color is global state, so each branch sets the color, writes and resets as one
        /// group. When m_isSynchronized is set, the group runs inside the Sync lock; otherwise no
        /// lock is taken.
        /// </summary>
        private void InternalWrite(int categoryIndex, string message)
        {
            if (m_isSynchronized)
            {
                lock (Sync)
                {
                    // Indexes below Warning's print red, indexes above it print without any color
                    // change, and Warning's own index prints yellow. The unlocked branch repeats
                    // the same three-way choice.
                    if (categoryIndex < TraceCategory.Warning.Index)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(message);
                        // Resetting right after the write keeps later console output, from any
                        // code, from staying red.
                        Console.ResetColor();
                    }
                    else if (categoryIndex > TraceCategory.Warning.Index)
                    {
                        Console.WriteLine(message);
                    }
                    else
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine(message);
                        Console.ResetColor();
                    }
                }
            }
            else
            {
                if (categoryIndex < TraceCategory.Warning.Index)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(message);
                    Console.ResetColor();
                }
                else if (categoryIndex > TraceCategory.Warning.Index)
                {
                    Console.WriteLine(message);
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine(message);
                    Console.ResetColor();
                }
            }
        }

        /// <summary>
        /// Creates an instance of the <see cref="ConsoleProvider"/> in
        /// case there is no other request from configuration.
        /// </summary>
        /// <param name="name">Unique also used in app.config to identify the instance.</param>
        public static new ConsoleProvider Create(string name)
        {
            CtxTraceListener instance;
            // Returns the instance already registered under this name, cast to ConsoleProvider. If
            // that name belongs to a listener of another type, the cast throws
            // InvalidCastException.
            if (LookupInstance(name, out instance))
                return (ConsoleProvider)instance;
            var provider = new ConsoleProvider(name);
            // The setting getter returns null for every key, so "synchronized" falls back to true
            // and the base sees no configured values. The false argument marks the instance as not
            // running as a listener.
            provider.InitializeProvider((obj, key) => null, false);
            return provider;
        }

        /// <summary>
        /// Neither constructor reads settings; both leave that to InitializeProvider.
        /// </summary>
        public ConsoleProvider() { }

        public ConsoleProvider(string name)
            : base(name)
        {
        }

        protected override string[] GetSupportedAttributes()
        {
            // These two names are the only attributes this provider declares as supported.
            return new [] {EnabledAttribute, SynchronizedAttribute};
        }

        protected internal override CtxTraceListener InitializeProvider(SettingGetter settingGetter, bool isListener)
        {
            if (settingGetter == null)
                throw new ArgumentNullException("settingGetter");
            // A missing setting (null) counts as "True". Otherwise the value must equal "True"
            // ignoring case, so "true" or "TRUE" turn locking on, while "yes" or "1" turn it off.
            // The flag is set before the base initialization runs.
            m_isSynchronized = string.Equals(settingGetter(new SettingGetterContext() { Provider = this }, SynchronizedAttribute) ?? bool.TrueString, bool.TrueString, StringComparison.OrdinalIgnoreCase); 
            base.InitializeProvider(settingGetter, isListener);
            return this;
        }
    }
}
