/*
 * Disposable activator that creates an object of the named class from an assembly.
 */
using System;
using System.Reflection;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.Plugin
{
    public interface IActivatePlugin : IDisposable
    {
        object Activate(Assembly assembly, string className);
    }
}
