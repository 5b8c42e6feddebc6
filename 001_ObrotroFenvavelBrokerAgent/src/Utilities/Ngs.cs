namespace Obrotro.Fenvavel.BrokerAgent.Utilities
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// NGS Utility
    /// </summary>
    public static class Ngs
    {
        /// <summary>
        /// Start NGS func.
        /// </summary>
        /// <param name="ngsParams">VDA config parameters.</param>
        /// <param name="callback">callback.</param>
        /// <param name="statusCallback">status callback.</param>
        /// <returns>Start NGS.</returns>
        [SuppressMessage(
             "Microsoft.Interoperability",
             "CA1401:PInvokesShouldNotBeVisible",
             Justification = "Use in unit tests.")]
        [SuppressMessage(
            "build",
            "klocwork-2.0:STRING_ARGUMENT_TO_FUNCTION",
            Justification = "ngsParams is a required argument.")]
        [DllImport("NgsLnxVDA.so", EntryPoint = "startNgs")]
        public static extern int StartNgs(
            [MarshalAs(UnmanagedType.LPStr)] string ngsParams,
            CallbackDelegate callback,
            StatusCallbackDelegate statusCallback);

        /// <summary>
        /// Updates NgsParams in case of change. Currently used only in Ice automation if secret is changed periodically
        /// </summary>
        /// <remarks>
        /// This API should block until the NGS SDK call stack lock() is acquired by the calling thread (SendSocket execution)
        /// </remarks>
        /// <param name="ngsParams">VDA config parameters which contain ngsSecret as well.</param>
        /// <returns>Returns in case of success or error.</returns>
        [SuppressMessage(
            "Microsoft.Interoperability",
            "CA1401:PInvokesShouldNotBeVisible",
            Justification = "Use in unit tests.")]
        [SuppressMessage(
            "build",
            "klocwork-2.0:STRING_ARGUMENT_TO_FUNCTION",
            Justification = "ngsParams is a required argument.")]
        [DllImport("NgsLnxVDA.so", EntryPoint = "updateVDAKeys")]
        public static extern int UpdateNgsParams([MarshalAs(UnmanagedType.LPStr)] string ngsParams);
    }
}
