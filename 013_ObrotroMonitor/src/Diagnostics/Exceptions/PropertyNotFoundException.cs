/*
 * ArgumentNullException subclass offering message, inner-exception, invariant-culture format and
 * serialization constructors.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
    [Serializable]
    public class PropertyNotFoundException : ArgumentNullException
    {
        public PropertyNotFoundException() : base() { }
        /// <summary>
        /// The parameter name is null, so Message equals the given text.
        /// </summary>
        public PropertyNotFoundException(string message) : base(null, message) { }
        public PropertyNotFoundException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// With only a format and no replacements, the plain message overload is chosen instead of
        /// this one.
        /// </summary>
        public PropertyNotFoundException(string format, params object[] formatReplacements) : base(null, string.Format(CultureInfo.InvariantCulture, format, formatReplacements)) { }
        public PropertyNotFoundException(Exception inner, string format, params object[] formatReplacements) : base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements), inner) { }

        protected PropertyNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
