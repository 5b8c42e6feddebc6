/*
 * Records the Guid of a data provider found to be unregistered, keeps that Guid across
 * serialization, and renders Message plus the Guid, or "(unknown)", as its ToString text.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
    [Serializable]
    public class DataProviderNotRegisteredException : ArgumentNullException
    {

        public DataProviderNotRegisteredException()
            : base()
        {
            _guid = Guid.Empty;
        }

        public DataProviderNotRegisteredException(Guid guid, string message)
            : base(null, message)
        {
            _guid = guid;
            // _guidAssigned becomes true only here and on deserialization, while the string-based
            // overloads and the property setter leave it false.
            _guidAssigned = true;
        }

        public DataProviderNotRegisteredException(string message)
            : base(null, message)
        {
        }

        public DataProviderNotRegisteredException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public DataProviderNotRegisteredException(string format, params object[] formatReplacements)
            : base(null, string.Format(CultureInfo.InvariantCulture, format, formatReplacements))
        {
        }

        public DataProviderNotRegisteredException(Exception inner, string format, params object[] formatReplacements)
            : base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements), inner)
        {
        }

        protected DataProviderNotRegisteredException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _guid = (Guid)info.GetValue(GUID_NAME, typeof(Guid));
            // Deserialized instances always count as assigned, because the flag is not serialized
            // and the Guid value always is.
            _guidAssigned = true;
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Pairs with the protected constructor, and both use the GUID_NAME key, so renaming
            // the key on one side breaks round-tripping.
            info.AddValue(GUID_NAME, _guid);
        }

        public override string ToString()
        {
            // The whole ToString result is this one sentence, leaving out the stack trace and
            // inner exception.
            return string.Format(CultureInfo.InvariantCulture,
                "DataSource {0} with guid {1} is not registered",
                Message, (_guidAssigned ? Guid.ToString() : "(unknown)"));
        }

        public Guid Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        private const string GUID_NAME = "Guid";
        private Guid _guid;
        private bool _guidAssigned = false;
    }
}
