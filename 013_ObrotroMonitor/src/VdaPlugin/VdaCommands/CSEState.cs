/*
 * Lists three outcome levels for a CSE: passed, warning and error.
 */
using System.Xml.Serialization;
using NameSpace = Obrotro.Monitor.Common.Extensions;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public enum CSEState
    {
        Passed,
        Warning,
        Error
    }
}
