namespace Obrotro.Fenvavel.BrokerAgent
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [DebuggerNonUserCode]
    public class Strings
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal Strings()
        {
        }

        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("BrokerAgentCoreInternal.Properties.Strings", typeof(Strings).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Overrides the current thread's CurrentUICulture property for all
        /// resource lookups using this strongly typed resource class.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string ComStackFailure
        {
            get { return ResourceManager.GetString("ComStackFailure", resourceCulture); }
        }

        public static string FailedRegister
        {
            get { return ResourceManager.GetString("FailedRegister", resourceCulture); }
        }

        public static string NewAutoListOfDdcs
        {
            get { return ResourceManager.GetString("NewAutoListOfDdcs", resourceCulture); }
        }

        public static string NoLicensesAvailable
        {
            get { return ResourceManager.GetString("NoLicensesAvailable", resourceCulture); }
        }

        public static string NoLicensesAvailableTitle
        {
            get { return ResourceManager.GetString("NoLicensesAvailableTitle", resourceCulture); }
        }

        public static string OutOfBoxGraceMessage
        {
            get { return ResourceManager.GetString("OutOfBoxGraceMessage", resourceCulture); }
        }

        public static string PrepareSessionControllerAssumesRegistered
        {
            get { return ResourceManager.GetString("PrepareSessionControllerAssumesRegistered", resourceCulture); }
        }

        public static string PrepareSessionLeaseConnectionMode
        {
            get { return ResourceManager.GetString("PrepareSessionLeaseConnectionMode", resourceCulture); }
        }

        public static string PrepareSessionSessionDoesNotExist
        {
            get { return ResourceManager.GetString("PrepareSessionSessionDoesNotExist", resourceCulture); }
        }

        public static string ProductName
        {
            get { return ResourceManager.GetString("ProductName", resourceCulture); }
        }

        public static string QueryRsAppFailure
        {
            get { return ResourceManager.GetString("QueryRsAppFailure", resourceCulture); }
        }

        public static string TechPreviewHasEnded
        {
            get { return ResourceManager.GetString("TechPreviewHasEnded", resourceCulture); }
        }

        public static string TechPreviewHasEndedTitle
        {
            get { return ResourceManager.GetString("TechPreviewHasEndedTitle", resourceCulture); }
        }

        public static string ValidateAppFailure
        {
            get { return ResourceManager.GetString("ValidateAppFailure", resourceCulture); }
        }

        public static string ValidateConnectionValidateFailure
        {
            get { return ResourceManager.GetString("ValidateConnectionValidateFailure", resourceCulture); }
        }

        public static string WcfFailureOrDdcRejection
        {
            get { return ResourceManager.GetString("WcfFailureOrDdcRejection", resourceCulture); }
        }
    }
}
