namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>
    /// Class that handles interactions between the DDC and AD.
    /// On Linux there is no AD knowledge and all information comes from the registry.
    /// </summary>
    internal class LinuxVdaRegistryBasedADProvider : LinuxAgentADSupportProvider
    {
        /// <summary>
        /// The farm is created here, so Farm is non-null until the provider is disposed.
        /// </summary>
        public LinuxVdaRegistryBasedADProvider()
        {
            m_farm = new VdaRegistryBasedFarm();
        }

        ~LinuxVdaRegistryBasedADProvider()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both lookups ignore their argument and return the single farm, or null once disposed.
        /// </summary>
        public override IAgentADFarm FindFarmByGuid(string farmGuid)
        {
            return m_farm;
        }

        public override IAgentADFarm FindFarmByDN(string distinguishedName)
        {
            return m_farm;
        }
    }
}
