/*
 * ArgumentNullException subclass with message, inner-exception, invariant-culture format and
 * serialization constructors.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
    [Serializable]
    public class ObjectNotFoundException : ArgumentNullException
    {
        public ObjectNotFoundException() : base() { }
        /// <summary>
        /// Null parameter name, so Message is just this text.
        /// </summary>
        public ObjectNotFoundException(string message) : base(null, message) { }
        public ObjectNotFoundException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// A single string argument binds to the message overload above rather than here, since
        /// non-params candidates win.
        /// </summary>
        public ObjectNotFoundException(string format, params object[] formatReplacements) : base(null, string.Format(CultureInfo.InvariantCulture, format, formatReplacements)) { }
        public ObjectNotFoundException(Exception inner, string format, params object[] formatReplacements) : base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements), inner) { }

        protected ObjectNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
