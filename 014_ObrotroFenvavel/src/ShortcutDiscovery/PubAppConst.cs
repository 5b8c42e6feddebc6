/*
 * Holds shared constants for finding desktop application entries and their icons under XDG data
 * directories, reading desktop entry keys, splitting text and naming command-line tools. All
 * members are static readonly, so they are read through the type name and cannot serve as case
 * labels or attribute arguments; the instance constructor adds nothing.
 */
using System.IO;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    public class PubAppConst
    {
        // Xdg environment variables.
        public static readonly string ENV_XDG_DATA_HOME = "XDG_DATA_HOME";
        /// <summary>
        /// These are names of environment variables, not paths; their values are read at run time,
        /// for instance through PubAppUtils.GetEnvValue.
        /// </summary>
        public static readonly string ENV_XDG_DATA_DIRS = "XDG_DATA_DIRS";

        public PubAppConst()
        {
        }

        // App XDG specification
        public static readonly string APP_FILE_DIR_LOCAL = "/usr/local/share";
        public static readonly string APP_FILE_DIR_DEFAULT = "/usr/share";
    
        /// <summary>
        /// Starts with a slash so it can be appended straight onto a base directory: "/usr/share" +
        /// "/applications" gives "/usr/share/applications".
        /// </summary>
        public static readonly string APP_FILE_DIR_BASE = "/applications";

        // icon file path search pattern
        public static readonly string APP_ICON_DIR_PIXMAPS = "/pixmaps";

        public static readonly string APP_ICON_DIR_BASE = "/icons";
        
        // classic icon resolution search pattern
        public static readonly string APP_ICON_DIR_APPS = "/apps";
        /// <summary>
        /// Unlike the neighbouring directory pieces, this one has no leading slash.
        /// </summary>
        public static readonly string APP_ICON_DIR_RESOLUTION = "32x32";

        // icon suffix types
        public static readonly string APP_ICON_SUFFIX_PNG = "png";
        public static readonly string APP_ICON_SUFFIX_XPM = "xpm";
        public static readonly string APP_ICON_SUFFIX_SVG = "svg";
        /// <summary>
        /// Holds png, xpm and svg in that order; ico is kept apart in APP_ICON_SUFFIX_ICO and is
        /// not in this array.
        /// </summary>
        public static readonly string[] APP_ICON_SUFFIX_TYPES = { APP_ICON_SUFFIX_PNG, APP_ICON_SUFFIX_XPM, APP_ICON_SUFFIX_SVG };
        public static readonly string APP_ICON_SUFFIX_ICO = "ico";

        // desktop file key words
        public static readonly string DESKTOP_FILE_KEY_NAME = "Name";
        public static readonly string DESKTOP_FILE_KEY_COMMENT = "Comment";
        public static readonly string DESKTOP_FILE_KEY_ICON = "Icon";
        public static readonly string DESKTOP_FILE_KEY_EXEC = "Exec";
        public static readonly string DESKTOP_FILE_KEY_PATH = "Path";
        public static readonly string DESKTOP_FILE_KEY_TYPE = "Type";
        public static readonly string DESKTOP_FILE_KEY_ALIAS = "X-RHEL-AliasOf";
        public static readonly string DESKTOP_FILE_KEY_NODISPLAY = "NoDisplay";

        /// <summary>
        /// This is the group header name of the main section in a desktop entry file, not a key
        /// inside it.
        /// </summary>
        public static readonly string DESKTOP_FILE_KEY_DEFAULT_ACTION = "Desktop Entry";
        public static readonly string APP_WINDOWS_TYPE_ICON_DIR = "/tmp/xdl/icons/apps";

        public static readonly char OPERATOR_SEPARATOR_COLON = ':';

        public static readonly string OPERATOR_SPLIT_EQUAL  = "=";
        public static readonly string OPERATOR_SLASH        = "/";
        public static readonly string OPERATOR_DOUBLE_SLASH = "//";
        public static readonly string OPERATOR_BACK_SLASH   = "\\";
        public static readonly char OPERATOR_BLANK_SPACE    = ' ';
        public static readonly string OPERATOR_EMPTY        = "";
        public static readonly string OPERATOR_DOT          = ".";

        /// <summary>
        /// Taken from Path.DirectorySeparatorChar when the type initialises, so it is '/' on Linux
        /// and '\' on Windows.
        /// </summary>
        public static readonly char OPERATOR_FILE_SEPARATOR = Path.DirectorySeparatorChar;

        // linux cmd
        public static readonly string COMMAND_GREP = "grep";
        public static readonly string COMMAND_CONVERT = "convert";
        public static readonly string COMMAND_ICOTOOL = "icotool";
        public static readonly string COMMAND_FIND = "find";

        /// <summary>
        /// Used as a regular expression, this escapes the dot so it matches a literal '.' rather
        /// than any character.
        /// </summary>
        public static readonly string REGEX_DOT = "\\.";

        public static readonly long TIME_CLEAN_PUB_APP_CACHE = 300;
        public static readonly string REG_KEY_PUBAPP = @"System/CurrentControlSet/Control/Obrotro/PublishedApp";
        public static readonly string REG_VALUE_NAME_CACHE_EXPIRED_TIME = @"PubAppCacheExpiredTime";
    }
}
