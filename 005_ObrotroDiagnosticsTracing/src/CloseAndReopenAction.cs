/*
 * Declares a parameterless callback type that returns a bool.
 */
namespace Obrotro.Diagnostics.Tracing
{
  public delegate bool CloseAndReopenAction();
}
