/*
 * A shortcut that can give its icon as raw bytes.
 */
namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    public interface IShortcut
    {
        byte[] GetIcon();
    }
}
