/*
 * Wraps an ITraceProvider so it can be handed to another application domain and still write
 * through the original provider. The outer class is serializable and holds a Forwarder, which
 * derives from MarshalByRefObject. When the wrapper is marshaled across a domain boundary, that
 * field travels as a remoting proxy, so calls made in the receiving domain run against the
 * provider in the domain that built the wrapper. The outer methods finish any formatting locally.
 * They then pass a single string, with an optional traceContext, to the Forwarder, which passes it
 * unchanged to the wrapped provider.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security;

namespace Obrotro.Diagnostics.Tracing
{
    [Serializable]
    internal sealed class AppDomainForwarder : ITraceProvider, ITraceProviderInfo
    {
        /// <summary>
        /// The only state, set once in the constructor. Forwarder is a MarshalByRefObject, so
        /// serializing this wrapper across domains carries a reference to it rather than a copy of
        /// the provider.
        /// </summary>
        private Forwarder m_forwarder;

        /// <summary>
        /// Must run in the domain that owns provider, because the Forwarder is created here and
        /// that is where its proxy will point. A null provider is not checked here; it only
        /// surfaces on the first forwarded call.
        /// </summary>
        public AppDomainForwarder(ITraceProvider provider)
        {
            m_forwarder = new Forwarder(provider);
        }

        #region ITraceProviderInfo Members
        /// <summary>
        /// Each read goes through the Forwarder, so from another domain it is a remote call each
        /// time, not a cached value.
        /// </summary>
        public string ModuleName {
            get { return m_forwarder.ModuleName; }
        }

        public string ModuleGuid {
            get { return m_forwarder.ModuleGuid; }
        }
        #endregion

        #region ITraceProvider Members

        /// <summary>
        /// AggressiveInlining only asks the JIT to inline this thin delegating call; behaviour is
        /// the same without it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string message)
        {
            m_forwarder.TraceVerbose(message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(string format, params object[] args)
        {
            // Formatting happens here with the invariant culture, so Forwarder needs only
            // single-string overloads and the args array is never passed on. For example, format
            // "{0} items" with args {3} arrives as "3 items". A null format makes string.Format
            // throw before anything is forwarded.
            m_forwarder.TraceVerbose(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string message)
        {
            m_forwarder.TraceInformation(message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(string format, params object[] args)
        {
            m_forwarder.TraceInformation(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string message)
        {
            m_forwarder.TraceWarning(message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(string format, params object[] args)
        {
            m_forwarder.TraceWarning(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string message)
        {
            m_forwarder.TraceError(message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(string format, params object[] args)
        {
            m_forwarder.TraceError(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(string message = "")
        {
            // message defaults to an empty string here; unlike the traceContext overload, it does
            // not pick up the caller's member name.
            m_forwarder.TraceEntryExit(message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(string format, params object[] args)
        {
            m_forwarder.TraceEntryExit(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string message)
        {
            m_forwarder.TracePerformance(message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(string format, params object[] args)
        {
            m_forwarder.TracePerformance(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string message)
        {
            // The traceContext object is passed through as is; what the provider receives across a
            // domain boundary depends on how that object's type marshals.
            m_forwarder.TraceVerbose(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceVerbose(TC traceContext, string format, params object[] args)
        {
            m_forwarder.TraceVerbose(traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string message)
        {
            m_forwarder.TraceInformation(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceInformation(TC traceContext, string format, params object[] args)
        {
            m_forwarder.TraceInformation(traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string message)
        {
            m_forwarder.TraceWarning(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceWarning(TC traceContext, string format, params object[] args)
        {
            m_forwarder.TraceWarning(traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string message)
        {
            m_forwarder.TraceError(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceError(TC traceContext, string format, params object[] args)
        {
            m_forwarder.TraceError(traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, [CallerMemberName]string message = "")
        {
            // CallerMemberName is filled in by the compiler at the call to this method: a call
            // from Save() with no message passes "Save". The value is then passed explicitly, so
            // the Forwarder's own CallerMemberName default never applies on this path.
            m_forwarder.TraceEntryExit(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TraceEntryExit(TC traceContext, string format, params object[] args)
        {
            m_forwarder.TraceEntryExit(traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string message)
        {
            m_forwarder.TracePerformance(traceContext, message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TracePerformance(TC traceContext, string format, params object[] args)
        {
            m_forwarder.TracePerformance(traceContext, string.Format(CultureInfo.InvariantCulture, format, args));
        }
        #endregion

        /// <summary>
        /// Holds the real provider and is the object the proxy points to. It is also marked
        /// Serializable, but as a MarshalByRefObject it is marshaled by reference when crossing
        /// domains.
        /// </summary>
        [Serializable]
        private sealed class Forwarder : MarshalByRefObject
        {
            private ITraceProvider m_provider;

            public Forwarder(ITraceProvider provider)
            {
                m_provider = provider;
            }

            /// <summary>
            /// Returns null so the proxy stays connected for as long as the wrapper is in use.
            /// </summary>
            [SecurityCritical]
            public override object InitializeLifetimeService()
            {
                return null;
            }

            #region ITraceProviderInfo Members

            public string ModuleName {
                get { return m_provider.ModuleName; }
            }

            public string ModuleGuid {
                get { return m_provider.ModuleGuid; }
            }
            #endregion

            #region ITraceProvider Members

            public void TraceVerbose(string message)
            {
                // No formatting or filtering happens here; the string already built by the outer
                // class goes straight to the provider.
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

            public void TraceEntryExit(TC traceContext, [CallerMemberName]string message = "")
            {
                m_provider.TraceEntryExit(traceContext, message);
            }

            public void TracePerformance(TC traceContext, string message)
            {
                // No member here takes a lock, so thread-safety across concurrent callers rests on
                // the wrapped provider.
                m_provider.TracePerformance(traceContext, message);
            }
            #endregion
        }
    }
}
