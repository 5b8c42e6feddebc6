namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// ConnectCallback Object
    /// </summary>
    public class ConnectCallback
    {
        /// <summary>
        /// Connect Property for CAS Callback
        /// </summary>
        public Connect connect
        {
            // Null when the JSON has no "connect" member, which makes Rendezvous.Connect throw and
            // return 1.
            get;
            set;
        }
    }
}
