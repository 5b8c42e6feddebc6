namespace Obrotro.ObrotroRegistryKey
{
    /// <summary>
    /// These are Win32 and Windows Installer error numbers. Success, SuccessRebootInitiated and
    /// SuccessRebootRequired all mean the operation itself succeeded.
    /// </summary>
    public enum ErrorCode
    {
        ///<summary>Operation completed successfully.</summary>
        Success = 0x000,
        ///<summary>The handle is invalid.</summary>
        InvalidHandle = 0x0006,
        ///<summary>Not enough memory is available to complete this operation.</summary>
        NotEnoughMemory = 0x0008,
        ///<summary>One of the parameters specified was invalid.</summary>
        InvalidParameter = 0x0057,
        ///<summary>The data area passed to an operation is too small.</summary>
        InsufficientBuffer = 0x007A,
        ///<summary>Cannot create a file when that file already exists.</summary>
        AlreadyExists = 0x00B7,  // winerror
        ///<summary>More data is available.</summary>
        MoreData = 0x00EA,
        ///<summary>No more data is available.</summary>
        NoMoreItems = 0x0103,  // winerror
        ///<summary>Indicates that <c>MsiDatabaseOpenView</c> or <c>MsiDatabaseMergeEx</c> was previously called.</summary>
        AlreadyInitialized = 0x4DF,
        ///<summary>Service could not be started.</summary>
        InstallServiceFailure = 1601,
        ///<summary>User cancelled installation.</summary>
        InstallUserExit = 1602,
        ///<summary>Fatal error during installation.</summary>
        InstallFailure = 1603,
        ///<summary>Installation suspended, incomplete.</summary>
        InstallSuspend = 1604,
        ///<summary>Invalid configuration of UAC installation on Win7 </summary>
        BadConfiguration = 1610,
        ///<summary>This installation package is not supported by this processor type. Contact your product vendor.</summary>
        InstallPackageVersion = 1613,
        ///<summary>Another installation is already in progress. Complete that installation before proceeding with this install.</summary>
        InstallAlreadyRunning = 1618,
        ///<summary>This installation package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer package.</summary>
        InstallPackageOpenFailed = 1619,
        ///<summary>This installation package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer package.</summary>
        InstallPackageInvalid = 1620,
        ///<summary>There was an error starting the Windows Installer service user interface. Contact your support personnel.</summary>
        InstallUiFailure = 1621,
        ///<summary>Error opening installation log file. Verify that the specified log file location exists and is writable.</summary>
        InstallLogFailure = 1622,
        ///<summary>The language of this installation package is not supported by your system.</summary>
        InstallLanguageUnsupported = 1623,
        ///<summary>There was an error applying transforms. Verify that the specified transform paths are valid.</summary>
        InstallTransformFailure = 1624,
        ///<summary>This installation is forbidden by system policy. Contact your system administrator.</summary>
        InstallPackageRejected = 1625,
        ///<summary>Component is not used on the current platform.</summary>
        InstallPlatformUnsupported = 1633,
        ///<summary>This patch package could not be opened. Verify that the patch package exists and is accessible, or contact the application vendor to verify that this is a valid Windows Installer patch package.</summary>
        PatchPackageOpenFailed = 1635,
        ///<summary>This patch package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer patch package.</summary>
        PatchPackageInvalid = 1636,
        ///<summary>This patch package cannot be processed by the Windows Installer service. You must install a Windows service pack that contains a newer version of the Windows Installer service.</summary>
        PatchPackageUnsupported = 1637,
        ///<summary>Command line argument is not supported. Visit 'http://go.microsoft.com/fwlink/events.asp' for product and version information.</summary>
        InvalidCommandLine = 1639,
        ///<summary>Not allowed to install via terminal services remote install server.</summary>
        InstallRemoteDisallowed = 1640,
        ///<summary>Installation completed successfully, and the system is restarting as a result of action <c>MsiRestartManagerSessionReason.RebootReasonForceReboot</c>.</summary>
        SuccessRebootInitiated = 1641,
        ///<summary>This patch package is applicable only for a newer release.</summary>
        PatchTargetNotFound = 1642,
        ///<summary>A restart is required to complete the install. This does not include installs where the <c>ForceReboot</c> action is run. Note that this error will not be available until future version of the installer.</summary>
        SuccessRebootRequired = 3010,
    }
}
