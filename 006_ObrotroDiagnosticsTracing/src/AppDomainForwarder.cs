/*
 * Lets trace calls made in one AppDomain run against a provider that lives in another. The outer
 * class is serializable and holds a reference to a nested MarshalByRefObject; when the outer
 * object is serialized into a second domain, that reference arrives as a remoting proxy, so each
 * call passes through the proxy and runs in the domain where the forwarder was built.
 * Plain-message and context overloads hand their arguments straight to the forwarder. The format
 * overloads build the final string first, so only text crosses the domain boundary.
 */
using System;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Forward MarshalByRef calls from selected AppDomain to default AppDomain
    /// </summary>
    [Serializable]
    internal sealed class AppDomainForwarder : ITraceProvider, ITraceProviderInfo
    {
        /// <summary>
        /// Deriving from MarshalByRefObject is what makes this type travel by reference: a copy of
        /// the outer class in another domain holds a proxy, and every member below executes in the
        /// domain that created this instance.
        /// </summary>
        [Serializable]
        private sealed class Forwarder : MarshalByRefObject
        {
            /// <summary>
            /// Reached only from the forwarder's own domain, so the provider itself is never
            /// serialized across the boundary.
            /// </summary>
            private readonly ITraceProvider m_provider;

            public Forwarder(ITraceProvider provider)
            {
                m_provider = provider;
            }

            /// <summary>
            /// Read through the proxy on every access and never cached, so each read from a remote
            /// domain is a separate cross-domain call.
            /// </summary>
            public string ModuleName
            {
                get
                {
                    return m_provider.ModuleName;
                }
            }

            public string ModuleGuid
            {
                get
                {
                    return m_provider.ModuleGuid;
                }
            }

            public void TraceVerbose(string message)
            {
                m_provider.TraceVerbose(message);
            }

            public void TraceInformation(string message)
            {
                m_provider.TraceInformation(message);
            }

            public void TraceWarning(string message)
            {
                m_provider.TraceWarning(message);
            }

            public void TraceError(string message)
            {
                m_provider.TraceError(message);
            }

            public void TraceEntryExit(string message)
            {
                m_provider.TraceEntryExit(message);
            }

            public void TracePerformance(string message)
            {
                m_provider.TracePerformance(message);
            }

            /// <summary>
            /// The context overloads send the TC argument across the boundary unchanged, so how it
            /// reaches the other domain depends on how its own type marshals.
            /// </summary>
            public void TraceVerbose(TC traceContext, string message)
            {
                m_provider.TraceVerbose(traceContext, message);
            }

            public void TraceInformation(TC traceContext, string message)
            {
                m_provider.TraceInformation(traceContext, message);
            }

            public void TraceWarning(TC traceContext, string message)
            {
                m_provider.TraceWarning(traceContext, message);
            }

            public void TraceError(TC traceContext, string message)
            {
                m_provider.TraceError(traceContext, message);
            }

            /// <summary>
            /// The CallerMemberName default does not take effect for calls from the outer class,
            /// because that class always passes message explicitly.
            /// </summary>
            public void TraceEntryExit(TC traceContext, [CallerMemberName] string message = "")
            {
                m_provider.TraceEntryExit(traceContext, message);
            }

            public void TracePerformance(TC traceContext, string message)
            {
                m_provider.TracePerformance(traceContext, message);
            }
        }

        /// <summary>
        /// The only state, set once in the constructor; serializing the outer class writes this
        /// reference, which is what carries calls back to the creating domain.
        /// </summary>
        private readonly Forwarder m_forwarder;

        /// <summary>
        /// Construct this in the domain whose provider should receive the traces, because the
        /// forwarder and the provider it wraps stay bound to that domain.
        /// </summary>
        public AppDomainForwarder(ITraceProvider provider)
        {
            m_forwarder = new Forwarder(provider);
        }

        public string ModuleName
        {
            get
            {
                return m_forwarder.ModuleName;
            }
        }

        public string ModuleGuid
        {
            get
            {
                return m_forwarder.ModuleGuid;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string message)
        {
            m_forwarder.TraceVerbose(message);
        }

        /// <summary>
        /// Formatting uses the invariant culture and happens in the calling domain, so args never
        /// cross the boundary; for example "{0} ms" with 12 forwards the string "12 ms". A null
        /// format or a bad placeholder throws from string.Format before anything is forwarded.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string format, params object[] args)
        {
            m_forwarder.TraceVerbose(string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string message)
        {
            m_forwarder.TraceInformation(message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string format, params object[] args)
        {
            m_forwarder.TraceInformation(string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string message)
        {
            m_forwarder.TraceWarning(message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string format, params object[] args)
        {
            m_forwarder.TraceWarning(string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string message)
        {
            m_forwarder.TraceError(message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string format, params object[] args)
        {
            m_forwarder.TraceError(string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// The compiler fills message with the caller's member name, so a call from a method named
        /// Start forwards "Start".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit([CallerMemberName] string message = "")
        {
            m_forwarder.TraceEntryExit(message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(string format, params object[] args)
        {
            m_forwarder.TraceEntryExit(string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string message)
        {
            m_forwarder.TracePerformance(message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string format, params object[] args)
        {
            m_forwarder.TracePerformance(string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Each context overload passes the context and the message to the matching forwarder
        /// method, one to one.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string message)
        {
            m_forwarder.TraceVerbose(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            m_forwarder.TraceVerbose(traceContext, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string message)
        {
            m_forwarder.TraceInformation(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string format, params object[] args)
        {
            m_forwarder.TraceInformation(traceContext, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string message)
        {
            m_forwarder.TraceWarning(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string format, params object[] args)
        {
            m_forwarder.TraceWarning(traceContext, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string message)
        {
            m_forwarder.TraceError(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string format, params object[] args)
        {
            m_forwarder.TraceError(traceContext, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, [CallerMemberName] string message = "")
        {
            m_forwarder.TraceEntryExit(traceContext, message);
        }

        /// <summary>
        /// As with the other format overloads, only the formatted string and the context are sent;
        /// args stay on the calling side.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            m_forwarder.TraceEntryExit(traceContext, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string message)
        {
            m_forwarder.TracePerformance(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string format, params object[] args)
        {
            m_forwarder.TracePerformance(traceContext, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
        }
    }
}
