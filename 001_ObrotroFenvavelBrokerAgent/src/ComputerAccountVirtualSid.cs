namespace Obrotro.Fenvavel.BrokerAgent
{
    using System;
    using System.Globalization;

    /// <summary>
    /// The machine SID that a non-domain-joined VDA reports (InformationManager.ComputerSID): it
    /// is derived from the VDA instance id, so it stays the same as long as the instance id does.
    /// </summary>
    public static class ComputerAccountVirtualSid
    {
        /// <summary>
        /// "S-1-5-21-a-b-c-d", the four sub-authorities being the GUID's 16 bytes read as four
        /// little-endian 32-bit numbers.
        /// </summary>
        public static string ToSid(Guid vdaInstanceId)
        {
            byte[] bytes = vdaInstanceId.ToByteArray();
            return string.Format(CultureInfo.InvariantCulture, "S-1-5-21-{0}-{1}-{2}-{3}",
                BitConverter.ToUInt32(bytes, 0), BitConverter.ToUInt32(bytes, 4),
                BitConverter.ToUInt32(bytes, 8), BitConverter.ToUInt32(bytes, 12));
        }
    }
}
