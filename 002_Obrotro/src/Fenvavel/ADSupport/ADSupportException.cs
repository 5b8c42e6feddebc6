using System;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// A directory operation that failed; the cause is the inner exception.
    /// </summary>
    public class ADSupportException : Exception
    {
        public ADSupportException(ADSupportError error, Exception innerException)
            : base("AD support error: " + error + (innerException == null ? string.Empty : ": " + innerException.Message), innerException)
        {
            Error = error;
        }

        public ADSupportError Error { get; private set; }
    }
}
