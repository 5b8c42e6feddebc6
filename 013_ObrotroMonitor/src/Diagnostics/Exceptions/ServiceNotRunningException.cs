using System;

namespace Obrotro.Monitor.Diagnostics.Exceptions
{
  /// <summary>
  /// A service the monitor depends on is not running yet; the plugin ignores it without using up
  /// a restart.
  /// </summary>
  [Serializable]
  public class ServiceNotRunningException : Exception
  {
  }
}
