/*
 * Lists Start Menu shortcuts as protocol records and checks whether a shortcut path is valid.
 */
using System.Collections.Generic;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    public interface IShortcutEnumerator
    {
        List<Obrotro.Fenvavel.Protocol.Cbp.StartMenuShortcut> Execute();

        bool IsShortcutPathValid(string shortcutPath);
    }
}
