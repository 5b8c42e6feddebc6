using System.Collections;
using System.Collections.Generic;


namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Class holding rs app list information
    /// </summary>
    public interface IRsAppList
    {
        /// <summary>
        ///  The number of rs apps in the list
        /// </summary>
        int Count {
            // Number of apps in the list, to match the Apps list.
            get;
        }

        /// <summary>
        /// The actual list of IRsApps
        /// </summary>
        IList Apps {
            // A non-generic list, so each element must be cast to IRsApp.
            get;
        }     
    }

    /// <summary>
    /// Class holding individual rs app infromation
    /// </summary>
    public interface IRsApp
    {
        /// <summary>
        /// Display name for the app
        /// </summary>
        string DisplayName {
            // Name shown to the user.
            get;
        }

        /// <summary>
        /// Browser name for the app
        /// </summary>
        string BrowserName {
            // Name used to look up the app.
            get;
        }

        /// <summary>
        /// Description fo the app
        /// </summary>
        string Description {
            // Text that describes the app.
            get;
        }

        /// <summary>
        /// The command line executable
        /// </summary>
        string CommandLineExecutable {
            // Runs with CommandLineArguments.
            get;
        }

        /// <summary>
        /// The command line arguments
        /// </summary>
        string CommandLineArguments {
            // Passed to CommandLineExecutable.
            get;
        }

        /// <summary>
        /// Working direcotry of the app
        /// </summary>
        string WorkingDirectory {
            // Folder the app starts in.
            get;
        }

        /// <summary>
        /// Add to start menu yes/none
        /// </summary>
        bool AddToStartMenu {
            // Used with StartMenuFolder.
            get;
        }

        /// <summary>
        /// The location in the account folder
        /// </summary>
        string StartMenuFolder {
            // Menu folder used when AddToStartMenu is true.
            get;
        }

        /// <summary>
        /// Should the app be added to the client desktop - X-access with desktop icons
        /// </summary>
        bool AddToClientDesktop {
            // Whether an icon is placed on the client desktop.
            get;
        }

        /// <summary>
        /// Should the arbritrary parameters be sent by the Web client
        /// </summary>
        bool UseArbitraryParameters {
            // Whether the web client may send arbitrary parameters.
            get;
        }

        /// <summary>
        /// Configured icon size, defaults to 32x32
        /// </summary>
        int IconSize {
            // Size of the icon in Icon.
            get;
        }

        /// <summary>
        /// Configured icon of preferred size, default is an index 0;
        /// </summary>
        byte[] Icon {
            // Raw icon bytes, matching IconSize.
            get;
        }

        /// <summary>
        /// Configured file type association count
        /// </summary>
        int ConfiguredFtaCount {
            // Number of items in ConfiguredFtas.
            get;
        }

        /// <summary>
        /// list of configured FTA objects
        /// </summary>
        IList ConfiguredFtas {
            // A non-generic list, so each element must be cast to IConfiguredFta.
            get;
        }
    }

}
