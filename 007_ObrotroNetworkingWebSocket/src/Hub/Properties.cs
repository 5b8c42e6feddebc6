/*
 * Data contract around one string-to-object dictionary, which is left out of the output while it
 * is null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Hub
{
    [DataContract(Namespace = LibraryConstants.DataContractNamespace)]
    class Properties
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public Dictionary<string, object> Dictionary { get; set; }
    }
}
