namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// A file type association configured for a reverse seamless app
    /// </summary>
    public interface IConfiguredFta
    {
        /// <summary>
        /// The file extension this association handles.
        /// </summary>
        string Extension {
            get;
        }

        /// <summary>
        /// Text that describes the file type.
        /// </summary>
        string Description {
            get;
        }

        /// <summary>
        /// The handler that opens files of this type.
        /// </summary>
        string Handler {
            get;
        }

        /// <summary>
        /// The MIME type of the file type.
        /// </summary>
        string MimeType {
            get;
        }

        /// <summary>
        /// Arguments used when a file of this type is opened.
        /// </summary>
        string OpenArguments {
            get;
        }
    }
}
