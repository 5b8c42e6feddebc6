/*
 * Makes an IShortcut for a path, from which its icon can then be read.
 */
namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    public interface IShortcutFactory
    {
        IShortcut CreateShortcut(string path);
    }
}
