namespace Obrotro.Fenvavel.BrokerAgent
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// NGS data callback.
    /// </summary>
    /// <param name="data">Callback data.</param>
    /// <returns>Callback result.</returns>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int CallbackDelegate(string data);
}
