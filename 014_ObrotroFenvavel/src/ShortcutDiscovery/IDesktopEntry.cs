using System.Collections.Generic;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    /// <summary>
    /// Interface that exposes linux desktop entry spec 
    /// accessors.
    /// https://www.freedesktop.org/wiki/Specifications/desktop-entry-spec/
    /// </summary>
    public interface IAppInfoManager
    {
        /// <param>None</param>
        /// <returns>
        /// List of all shortcuts as <see cref="StartMenuShortcutL"/> 
        /// objects.
        /// </returns>
        List<StartMenuShortcutL> ListAllAppsInfo();
  }
    
    /// <summary>
    /// Linux App info used to construct a shortcut from a desktop entry spec
    /// </summary>
    public interface IAppInfoProvider
    {
        /// <param>None</param>
        /// <returns>
        /// The application name, in order of preference:
        /// 1) The value of "X-GNOME-FullName".
        /// 2) The value of "Name".
        /// </returns>
        string GetDisplayName();

        /// <param>None</param>
        /// <returns>
        /// Contents of "Comment"
        /// </returns>
        string GetDescription();

        /// <param>None</param>
        /// <returns>
        /// Contents of "Icon"
        /// </returns>
        string GetIconPath();

        /// <param>None</param>
        /// <returns>
        /// Contents of "Path"
        /// </returns>
        string GetWorkingDirectory();

        /// <param>None</param>
        /// <returns>
        /// Contents of "Exec" with any field code placeholders 
        /// expanded.
        /// </returns>
        string GetCommandLineExec();

        /// <param>None</param>
        /// <returns>
        /// Any arguments to the executable.
        /// Would be items following the filename in the Exec=...
        /// </returns>
        /// <remarks>
        /// This is an explicit interface due to complexities with the
        /// desktop entry spec's handling of quotes and escape sequences.
        /// </remarks>
        string GetCommandLineArgs();

        /// <param>None</param>
        /// <returns>
        /// True if this desktop entry file is an alias of another entry.
        /// </returns>
        bool IsAliasOf();

        /// <param>None</param>
        /// <returns>
        /// True if this desktop entry file should not be displayed,
        /// according to the OnlyShowIn "Hidden" key.
        /// </returns>
        bool IsNoDisplay();
    }
}
