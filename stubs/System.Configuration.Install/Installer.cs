// Stand-in for System.Configuration.Install (.NET Framework only, not served on NuGet): the
// members that the tracing installers call. Install/Uninstall/Rollback run the child installers;
// InstallContext writes its messages to the console.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace System.Configuration.Install
{
    public class InstallContext
    {
        public void LogMessage(string message)
        {
            Console.WriteLine(message);
        }
    }

    public class Installer : Component
    {
        public InstallContext Context { get; set; } = new InstallContext();

        public List<Installer> Installers { get; } = new List<Installer>();

        public virtual void Install(IDictionary stateSaver)
        {
            foreach (var installer in Installers) { installer.Context = Context; installer.Install(stateSaver); }
        }

        public virtual void Uninstall(IDictionary savedState)
        {
            foreach (var installer in Installers) { installer.Context = Context; installer.Uninstall(savedState); }
        }

        public virtual void Rollback(IDictionary savedState)
        {
            foreach (var installer in Installers) { installer.Context = Context; installer.Rollback(savedState); }
        }
    }
}
