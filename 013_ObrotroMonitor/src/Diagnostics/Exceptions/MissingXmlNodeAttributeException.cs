/*
 * Exception derived from ArgumentNullException, offering message, inner-exception, serialization
 * and invariant-culture format-string constructors.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
    [Serializable]
    public class MissingXmlNodeAttributeException : ArgumentNullException
    {
        public MissingXmlNodeAttributeException() : base() { }
        /// <summary>
        /// Null fills the parameter-name slot, so only this message appears.
        /// </summary>
        public MissingXmlNodeAttributeException(string message) : base(null, message) { }
        public MissingXmlNodeAttributeException(string message, Exception inner) : base(message, inner) { }

        protected MissingXmlNodeAttributeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        /// <summary>
        /// The invariant culture makes a replacement like 1.5 render with a dot whatever the
        /// current thread culture is.
        /// </summary>
        public MissingXmlNodeAttributeException(string format, params object[] formatReplacements) : base(null, string.Format(CultureInfo.InvariantCulture, format, formatReplacements)) { }
        public MissingXmlNodeAttributeException(Exception inner, string format, params object[] formatReplacements) : base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements), inner) { }
    }
}
