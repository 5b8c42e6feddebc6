using Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Lifecycle of the agent, driven by the hosting service.
    /// </summary>
    public interface IBrokerAgent
    {
        // The service call these to communicate with us.
        void Start();

        /// <summary>
        /// Stops the agent.
        /// </summary>
        void Stop();

        /// <summary>
        /// Pauses the agent.
        /// </summary>
        void Suspend();

        /// <summary>
        /// Continues after Suspend.
        /// </summary>
        void Resume();

        /// <summary>
        /// Adds a service reference.
        /// </summary>
        void AddService(ServiceReference service);

        // Test method.
        int GetControllerPortNumber();
    }
}
