using System;
using System.Globalization;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
  /// <summary>
  /// The monitor is set up in a way that cannot work; retrying does not help, so the plugin stops
  /// on it instead of restarting.
  /// </summary>
  [Serializable]
  public class BadConfigurationException : Exception
  {
    public BadConfigurationException(string format, params object[] formatReplacements) :
      base(string.Format(CultureInfo.InvariantCulture, format, formatReplacements))
    {
    }
  }
}
