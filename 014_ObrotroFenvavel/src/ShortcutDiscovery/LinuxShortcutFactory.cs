using Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    /// <summary>
    /// A factory that creates the correct implementation of a Linux shortcut depending on the type of the shortcut  (.desktop)
    /// </summary>
    public class LinuxShortcutFactory : IShortcutFactory
    {
        /// <summary>
        /// Creates shortcut instance depending on its type
        /// </summary>
        /// <param name="path">Location of the shortcut file (.desktop file)</param>
        /// <returns>IShortcut instance</returns>
        public IShortcut CreateShortcut(string path)
        {
            // Every path becomes a LinuxShortcut; the file itself is not inspected to choose a
            // type.
            return new LinuxShortcut(path);
        }
    }
}
