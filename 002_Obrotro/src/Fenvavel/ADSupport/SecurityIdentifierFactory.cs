/*
 * Creates ISecurityIdentifier objects by wrapping a SecurityIdentifier, or null for the empty one,
 * in a private class. Each wrapper accessor checks for null first, so the empty instance returns
 * null or 0, or writes nothing, instead of throwing.
 */
using System.Security.Principal;

namespace Obrotro.Fenvavel.ADSupport
{
    public class SecurityIdentifierFactory : ISecurityIdentifierFactory
    {
        public ISecurityIdentifier NewInstance()
        {
            return new LinuxSecurityIdentifier(null);
        }

        public ISecurityIdentifier NewInstance(string sid)
        {
            // Parses the text form, such as S-1-5-32-544, before wrapping it.
            return new LinuxSecurityIdentifier(new SecurityIdentifier(sid));
        }

        public ISecurityIdentifier NewInstance(SecurityIdentifier sid)
        {
            return new LinuxSecurityIdentifier(sid);
        }

        /// <summary>
        /// A SID in its "S-1-5-..." form; the empty one (NewInstance()) has no value and length 0.
        /// </summary>
        private sealed class LinuxSecurityIdentifier : ISecurityIdentifier
        {
            private readonly SecurityIdentifier m_Sid;

            public LinuxSecurityIdentifier(SecurityIdentifier sid)
            {
                m_Sid = sid;
            }

            public string AsString()
            {
                return m_Sid?.Value;
            }

            public SecurityIdentifier AsSid()
            {
                return m_Sid;
            }

            public int BinaryLength()
            {
                return m_Sid == null ? 0 : m_Sid.BinaryLength;
            }

            public void GetBinaryForm(byte[] binaryForm, int offset)
            {
                // For the empty instance nothing is written, so binaryForm keeps its earlier
                // bytes. Size the buffer from BinaryLength() plus offset.
                m_Sid?.GetBinaryForm(binaryForm, offset);
            }
        }
    }
}
