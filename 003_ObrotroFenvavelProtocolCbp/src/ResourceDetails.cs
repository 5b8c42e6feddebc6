/*
 * Declares three data contracts for apps. ResourceDetails names a browser and a resource type with
 * optional AppDetails; ReverseSeamlessApp describes one app's display, command line, shortcut,
 * icon and extension settings; ReverseSeamlessAppList holds a list of such apps. All are
 * serialized by the DataContractSerializer and keep elements they don't know in ExtensionData.
 * Optional members use EmitDefaultValue=false, so null strings, false flags and a null IconUid are
 * left out of the message and read back as their defaults.
 */
namespace Obrotro.Fenvavel.Protocol.Cbp
{
    using System.Runtime.Serialization;
    
    
    #region Classes
    
    /// <summary>
    /// Contains details about on-demand app.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="ResourceDetails", Namespace="http://schemas.obrotro.com/CBP")]
    public class ResourceDetails : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string BrowserName { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ResourceType { get; set; }

        /// <summary>
        /// Left out when null and optional on read, so a missing element gives null. The two
        /// strings above are always written, and the elements appear in the order AppDetails,
        /// BrowserName, ResourceType.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public AppDetails AppDetails { get; set; }

        /// <summary>Extension data.</summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Contains details about a reverse seamless app.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name = "ReverseSeamlessApp", Namespace = "http://schemas.obrotro.com/CBP")]
    public class ReverseSeamlessApp : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extData;

        private string displayName;

        private string browserName;

        private string description;

        private string commandLineExecutable;

        private string commandLineArguments;

        private string workingDirectory;

        private bool addToStartMenu;

        private string startMenuFolder;

        private bool addToClientDesktop;

        private byte[] icon;

        /// <summary>
        /// Nullable, so that "no icon id" (null) stays distinct from an id of 0.
        /// </summary>
        private System.Nullable<int> iconUid;

        private bool useArbitraryParameters;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extData;
            }
            set
            {
                this.extData = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DisplayName
        {
            get
            {
                return this.displayName;
            }
            set
            {
                this.displayName = value;
            }
        }
        
        /// <summary>
        /// DisplayName and BrowserName are plain members, written even when null and read as null
        /// when absent.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string BrowserName
        {
            get
            {
                return this.browserName;
            }
            set
            {
                this.browserName = value;
            }
        }

        /// <summary>
        /// Description is optional in both directions: it is left out when null and read as null
        /// when missing.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, IsRequired = false)]
        public string Description
        {
            get
            {
                return this.description;
            }
            set
            {
                this.description = value;
            }
        }
        
        /// <summary>
        /// CommandLineExecutable is always written, even when null; the arguments and working
        /// directory beside it are optional and dropped when null.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CommandLineExecutable
        {
            get
            {
                return this.commandLineExecutable;
            }
            set
            {
                this.commandLineExecutable = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, IsRequired = false)]
        public string CommandLineArguments
        {
            get
            {
                return this.commandLineArguments;
            }
            set
            {
                this.commandLineArguments = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
        public string WorkingDirectory
        {
            get
            {
                return this.workingDirectory;
            }
            set
            {
                this.workingDirectory = value;
            }
        }

        /// <summary>
        /// With EmitDefaultValue=false a false flag is never written and a missing one reads back
        /// as false, so only true values appear in the message.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
        public bool AddToStartMenu
        {
            get
            {
                return this.addToStartMenu;
            }
            set
            {
                this.addToStartMenu = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
        public string StartMenuFolder
        {
            get
            {
                return this.startMenuFolder;
            }
            set
            {
                this.startMenuFolder = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
        public bool AddToClientDesktop
        {
            get
            {
                return this.addToClientDesktop;
            }
            set
            {
                this.addToClientDesktop = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
        public bool UseArbitraryParameters
        {
            get
            {
                return this.useArbitraryParameters;
            }
            set
            {
                this.useArbitraryParameters = value;
            }
        }

        /// <summary>
        /// The icon bytes are written as base64 text. Unlike the optional members, even a null
        /// array is written, as a nil element.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] Icon
        {
            get { return this.icon; }
            set { this.icon = value; }
        }

        /// <summary>
        /// Order=2 puts IconUid after every unordered member, and those are written alphabetically
        /// starting AddToClientDesktop, AddToStartMenu, BrowserName. Its default is null rather
        /// than 0, so an IconUid of 0 is still written while a null one is left out.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, IsRequired = false, Order = 2)]
        public System.Nullable<int> IconUid
        {
            get { return this.iconUid; }
            set { this.iconUid = value; }
        }

        /// <summary>
        /// Left out when null; an empty list is still written.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
        public System.Collections.Generic.IList<ConfiguredFta> Extensions { get; set; }
    }

    /// <summary>
    /// Contains a list of reverse seamless apps.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="ReverseSeamlessAppList", Namespace="http://schemas.obrotro.com/CBP")]
    public class ReverseSeamlessAppList : object, System.Runtime.Serialization.IExtensibleDataObject
    {
        private System.Runtime.Serialization.ExtensionDataObject extData;

        /// <summary>
        /// The list may be null, and nothing here checks it for duplicate apps.
        /// </summary>
        private System.Collections.Generic.IList<ReverseSeamlessApp> apps;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extData;
            }
            set
            {
                this.extData = value;
            }
        }
        
        public System.Collections.Generic.IList<ReverseSeamlessApp> Apps
        {
            get
            {
                return this.apps;
            }
            set
            {
                this.apps = value;
            }
        }
    }
    #endregion
}
