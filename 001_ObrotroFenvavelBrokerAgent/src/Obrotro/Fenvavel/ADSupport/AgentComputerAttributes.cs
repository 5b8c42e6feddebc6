namespace Obrotro.Fenvavel.ADSupport
{
    // mutable class. If we need to transfer more information it should just be added here as a property.
    public class AgentComputerAttributes
    {
        /// <summary>
        /// Plain fields with no validation; any of them may be null.
        /// </summary>
        public string[] Spns;
        public string Dns;
        public string SamAccountName;
    }
}
