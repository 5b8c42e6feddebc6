/*
 * Declares the callback that sets a provider's trace category filter.
 */
namespace Obrotro.Diagnostics.Tracing
{
  public delegate void ChangeCategoryFilter(ITraceProvider provider, TraceCategoryIds category);
}
