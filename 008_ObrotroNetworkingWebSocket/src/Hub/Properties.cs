using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Hub
{
    #region Properties DataContract
    /// <summary>
    /// Wraps a set of key/value properties.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
    class Properties
    {
        /// <summary>
        /// Connection properties
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public Dictionary<String, Object> Dictionary { get; set; }
    }
    #endregion
}
