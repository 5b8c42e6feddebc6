/*
 * Loads the raw bytes of a shortcut's icon when its path has an ico extension; LinuxShortcut
 * adapts Shortcut to IShortcut by building a new Shortcut on each GetIcon call.
 */
using System;
using Obrotro.Fenvavel.BrokerAgent.Log;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    internal class LinuxShortcut : IShortcut
	{
		public string m_path;

		public LinuxShortcut(string _path)
		{
			m_path = _path;
		}

		public byte[] GetIcon()
		{
			return new Shortcut(m_path).GetIcon();
		}
    }

    public sealed class Shortcut
    {
        private string m_shortcutPath;

        public Shortcut(string shortcutPath)
        {
            BrokerAgent.Log.ShortcutEnumerator.TraceInformation("Shortcut.GetIcon - Getting Icon for ShortcutPath: {0}", shortcutPath
				);
            m_shortcutPath = shortcutPath;
        }

		public byte[] GetIcon()
		{
            byte[] icon = null;
			// The suffix is everything after the last dot, compared case-insensitively:
			// "/a/app.ICO" reads the file, while "/a/app.png" or a path ending in a dot returns
			// null; with no dot the index is -1 and the whole path is compared.
			int index = m_shortcutPath.LastIndexOf(PubAppConst.OPERATOR_DOT, StringComparison.Ordinal);
			string fileSuffix = m_shortcutPath.Substring(index + 1);
			
            if (!string.IsNullOrEmpty(fileSuffix) && fileSuffix.Equals(PubAppConst.APP_ICON_SUFFIX_ICO, StringComparison.OrdinalIgnoreCase))
            {
                BrokerAgent.Log.ShortcutEnumeratorDebug.TraceInformation("==>read icon byte : " + m_shortcutPath);

                icon = System.IO.File.ReadAllBytes(m_shortcutPath);
            }

			return icon;
        }

    }
}
