namespace Obrotro.ObrotroRegistryKey
{
    /// <summary>
    /// Describes the user interface level for Windows Installer operations.
    /// </summary>
    internal enum InstallUiLevel
    {
        ///<summary>Do not change the user interface level.</summary>
        NoChange = 0,
        ///<summary>Use the default user interface.</summary>
        Default = 1,
        ///<summary>Do not display any user interface.</summary>
        None = 2,
        ///<summary>Display basic user interface (minimal prompting).</summary>
        Basic = 3,
        ///<summary>Display reduced user interface (no modal dialog boxes).</summary>
        Reduced = 4,
        ///<summary>Display complete, attended user interface.</summary>
        Full = 5,
        ///<summary>Display the simple progress dialog box after the user dialog boxes.</summary>
        EndDialog = 128,
        ///<summary>Display only the simple progress dialog box and any modal dialog boxes needed. This flag is the same as INSTALLUILEVEL_REDUCED plus INSTALLUILEVEL_ENDDIALOG.</summary>
        ProgressOnly = 0x40,
        ///<summary>Hide the Initial dialog box's Cancel button. This flag must be combined with a UI level of INSTALLUILEVEL_REDUCED or a UI level of INSTALLUILEVEL_FULL.</summary>
        HideCancel = 0x20,
        ///<summary>Run only the installation user interface (UI) sequence to display the progress dialog box while the installation service contacts the Network Location server to determine the source of the installation files. Set this value for 	Silent Installations in Terminal Server and Group Policy</summary>
        SourceResolutionOnly = 0x100,
    };
}
