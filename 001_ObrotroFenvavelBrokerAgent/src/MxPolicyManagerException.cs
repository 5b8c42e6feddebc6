/*
 * Defines a serializable exception type whose only data is the message passed to its constructor.
 */
using System;

namespace Obrotro.Fenvavel.BrokerAgent
{
    [Serializable]
    public class MxPolicyManagerException : Exception
    {
        public MxPolicyManagerException(string exceptionMessage)
            : base(exceptionMessage) { }
    }
}
