/*
 * Declares an interface whose implementers expose string-to-string metadata through GetDictionary.
 */
using System.Collections.Generic;

namespace Obrotro.Diagnostics.Tracing
{
  // ReSharper disable once InconsistentNaming
  public interface IHaveMetadataDictionary
  {
    IDictionary<string, string> GetDictionary();
  }
}
