using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
    /// <summary>
    ///     The exception is thrown when type is not registered
    /// </summary>
    [Serializable]
    public class TypeNotFoundException : ArgumentNullException
    {
        /// <summary>
        /// Fallback shown by ToString when no constructor took a type description and the
        /// TypeDescriptor setter was never used.
        /// </summary>
        private const string UNKNOWN_TYPE = "(unknown)";
        private string _typeDescriptor = UNKNOWN_TYPE;
        private const string TOSTRING_FORMAT = "Typename {0} could not be converted into a type: {1}";

        /// <summary>
        /// Type Not Found Exception
        /// </summary>
        public TypeNotFoundException()
        {
        }

        /// <summary>
        /// Type Not Found Exception
        /// </summary>
        /// <param name="message"></param>
        public TypeNotFoundException(String message)
            : base(null, message)
        {
        }

        /// <summary>
        /// Type Not Found Exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public TypeNotFoundException(String message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Type Not Found Exception
        /// </summary>
        /// <param name="format"></param>
        /// <param name="formatReplacements"></param>
        public TypeNotFoundException(String format, params object[] formatReplacements)
            : base(null, string.Format(CultureInfo.InvariantCulture, format, formatReplacements))
        {
        }

        /// <summary>
        /// Type Not Found Exception
        /// </summary>
        /// <param name="inner"></param>
        /// <param name="format"></param>
        /// <param name="formatReplacements"></param>
        public TypeNotFoundException(Exception inner, String format, params object[] formatReplacements)
            : base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements), inner)
        {
        }

        /// <summary>
        /// Type Not Found Exception
        /// </summary>
        /// <param name="typeDescription"></param>
        /// <param name="inner"></param>
        /// <param name="format"></param>
        /// <param name="formatReplacements"></param>
        public TypeNotFoundException(string typeDescription, Exception inner, String format, params object[] formatReplacements)
            : base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements), inner)
        {
            // Only this constructor records the type description; every other constructor leaves
            // the "(unknown)" placeholder in place.
            _typeDescriptor = typeDescription;
        }

        /// <summary>
        /// Type Not Found Exception
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected TypeNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Type Not Found Exception
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The type descriptor is not added to the serialization data, so a deserialized
            // instance reports "(unknown)" again.
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// To String
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The message is wrapped in a fixed invariant-culture format, so the output holds no
            // stack trace and no inner exception text.
            return string.Format(CultureInfo.InvariantCulture, TOSTRING_FORMAT, TypeDescriptor, Message);
        }

        /// <summary>
        /// Type Descriptor
        /// </summary>
        public string TypeDescriptor
        {
            get
            {
                return _typeDescriptor;
            }

            set
            {
                _typeDescriptor = value;   
            }
        }
    }
}
