/*
 * ArgumentNullException subclass with constructors for a message, a message plus inner exception,
 * serialization, and format strings formatted with the invariant culture.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
    [Serializable]
    public class NullOrEmptyAttributeValueException : ArgumentNullException
    {
        public NullOrEmptyAttributeValueException() : base() { }
        /// <summary>
        /// A null parameter name keeps Message to the given text alone.
        /// </summary>
        public NullOrEmptyAttributeValueException(string message) : base(null, message) { }
        public NullOrEmptyAttributeValueException(string message, Exception inner) : base(message, inner) { }

        protected NullOrEmptyAttributeValueException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        public NullOrEmptyAttributeValueException(string format, params object[] formatReplacements) : base(null, string.Format(CultureInfo.InvariantCulture, format, formatReplacements)) { }
        /// <summary>
        /// Putting the inner exception first keeps this overload apart from the (string, params
        /// object[]) one.
        /// </summary>
        public NullOrEmptyAttributeValueException(Exception inner, string format, params object[] formatReplacements) : base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements), inner) { }
    }
}
