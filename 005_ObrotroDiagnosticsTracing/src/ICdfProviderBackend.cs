/*
 * Declares an internal backend that writes a message and a comment under a TC context.
 */
namespace Obrotro.Diagnostics.Tracing
{
  internal interface ICdfProviderBackend : ITraceProviderInfo
  {
    void Write(TC traceContext, string message, string comment);
  }
}
