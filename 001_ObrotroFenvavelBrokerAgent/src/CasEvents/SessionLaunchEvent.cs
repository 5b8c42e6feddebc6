using System;

namespace Obrotro.Fenvavel.BrokerAgent.CasEvents
{
    /// <summary>
    /// Session launch Cas event record.
    /// </summary>
    [Serializable]
    public class SessionLaunchEvent : CasEvent
    {
        /// <summary>
        /// Gets or sets the destination component.
        /// </summary>
        public string DestinationComponent { get; set; }

        /// <summary>
        /// Gets or sets the child transaction id.
        /// </summary>
        public string ChildTransactionId { get; set; }

        /// <summary>
        /// Gets or sets the sender name.
        /// </summary>
        public string SenderName { get; set; }

        /// <summary>
        /// Gets or sets the sender id.
        /// </summary>
        public string SenderId { get; set; }

        /// <summary>
        /// Gets or sets the sender version.
        /// </summary>
        public string SenderVersion { get; set; }

        /// <summary>
        /// Gets or sets the sender platform.
        /// </summary>
        public string SenderPlatform { get; set; }

        /// <summary>
        /// Gets or sets the sender public IP.
        /// </summary>
        public string SenderPublicIP { get; set; }

        /// <summary>
        /// Gets or sets the sender private IP.
        /// </summary>
        public string SenderPrivateIP { get; set; }

        /// <summary>
        /// Gets or sets the user id.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the application.
        /// </summary>
        public string App { get; set; }

        /// <summary>
        /// Gets or sets the VDA IP.
        /// </summary>
        public string VdaIP { get; set; }

        /// <summary>
        /// Gets or sets the VDA machine SID.
        /// </summary>
        public string VdaMachineSID { get; set; }

        /// <summary>
        /// Gets or sets the VDA machine name.
        /// </summary>
        public string VdaMachineName { get; set; }

        /// <summary>
        /// Gets or sets the resource location id.
        /// </summary>
        public string ResourceLocationId { get; set; }

        /// <summary>
        /// Gets or sets the VDA session id.
        /// </summary>
        public string VdaSessionId { get; set; }

        /// <summary>
        /// Gets or sets the client network name.
        /// </summary>
        public string ClientNetworkName { get; set; }
    }
}
