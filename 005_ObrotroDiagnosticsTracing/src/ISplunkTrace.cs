/*
 * Declares a trace record in which only SourceType and Version can be set.
 */
using System;
namespace Obrotro.Diagnostics.Tracing
{
  public interface ISplunkTrace
  {
    DateTime Time { get; }
    string Source { get; }
    string SourceType { get; set; }
    string Version { get; set; }
    TC TraceContext { get; }

    string Message { get; }

  }
}
