namespace Obrotro.Fenvavel.BrokerAgent
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// NGS status callback.
    /// </summary>
    /// <param name="status">Status code.</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void StatusCallbackDelegate(int status);
}
