namespace Obrotro.Fenvavel.Protocol.Worker
{
    using System.ServiceModel;

    using Obrotro.Fenvavel.Protocol.Cbp;

    /// <summary>
    /// The interface used to request the management of details for services.
    /// </summary>
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public interface IServiceDetailsManager
    {
        /// <summary>
        /// This is used to service the management of details for services via Json messages.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="requestJson">The request Json message.</param>
        /// <returns>The reply Json message.</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        string GetServiceDetails(string serviceName, string requestJson);
    }
}
