/*
 * Holds one settable trace provider info reference and has no logic of its own.
 */
namespace Obrotro.Diagnostics.Tracing
{
    public class SettingGetterContext
    {
        public ITraceProviderInfo Provider { get; set; }
    }
}
