#nullable enable
#pragma warning disable CA1063 // Implement IDisposable Correctly

using System.Configuration.Install;
using System.Globalization;


namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Implements a blank logger.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Sometimes you don't care about installer messages...
    /// </para>
    /// </remarks>
    internal sealed class NullLogger : IInstallerLogger
    {
        public void LogMessage()
        {
        }
        public void LogMessage(string message)
        {
        }
        public void LogMessage(string format, params object?[] args)
        {
        }
    }

    /// <summary>
    /// Implements a logger that sends data to the console window.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is the default for y chance the context of use is the "/install" or "/uninstall" command...
    /// </para>
    /// </remarks>
    internal sealed class ConsoleLogger : IInstallerLogger
    {
        public void LogMessage()
        {
            System.Console.WriteLine();
        }
        public void LogMessage(string message)
        {
            System.Console.WriteLine(message);
        }
        public void LogMessage(string format, params object?[] args)
        {
            // Console.WriteLine is given an explicit format and args, so braces inside format are
            // read as placeholders.
            System.Console.WriteLine(format, args);
        }
    }

    /// <summary>
    /// Implements a logger that writes to an installer context.
    /// </summary>
    internal sealed class ContextLogger : IInstallerLogger
    {
        public ContextLogger(InstallContext context)
        {
            m_context = context;
        }
        public void LogMessage()
        {
            // The empty string stands in for a blank line, matching ConsoleLogger's no-argument
            // WriteLine.
            m_context.LogMessage(string.Empty);
        }
        public void LogMessage(string message)
        {
            m_context.LogMessage(message);
        }
        public void LogMessage(string format, params object?[] args)
        {
            // Invariant culture is used so numbers and dates in installer logs do not depend on
            // the machine's locale.
            m_context.LogMessage(string.Format(CultureInfo.InvariantCulture, format, args!));
        }

        private readonly InstallContext m_context;
    }

}
