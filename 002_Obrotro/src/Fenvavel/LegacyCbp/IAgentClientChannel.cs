/*
 * Ends a client channel, either through close() or through Abort().
 */
namespace Obrotro.Fenvavel.LegacyCbp
{
    public interface IAgentClientChannel
    {
        void close();
        void Abort();
    }
}
