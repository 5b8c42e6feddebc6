using System;

namespace Obrotro.Monitor.VdaPlugin
{
    //Class that is used as arguments when an application is launched.

    public class AppLaunchEventArgs : EventArgs
    {
        /// <summary>
        /// Identifies the session the launch belongs to.
        /// </summary>
        public Guid SessionKey { get; set; }

        public string BrowserName {get; set;}
    }
}
