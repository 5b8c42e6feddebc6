/*
 * Exposes one shared ThreadPoolDeferredScheduler through a static read-only field, so callers can
 * use a single process-wide instance instead of creating their own.
 */
namespace Obrotro.Networking.WebSocket.Core
{
    using System.Diagnostics.CodeAnalysis;

    public static class StaticThreadPoolDeferredScheduler
    {
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        public static readonly ThreadPoolDeferredScheduler Instance = new ThreadPoolDeferredScheduler();
    }
}
