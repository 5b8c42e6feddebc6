namespace Obrotro.Fenvavel.Protocol.Worker
{
    using System.ServiceModel;

    using Obrotro.Fenvavel.Protocol.Cbp;

    /// <summary>
    /// The interface for the dynamic data query channel, used to query dynamic data from the VDA.
    /// </summary>
    [ServiceContract(Namespace = Constants.TRINITY_NAMESPACE)]
    public interface IDynamicDataQuery
    {
        /// <summary>
        /// Query dynamic data stored in VDA
        /// </summary>
        /// <param name="request">The get request.</param>
        /// <returns>The reply contains list of dynamic data and instance count</returns>
        [OperationContract]
        [FaultContract(typeof(Fault), Namespace = Constants.TRINITY_NAMESPACE)]
        GetReply Get(GetRequest request);
    }
}
