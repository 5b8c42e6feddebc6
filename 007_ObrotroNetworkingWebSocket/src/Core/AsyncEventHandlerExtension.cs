/*
 * Raises an async event by calling each subscribed handler and returning one task for the caller
 * to await. One overload takes no arguments and passes EventArgs.Empty; the generic one forwards
 * the given arguments.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    public static class AsyncEventHandlerExtension
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Task InvokeAsync(this AsyncEventHandler<EventArgs> asyncEvent)
        {
            var handlers = asyncEvent.GetInvocationList();

            // With a single subscriber, that handler's own task is returned directly, skipping the
            // Task.WhenAll wrapper. The event itself must not be null, because GetInvocationList
            // is called on it.
            if (handlers.Length == 1)
            {
                return ((AsyncEventHandler<EventArgs>)handlers[0]).Invoke(EventArgs.Empty);
            }
            else
            {
                return Task.WhenAll(handlers.Select(handler => ((AsyncEventHandler<EventArgs>)handler).Invoke(EventArgs.Empty)));
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Task InvokeAsync<TEventArgs>(this AsyncEventHandler<TEventArgs> asyncEvent, TEventArgs e)
        {
            var handlers = asyncEvent.GetInvocationList();

            if (handlers.Length == 1)
            {
                return ((AsyncEventHandler<TEventArgs>)handlers[0]).Invoke(e);
            }
            else
            {
                return Task.WhenAll(handlers.Select(handler => ((AsyncEventHandler<TEventArgs>)handler).Invoke(e)));
            }
        }
    }
}
