namespace Obrotro.Fenvavel.BrokerAgent.Utilities
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Posix Utility.
    /// </summary>
    public static class Posix
    {
        /// <summary>
        /// chmod api.
        /// </summary>
        /// <param name="path">path argument.</param>
        /// <param name="mode">mode argument.</param>
        /// <returns>Returns chmod.</returns>
        [SuppressMessage(
            "build",
            "klocwork-2.0:STRING_ARGUMENT_TO_FUNCTION",
            Justification = "path is a required argument.")]
        [DllImport("libc", SetLastError = true)]
        public static extern int chmod(string path, int mode);
    }
}
