/*
 * Serializable exception type that carries only a message string, set through its single
 * constructor.
 */
using System;

namespace Obrotro.Fenvavel.BrokerAgent
{
    #region BrokerAgent Proxy/Stub Data Types

    // ------------------------
    // Error Handling
    // ------------------------

    [Serializable]
    public class OperationFailedException : Exception
    {
        public OperationFailedException(string message)
            : base(message)
        {
        }
    }

    #endregion // BrokerAgent Proxy/Stub Data Types
}
