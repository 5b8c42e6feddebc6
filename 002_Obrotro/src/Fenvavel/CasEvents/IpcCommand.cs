namespace Obrotro.Fenvavel.CasEvents
{
    /// <summary>
    /// The command byte of an IpcHeader: a request for the collected events and the daemon's reply.
    /// </summary>
    public enum IpcCommand : byte
    {
        CollectEvent = 1,
        CollectEventReply = 2
    }
}
