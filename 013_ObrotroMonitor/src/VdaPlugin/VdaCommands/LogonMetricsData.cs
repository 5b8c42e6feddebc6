/*
 * Plain property holders for logon metrics sent as one session payload. They carry the user name
 * and SID, per-extension group policy records, reconnect flags and counters, and two profile load
 * records. The classes contain no logic of their own.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public class LogonMetricsData : VdaSessionPayload
    {
        public string UserName { get; set; }
        public string userSid { get; set; }
        public List<GPORecord> GPOData { get; set; }
        public EuemReconnectRecord EuemReconnectData { get; set; }
        public ProfileLoadDataRecord ProfileLoadData { get; set; }
        public ProfileLoadUPMRecord ProfileLoadUPM { get; set; }
    }

    public class ProfileLoadDataRecord
    {
        public uint filesCount { get; set; }
        public uint largeFilesCount { get; set; }
        /// <summary>
        /// Profile sizes are unsigned 64-bit, so large profile totals fit without overflow.
        /// </summary>
        public UInt64 profileSize { get; set; }
    }

    public class ProfileLoadUPMRecord
    {
        public string logonSession { get; set; }
        public uint ProfileFileCount { get; set; }
        public uint ProfileFolderCount { get; set; }
        public uint ProfileProvider { get; set; }
        public UInt64 ProfileSize { get; set; }
        public uint ProfileType { get; set; }
    }

    public class EuemReconnectRecord
    {
        public bool IsReconnect { get; set; }
        public uint SCD { get; set; }
        public uint SSSD { get; set; }
    }

    public class GPORecord
    {
        public string CseName { get; set; }
        public uint Id { get; set; }
        public uint Time { get; set; }
        public List<string> Description { get; set; }
        public uint ErrorCode { get; set; }
        public CSEState State { get; set; }
        public string ChunkId { get; set; }
    }
}
