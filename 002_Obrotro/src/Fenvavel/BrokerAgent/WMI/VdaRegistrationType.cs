namespace Obrotro.Fenvavel.BrokerAgent.WMI
{
    public enum VdaRegistrationType
    {
        /// <summary>
        /// By declaration order, NotRegistered is 0 and Registered is 1. Reordering the members
        /// changes both values.
        /// </summary>
        NotRegistered,
        Registered
    }
}
