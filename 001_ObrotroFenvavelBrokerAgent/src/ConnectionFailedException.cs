/*
 * An exception type that carries only a message; it is marked Serializable and adds no fields or
 * behavior of its own.
 */
using System;

namespace Obrotro.Fenvavel.BrokerAgent
{
    [Serializable]
    public class ConnectionFailedException : Exception
    {
        #region Public Methods

        public ConnectionFailedException(string message)
            : base(message)
        {
        }
        #endregion ------------------------- Public Methods ------------------------------
    }

}
