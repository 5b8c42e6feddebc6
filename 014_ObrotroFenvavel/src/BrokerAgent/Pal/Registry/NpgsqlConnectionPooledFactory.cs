/*
 * Wraps one unopened Npgsql connection as a CodeProject.ObjectPool pooled object; resetting closes
 * it, and releasing resources does nothing.
 */
using CodeProject.ObjectPool;
using Npgsql;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.Registry
{
    public class NpgsqlConnectionPooledFactory : PooledObject
    {
        private NpgsqlConnection connection;
        public NpgsqlConnection Connection { get => connection; set => connection = value; }

        public NpgsqlConnectionPooledFactory(string connString)
        {
            OnReleaseResources = () => { };
            // Runs when the pool resets the object, so a reused wrapper hands back a closed
            // connection that the borrower must open again.
            OnResetState = () => { this.connection.Close(); };
            connection = new NpgsqlConnection(connString);
        }
    }
}
