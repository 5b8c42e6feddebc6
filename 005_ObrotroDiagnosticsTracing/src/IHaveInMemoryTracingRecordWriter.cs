namespace Obrotro.Diagnostics.Tracing
{
  // ReSharper disable once InconsistentNaming
  public interface IHaveInMemoryTracingRecordWriter
  {
    /// <summary>
    /// Supplies the writer that persists in-memory trace records.
    /// </summary>
    IInMemoryTracingRecordWriter GetRecordWriter();
  }
}
