using System.Xml.Serialization;
using NameSpace = Obrotro.Monitor.Common.Extensions;
using System;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    /// <summary>
    /// Session payload carrying the client startup part of a logon.
    /// Note that ClientStartup events would include:
    /// COCD: Duration of this component
    /// </summary>
    public class VdaEuemLogonClientStartup : VdaSessionPayload
    {

        public VdaEuemLogonClientStartup()
        {
        }
        /// <summary>
        /// Defaults to 0 when never set, so a real zero duration and a missing one look the same.
        /// </summary>
        public System.UInt32 COCD { get; set; }

        public System.DateTime? HdxStart { get; set; }
    }
}
