/*
 * Contract for a source of SHA256 hash instances.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    using System.Security.Cryptography;

    public interface IAgentSHAFactory
    {
        SHA256 CreateSHA256();
    }
}
