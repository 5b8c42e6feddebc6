/*
 * Abstracts sending a serialized payload under a command name, optionally flagged urgent.
 */
using Obrotro.Monitor.Common.Extensions;

using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public interface IVdaPayloadSender
    {
        void SendCommand(string commandName, string payload, bool urgent = false);
    }
}
