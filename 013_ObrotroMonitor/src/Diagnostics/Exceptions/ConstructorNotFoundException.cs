/*
 * Exception built on ArgumentNullException, with constructors for a plain message, a message with
 * an inner exception, or a format string filled in using the invariant culture.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
    [Serializable]
    public class ConstructorNotFoundException : ArgumentNullException
    {
        public ConstructorNotFoundException() : base() { }
        /// <summary>
        /// Null goes in as the parameter name, so Message carries only the given text.
        /// </summary>
        public ConstructorNotFoundException(string message) : base(null, message) { }
        public ConstructorNotFoundException(string message, Exception inner) : base(message, inner) { }

        protected ConstructorNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        /// <summary>
        /// A call such as ("text {0}", someException) binds to the message-and-inner overload
        /// instead, because an exact Exception parameter beats params.
        /// </summary>
        public ConstructorNotFoundException(string format, params object[] formatReplacements) : base(null, string.Format(CultureInfo.InvariantCulture, format, formatReplacements)) { }
        public ConstructorNotFoundException(Exception inner, string format, params object[] formatReplacements) : base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements), inner) { }
    }
}
