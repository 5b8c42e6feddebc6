/*
 * Describes one connection target: a URI, an optional expected host id and optional properties.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{
    public class RpcHubUriInfo
    {
        public Uri Uri { get; set; }
        public string HostId { get; set; }
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")] public DynamicProperties Properties { get; set; }
        public override string ToString()
        {
            // Formats the values in a thread-static builder. HostId is included only when it is
            // set, and the properties are appended only when present.
            StringBuilder m_sb = ThreadStaticStringBuilder.Acquire().Append("Uri=\"").Append(Uri);
            if (HostId != null) { m_sb.Append("\", HostId=\""); m_sb.Append(HostId); }
            if (Properties != null) { m_sb.Append("\", "); Properties.ToString(m_sb, ", "); }
            else m_sb.Append('"');
            return ThreadStaticStringBuilder.ReleaseToString(m_sb);
        }
    }
}
