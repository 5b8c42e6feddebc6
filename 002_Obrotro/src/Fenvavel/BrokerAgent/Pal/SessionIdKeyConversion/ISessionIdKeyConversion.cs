using System;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.SessionIdKeyConversion
{
    public interface ISessionIdKeyConversion
    {
        /// <summary>
        /// Converts between the integer session id and the Guid key that the IStackControl calls
        /// take.
        /// </summary>
        Guid SessionIdToSessionKey(int windowsSessionId);

        int SessionKeyToSessionId(Guid sessionKey);
    }
}
