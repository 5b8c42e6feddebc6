/*
 * Declares a factory callback building an ITraceProvider from a type string and a module name.
 */
namespace Obrotro.Diagnostics.Tracing
{
  public delegate ITraceProvider ExternalProviderLoader(
  string providerTypeString,
  string moduleName);
}
