/*
 * Initialization failure exception layered on ArgumentNullException, offering plain,
 * inner-exception and invariant-culture format-string constructors plus the serialization
 * constructor.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
    [Serializable]
    public class InitializationFailureException : ArgumentNullException
    {
        public InitializationFailureException() : base() { }
        /// <summary>
        /// Sends null as the parameter name, so Message holds only the given text.
        /// </summary>
        public InitializationFailureException(string message) : base(null, message) { }
        public InitializationFailureException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// string.Format throws FormatException when the format names more placeholders than are
        /// supplied, for example "{0} {1}" with one replacement.
        /// </summary>
        public InitializationFailureException(string format, params object[] formatReplacements) : base(null, string.Format(CultureInfo.InvariantCulture, format, formatReplacements)) { }
        public InitializationFailureException(Exception inner, string format, params object[] formatReplacements) : base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements), inner) { }

        protected InitializationFailureException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
