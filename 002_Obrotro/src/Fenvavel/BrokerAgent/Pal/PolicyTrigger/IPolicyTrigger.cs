namespace Obrotro.Fenvavel.BrokerAgent.Pal.PolicyTrigger
{
    public interface IPolicyTrigger
    {
        /// <summary>
        /// No arguments and no result, so the caller learns nothing about the evaluation's outcome.
        /// </summary>
        void TriggerMachinePolicyEvaluation();
    }
}
