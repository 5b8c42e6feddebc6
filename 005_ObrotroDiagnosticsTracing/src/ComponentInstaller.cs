/*
 * Installer found through RunInstaller that adds the in-memory trace module installer as its only
 * child installer.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;

namespace Obrotro.Diagnostics.Tracing
{
    [CLSCompliant(false)]
    [RunInstaller(true)]
    public class ComponentInstaller : Installer
    {
        public ComponentInstaller()
        {
            Installers.Add(new InMemoryTraceModuleInstaller());
        }
    }
}
