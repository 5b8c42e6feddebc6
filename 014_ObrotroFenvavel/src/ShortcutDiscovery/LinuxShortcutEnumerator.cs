/*
 * Converts the shortcut list gathered by ShortcutEnumerator into the protocol's StartMenuShortcut
 * type, copying six string fields across, and forwards path checks to the same enumerator.
 */
using System.Collections.Generic;
using Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    public class LinuxShortcutEnumerator : IShortcutEnumerator
	{
		public LinuxShortcutEnumerator () {}
		
        /// <summary>
        /// Because a fresh ShortcutEnumerator is built on each call, its cached list never carries
        /// over from one call to the next; when it yields no entries the result is an empty list
        /// rather than null.
        /// </summary>
        public List<Obrotro.Fenvavel.Protocol.Cbp.StartMenuShortcut> Execute()
        {
            var listStartMenuShortcuts = new List<Obrotro.Fenvavel.Protocol.Cbp.StartMenuShortcut>();
                        
            // Actually call ShortcutEnumerator
            var shortcutEnumerator = new ShortcutEnumerator();
            foreach (var startMenuShortcut in shortcutEnumerator.Execute())
            {
                var cbpstartMenuShortcut = new Obrotro.Fenvavel.Protocol.Cbp.StartMenuShortcut
                {
                    DisplayName = startMenuShortcut.GetDisplayName(),
                    Description = startMenuShortcut.GetDescription(),
                    CommandLineArguments = startMenuShortcut.GetCommandLineArguments(),
                    CommandLineExecutable = startMenuShortcut.GetCommandLineExecutable(),
                    WorkingDirectory = startMenuShortcut.GetWorkingDirectory(),
                    ShortcutPath = startMenuShortcut.GetShortcutPath()
                };

                // Add this shortcut to the list
                listStartMenuShortcuts.Add(cbpstartMenuShortcut);
            }

            return listStartMenuShortcuts;
        }

		/// <summary>
		/// True only when a file exists at shortcutPath, as decided by
		/// ShortcutEnumerator.IsShortcutPathValid.
		/// </summary>
		public bool IsShortcutPathValid(string shortcutPath)
		{
			var shortcutEnumerator = new ShortcutEnumerator();
			return shortcutEnumerator.IsShortcutPathValid(shortcutPath);
		}
	}
}
