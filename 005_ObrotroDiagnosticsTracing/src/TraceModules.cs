namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Holds trace modules shared across the library.
    /// </summary>
    internal static class TraceModules
    {
        // System assessment reports includes details of exceptions occured. Because of the origin of the exception
        // this traces are not tracked under trace debug control.
        public static readonly TraceModule System = new TraceModule(DebugProvider.Create("Diagnostics.Tracing.System"));
    }
}
