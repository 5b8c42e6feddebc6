/*
 * Three IInstallerLogger implementations send installer messages to different places. NullLogger
 * discards them, ConsoleLogger writes them to standard output, and ContextLogger forwards them to
 * an InstallContext log. Each class has three overloads: a blank line, a plain message and a
 * formatted message. The caller picks the destination by choosing which class to construct. No
 * state is shared between the classes.
 */
using System;
using System.Configuration.Install;
using System.Globalization;

namespace Obrotro.Diagnostics.Tracing
{
    internal sealed class NullLogger : IInstallerLogger
    {
        public void LogMessage()
        {
        }

        public void LogMessage(string message)
        {
        }

        public void LogMessage(string format, params object[] args)
        {
        }
    }

    internal sealed class ConsoleLogger : IInstallerLogger
    {
        public void LogMessage()
        {
            Console.WriteLine();
        }

        public void LogMessage(string message)
        {
            Console.WriteLine(message);
        }

        public void LogMessage(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }

    internal sealed class ContextLogger : IInstallerLogger
    {
        private readonly InstallContext m_context;

        public ContextLogger(InstallContext context)
        {
            m_context = context;
        }

        public void LogMessage()
        {
            // An empty string is passed so that the parameterless overload still writes a blank
            // entry to the context log.
            m_context.LogMessage(string.Empty);
        }

        public void LogMessage(string message)
        {
            m_context.LogMessage(message);
        }

        public void LogMessage(string format, params object[] args)
        {
            // The message is formatted here with the invariant culture because
            // InstallContext.LogMessage takes only a finished string.
            m_context.LogMessage(string.Format(CultureInfo.InvariantCulture, format, args));
        }
    }
}
