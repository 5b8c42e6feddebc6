using System;
using System.Text;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// A wrapper around calls to CdfTrace code.
    /// </summary>
    internal sealed class Tracer
    {
        private static Tracer _accessors;

        private readonly CdfTraceHelper _traceHelper;

        public static Tracer Accessors
        {
            // Created on first use without a lock, so two threads may each build one, and the last
            // one assigned is kept.
            get
            {
                _accessors = _accessors ?? new Tracer(typeof(AccessorsTraceModule));
                return _accessors;
            }
        }

        private Tracer(Type traceModuleType)
        {
            _traceHelper = new CdfTraceHelper(traceModuleType);
        }

        #region Static Members

        /// <summary>
        /// Asserts the specified condition.
        /// </summary>
        /// <param name="condition">if set to <c>true</c> [condition].</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The args.</param>
        public void Assert(bool condition, string format, params object[] args)
        {
        }

        /// <summary>
        /// Errors the specified format.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="args">The args.</param>
        public void Error(string format, params object[] args)
        {
        }

        /// <summary>
        /// Errors the specified severity.
        /// </summary>
        /// <param name="severity">The severity.</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The args.</param>
        public void Error(Severity severity, string format, params object[] args)
        {
        }


        /// <summary>
        /// Warnings the specified format.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="args">The args.</param>
        public void Warning(string format, params object[] args)
        {
        }

        /// <summary>
        /// Warnings the specified severity.
        /// </summary>
        /// <param name="severity">The severity.</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The args.</param>
        public void Warning(Severity severity, string format, params object[] args)
        {
        }

        /// <summary>
        /// Infoes the specified format.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="args">The args.</param>
        public void Info(string format, params object[] args)
        {
        }

        /// <summary>
        /// Infoes the specified severity.
        /// </summary>
        /// <param name="severity">The severity.</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The args.</param>
        public void Info(Severity severity, string format, params object[] args)
        {
        }
        #endregion

        #region Entry/Exit Messages

        /// <summary>
        /// Entries the specified type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="className">Name of the class.</param>
        /// <param name="methodName">Name of the method.</param>
        public void Entry(Accessibility type, string className, string methodName)
        {
            // The Accessibility value is passed as a Severity by its number.
            TraceHelper.LogEntryExit(true, (Severity)type, className, methodName);
        }

        /// <summary>
        /// Entries the specified type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="className">Name of the class.</param>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The args.</param>
        public void Entry(Accessibility type, string className, string methodName, string format, params object[] args)
        {
            // The format and args follow the entry marker.
            TraceHelper.LogEntryExit(true, (Severity)type, className, methodName, format, args);
        }

        /// <summary>
        /// Exits the specified type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="className">Name of the class.</param>
        /// <param name="methodName">Name of the method.</param>
        public void Exit(Accessibility type, string className, string methodName)
        {
            // Same as Entry but with false, which marks an exit.
            TraceHelper.LogEntryExit(false, (Severity)type, className, methodName);
        }

        /// <summary>
        /// Exits the specified type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="className">Name of the class.</param>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="format">The format.</param>
        /// <param name="args">The args.</param>
        public void Exit(Accessibility type, string className, string methodName, string format, params object[] args)
        {
            TraceHelper.LogEntryExit(false, (Severity)type, className, methodName, format, args);
        }
        #endregion

        private CdfTraceHelper TraceHelper { get { return _traceHelper; } }

        private class CdfTraceHelper
        {
            private const int IndentSize = 2;

            private readonly StringBuilder _stringBuilder = new StringBuilder(128);

            /// <summary>
            /// One indent depth per thread, so nested entry and exit on different threads do not
            /// mix.
            /// </summary>
            [ThreadStatic]
            private static int _indentLevel;

            public CdfTraceHelper(Type traceModuleType)
            {
            }

            public void Log(Severity severity, string format, params object[] args)
            {
            }

            public void LogEntryExit(bool entry, Severity severity, string className, string methodName)
            {
                // An empty format with no args logs just the class and method.
                LogEntryExit(entry, severity, className, methodName, string.Empty, new object[0]);
            }

            public void LogEntryExit(bool entry, Severity severity, string className, string methodName, string format, params object[] args)
            {
            }

            /// <summary>
            /// Returns spaces for the current depth, then increases the depth when indent is true.
            /// For example, depth 3 gives 6 spaces.
            /// </summary>
            private static string Indent(bool indent)
            {
                var sb = new StringBuilder(_indentLevel * IndentSize);
                sb.Append(' ', _indentLevel * IndentSize);
                _indentLevel += indent ? 1 : 0;
                if (_indentLevel < 0)
                    _indentLevel = 0;
                return sb.ToString();
            }
        }
    }
}
