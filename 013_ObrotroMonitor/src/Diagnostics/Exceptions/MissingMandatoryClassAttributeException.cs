/*
 * Exception derived from ArgumentNullException, with message, inner-exception, serialization and
 * invariant-culture format-string constructors.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
    [Serializable]
    public class MissingMandatoryClassAttributeException : ArgumentNullException
    {
        public MissingMandatoryClassAttributeException() : base() { }
        /// <summary>
        /// Null is passed as the parameter name, leaving the supplied text as Message.
        /// </summary>
        public MissingMandatoryClassAttributeException(string message) : base(null, message) { }
        public MissingMandatoryClassAttributeException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Restores state through ArgumentNullException's serialization constructor, since this
        /// class adds no fields of its own.
        /// </summary>
        protected MissingMandatoryClassAttributeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        public MissingMandatoryClassAttributeException(string format, params object[] formatReplacements) : base(null, string.Format(CultureInfo.InvariantCulture, format, formatReplacements)) { }
        public MissingMandatoryClassAttributeException(Exception inner, string format, params object[] formatReplacements) : base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements), inner) { }
    }
}
