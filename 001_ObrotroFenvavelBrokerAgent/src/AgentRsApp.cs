/*
 * Holds one application's launch and presentation settings, copied once from the protocol's
 * ReverseSeamlessApp in the constructor and exposed through read-only IRsApp properties. The icon
 * bytes come from the per-site icon cache on disk, which RsAppList fills before it creates
 * instances, so an app whose icon is not cached yet simply has no icon. File-type associations are
 * copied into fresh ConfiguredFta objects rather than shared with the source app.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using cgip = Obrotro.Fenvavel.Protocol.Cbp;

namespace Obrotro.Fenvavel.BrokerAgent
{
    public class AgentRsApp : IRsApp
    {
        private readonly string m_DisplayName;
        private readonly string m_BrowserName;
        private readonly string m_Description;
        private readonly string m_CommandLineExecutable;
        private readonly string m_CommandLineArguments;
        private readonly string m_WorkingDirectory;
        private readonly bool m_AddToStartMenu;
        private readonly string m_StartMenuFolder;
        private readonly bool m_AddToClientDesktop;
        /// <summary>
        /// Whole contents of the cached .ico file, or null when the app has no IconUid or its file
        /// is missing from the cache.
        /// </summary>
        private readonly byte[] m_Icon;
        private readonly bool m_UseArbitraryParameters;
        /// <summary>
        /// Never null after construction: an app with no extensions gets an empty array.
        /// </summary>
        private readonly cgip.ConfiguredFta[] m_Extensions;

        public AgentRsApp(cgip.ReverseSeamlessApp theApp, string appDataPath, Guid siteGuid)
        {
            m_DisplayName = theApp.DisplayName;
            m_BrowserName = theApp.BrowserName;
            m_Description = theApp.Description;
            m_CommandLineExecutable = theApp.CommandLineExecutable;
            m_CommandLineArguments = theApp.CommandLineArguments;
            m_WorkingDirectory = theApp.WorkingDirectory;
            m_AddToStartMenu = theApp.AddToStartMenu;
            m_StartMenuFolder = theApp.StartMenuFolder;
            m_AddToClientDesktop = theApp.AddToClientDesktop;
            m_UseArbitraryParameters = theApp.UseArbitraryParameters;

            if (theApp.IconUid.HasValue)
            {
                // The relative path has the form Obrotro\IconCache\{siteGuid}\{IconUid}.ico and is
                // rooted under appDataPath next; it must match the layout IconCache.CacheIcons
                // writes, or a cached icon will not be found.
                string iconPath = string.Format(CultureInfo.CurrentCulture, "Obrotro\\IconCache\\{0}\\{1}.ico", siteGuid, theApp.IconUid);
                iconPath = Path.Combine(appDataPath, iconPath);
                if (File.Exists(iconPath))
                {
                    using (var br = new BinaryReader(new FileStream(iconPath, FileMode.Open, FileAccess.Read, FileShare.Read)))
                    {
                        // Reads the file in one call with its length cast to int, so the whole
                        // file becomes the icon.
                        m_Icon = br.ReadBytes((int)br.BaseStream.Length);
                        br.Close();
                    }
                }
                else
                {
                    // A missing file is logged, not thrown, and leaves m_Icon null, so
                    // construction still succeeds.
                    Log.BrokerAgent.TraceError("AgentRSApp: AgentRSApp - Icons not present in icon cache for {0}, IconUid: {1}", theApp.DisplayName, theApp.IconUid.Value);
                }
            }
            var confFTAs = new List<cgip.ConfiguredFta>();
            if (theApp.Extensions != null)
                confFTAs.AddRange(theApp.Extensions.Select(fta => new cgip.ConfiguredFta() { Extension = fta.Extension, OpenArguments = fta.OpenArguments, Handler = fta.Handler, Description = fta.Description, MimeType = fta.MimeType })); 
            m_Extensions = confFTAs.ToArray();
        }

        public string DisplayName
        {
            get { return m_DisplayName; }
        }

        public string BrowserName
        {
            get { return m_BrowserName; }
        }

        public string Description
        {
            get { return m_Description; }
        }

        public string CommandLineExecutable
        {
            get { return m_CommandLineExecutable; }
        }

        public string CommandLineArguments
        {
            get { return m_CommandLineArguments; }
        }

        public string WorkingDirectory
        {
            get { return m_WorkingDirectory; }
        }

        public bool AddToStartMenu
        {
            get { return m_AddToStartMenu; }
        }

        public string StartMenuFolder
        {
            get { return m_StartMenuFolder; }
        }

        public bool AddToClientDesktop
        {
            get { return m_AddToClientDesktop; }
        }

        public bool UseArbitraryParameters
        {
            get { return m_UseArbitraryParameters; }
        }

        public int IconSize
        {
            // Zero when no icon was loaded.
            get { return (m_Icon == null) ? 0 : m_Icon.Length; }
        }

        public byte[] Icon
        {
            get { return m_Icon; }
        }

        public int ConfiguredFtaCount
        {
            get { return (m_Extensions == null) ? 0 : m_Extensions.Length; }
        }

        public System.Collections.IList ConfiguredFtas
        {
            // Exposes the internal array directly as a non-generic IList.
            get { return m_Extensions; }
       }
    } // class
} // namespace
