/*
 * Creates an object of the type with the given full name from an assembly, using that type's
 * parameterless constructor.
 */
using System;
using System.Reflection;

namespace Obrotro.Fenvavel.BrokerAgent.Pal.Plugin
{
    public class ActivatePlugin : IActivatePlugin
    {
        public object Activate(Assembly assembly, string className)
        {
            Type type = assembly.GetType(className);
            return Activator.CreateInstance(type);
        }

        public void Dispose()
        {
        }
    }
}
