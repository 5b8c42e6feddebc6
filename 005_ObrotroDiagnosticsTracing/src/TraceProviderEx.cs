/*
 * Declares a callback shape that takes a TraceSourceStopwatch and returns a string.
 */
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;

namespace Obrotro.Diagnostics.Tracing
{
    public delegate string TraceSourcePostStopAction(TraceSourceStopwatch performanceTracker);
}
