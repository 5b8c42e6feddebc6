using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Process-wide shared scheduler instance, created with start set to true.
    /// </summary>
    public static class StaticIndependentDeferredScheduler
    {
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        public static readonly IndependentDeferredScheduler Instance = new IndependentDeferredScheduler(start: true);
    }
}
