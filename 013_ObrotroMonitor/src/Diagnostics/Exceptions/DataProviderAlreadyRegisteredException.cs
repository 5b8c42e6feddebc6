/*
 * Carries the Guid of a data provider reported as already registered, keeps that Guid across
 * serialization, and builds its ToString text from Message and the Guid, or "(unknown)" when no
 * Guid was supplied.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
    [Serializable]
    public class DataProviderAlreadyRegisteredException : ArgumentNullException
    {

        public DataProviderAlreadyRegisteredException()
            : base()
        {
            _guid = Guid.Empty;
        }

        public DataProviderAlreadyRegisteredException(Guid guid, string message)
            : base(null, message)
        {
            _guid = guid;
            // Only this constructor and the deserialization constructor set _guidAssigned, so
            // setting the Guid property later still leaves ToString printing "(unknown)".
            _guidAssigned = true;
        }

        public DataProviderAlreadyRegisteredException(string message)
            : base(null, message)
        {
        }

        public DataProviderAlreadyRegisteredException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public DataProviderAlreadyRegisteredException(string format, params object[] formatReplacements)
            : base(null, string.Format(CultureInfo.InvariantCulture, format, formatReplacements))
        {
        }

        public DataProviderAlreadyRegisteredException(Exception inner, string format, params object[] formatReplacements)
            : base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements), inner)
        {
        }

        protected DataProviderAlreadyRegisteredException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _guid = (Guid)info.GetValue(GUID_NAME, typeof(Guid));
            // Marked as assigned whenever deserialized, so the stored Guid is printed even if the
            // sender never supplied one.
            _guidAssigned = true;
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Written under the same "Guid" key that the protected constructor reads back, while
            // _guidAssigned itself is not written.
            info.AddValue(GUID_NAME, _guid);
        }

        public override string ToString()
        {
            // Returns only this sentence, so the stack trace and inner exception do not appear in
            // ToString output.
            return string.Format(CultureInfo.InvariantCulture,
                "DataProvider {0} with guid {1} has already been added to the collection",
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
