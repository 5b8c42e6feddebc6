/*
 * Declares a disposable writer that receives InMemoryTracingRecord values one at a time.
 */
using System;

namespace Obrotro.Diagnostics.Tracing
{
  // ReSharper disable once InconsistentNaming
  public interface IInMemoryTracingRecordWriter : IDisposable
  {
    void WriteRecord(InMemoryTracingRecord traceRecord);
  }
}
