using System.Xml.Serialization;
using NameSpace = Obrotro.Monitor.Common.Extensions;
using System;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    /// <summary>
    /// Session payload carrying the server startup part of a logon.
    /// 
    /// Note that ServerStartup events would include:
    /// CASD: Duration of this component
    /// CONSD: Duration of this component
    /// COSD: Duration of this component
    /// </summary>
    public class VdaEuemLogonServerStartup : VdaSessionPayload
    {

        public VdaEuemLogonServerStartup() : base()
        {
        }
        /// <summary>
        /// Null when no end time was captured. Nullable values are written with xsi:nil.
        /// </summary>
        public System.DateTime? HdxEnd { get; set; }

        /// <summary>
        /// The three durations default to 0 when never set, so 0 cannot be told apart from a
        /// missing value.
        /// </summary>
        public System.UInt32 CASD { get; set; }

        public System.UInt32 COSD { get; set; }

        public System.UInt32 CONSD { get; set; }
    }
}
