namespace Obrotro.Fenvavel.Protocol.Worker
{
    using System.ServiceModel;

    using Obrotro.Fenvavel.Protocol.Cbp;

    /// <summary>
    /// The interface for the configuration channel, used to configure the VDA.
    /// </summary>
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public interface IConfiguration
    {
        /// <summary>
        /// Send Configuration values to VDA 
        /// </summary>
        /// <param name="request">The set request.</param>
        /// <returns>The reply contains list of failed configurations</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        SetResult Set(SetRequest request);
    }
}
