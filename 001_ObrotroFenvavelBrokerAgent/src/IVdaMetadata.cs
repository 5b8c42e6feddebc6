/*
 * Machine metadata. Callers query the current values and record the values last sent. A
 * per-session registry key is created from a user token and removed by session key.
 */
using System;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public interface IVdaMetadata : IDisposable
    {
        ActualMetadata QueryVdaMetaDataValues();

        void VdaMetaDataValuesLastSent(ActualMetadata lastSendVdaMetaData);

        void CreateSessionMetaDataRegistryKey(Guid sessionKey, IntPtr userToken);

        void RemoveSessionMetaDataRegistryKey(Guid sessionKey);
    }
}
