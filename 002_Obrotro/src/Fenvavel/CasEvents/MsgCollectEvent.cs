/*
 * Header-only message carrying the CollectEvent command, sent by EtClient.Process.
 */
namespace Obrotro.Fenvavel.CasEvents
{
    public class MsgCollectEvent : MsgBase
    {
        public MsgCollectEvent() : base(IpcCommand.CollectEvent)
        {
        }
    }
}
