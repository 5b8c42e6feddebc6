/*
 * Declares a logger contract with empty, plain and formatted LogMessage overloads.
 */
namespace Obrotro.Diagnostics.Tracing
{
  public interface IInstallerLogger
  {
    void LogMessage();
    void LogMessage(string message);
    void LogMessage(string format, params object[] args);
  }
}
