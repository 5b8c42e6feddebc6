using System.Runtime.InteropServices;
using System.Resources;
using System.Text;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Fenvavel.BrokerAgent
{
	/// <summary>
	/// Encapsulates windows OS API calls necessary to locate a product in MSI database.
	/// </summary>
	internal static class MsiNativeMethods
	{
		/// <summary>
		/// INSTALLSTATE_REMOVED and INSTALLSTATE_ADVERTISED share the value 1, so a returned 1
		/// cannot tell them apart, and converting it to text gives only one of the two names.
		/// </summary>
		public enum MsiInstallstate
		{
			/// <summary>
			/// INSTALLSTATE_NOTUSED
			/// </summary>
			/// <remarks>
			/// This action indicates that the product should not be installed or removed, 
			/// such as a feature that is not appropriate for the platform.
			/// </remarks>
			INSTALLSTATE_NOTUSED = -7,

			/// <summary>
			/// INSTALLSTATE_BADCONFIG 
			/// </summary>
			/// <remarks>
			/// Return product information from the advertised state (registry). 
			/// Though the product has been advertised, the configuration data for the product is corrupt. 
			/// Reinstall the product to repair the configuration data.
			/// </remarks>
			INSTALLSTATE_BADCONFIG = -6,

			/// <summary>
			/// INSTALLSTATE_INCOMPLETE
			/// </summary>
			/// <remarks>
			/// Return product information from the advertised state (registry). 
			///	The installation state for this product is undefined. The product has been 
			/// advertised but not installed.
			/// </remarks>
			INSTALLSTATE_INCOMPLETE = -5,

			/// <summary>
			/// INSTALLSTATE_SOURCEABSENT 
			/// </summary>
			/// <remarks>
			/// An invalid source for a source-resolution operation was passed in the szInstalledProductCode parameter. 
			/// For more information, see Determining Product Code, Upgrade Code, and Patch Code. 
			/// </remarks>
			INSTALLSTATE_SOURCEABSENT = -4,

			/// <summary>
			/// INSTALLSTATE_MOREDATA 
			/// </summary>
			/// <remarks>
			/// The buffer is too small to receive the requested data. 
			/// If the lpValueBuf parameter is NULL, the function succeeded but the useful information was not available.
			/// This is not an error condition.
			/// </remarks>
			INSTALLSTATE_MOREDATA = -3,

			/// <summary>
			/// INSTALLSTATE_INVALIDARG 
			/// </summary>
			/// <remarks>
			/// An invalid parameter was passed to the function. 
			/// For information on passing the correct parameter types, see the individual function;
			/// </remarks>
			INSTALLSTATE_INVALIDARG = -2,

			/// <summary>
			/// INSTALLSTATE_UNKNOWN
			/// </summary>
			/// <remarks>
			/// No attempt has been made to determine or cache the installation state of the product.
			/// No product has been advertised with the specified product identifier (product code), 
			/// and no Windows® Installer product has been installed on the system.
			/// </remarks>
			INSTALLSTATE_UNKNOWN = -1,

			/// <summary>
			/// INSTALLSTATE_BROKEN 
			/// </summary>
			/// <remarks>
			/// Return product information from the advertised state (registry). 
			/// A component is missing or an installation command failed.
			/// The installation state could not be determined.
			/// </remarks>
			INSTALLSTATE_BROKEN = 0,

			/// <summary>
			/// INSTALLSTATE_REMOVED
			/// </summary>
			INSTALLSTATE_REMOVED = 1,

			/// <summary>
			/// INSTALLSTATE_ADVERTISED
			/// </summary>
			/// <remarks>
			/// Return product information from the advertised state (registry). 
			/// The product is advertised but not installed in the current user context. 
			/// (You should not expect this state to be common in user installations.)
			/// </remarks>
			INSTALLSTATE_ADVERTISED = 1,

			/// <summary>
			/// INSTALLSTATE_ABSENT 
			/// </summary>
			/// <remarks>
			/// Return product information from the advertised state (registry). 
			/// The product is advertised or installed for a different user (The product may have been installed for a different user.)
			/// </remarks>
			INSTALLSTATE_ABSENT = 2,

			/// <summary>
			/// INSTALLSTATE_LOCAL
			/// </summary>
			/// <remarks>
			/// Return product information from the advertised state (registry). 
			/// Product is installed locally. 
			/// None of the product features are set to run from the network.
			/// </remarks>
			INSTALLSTATE_LOCAL = 3,

			/// <summary>
			/// INSTALLSTATE_SOURCE 
			/// </summary>
			/// <remarks>
			/// Return product information from the advertised state (registry). 
			/// Product is installed for the current user. Some or all of the features are run from the network. 
			/// </remarks>
			INSTALLSTATE_SOURCE = 4,

			/// <summary>
			/// INSTALLSTATE_DEFAULT
			/// </summary>
			/// <remarks>
			/// Return product information from the advertised state (registry). 
			/// Product is installed for the current user. None of the features are available to be run from the network. 
			/// </remarks>
			INSTALLSTATE_DEFAULT = 5
		}

		/// <summary>
		/// The MsiLocateComponent function returns the installed state of a component.
		/// Use this function if you need the installed state of a component without the need for MSI to ascertain that the component is installed properly.
		/// MsiLocateComponent retrieves only those components whose InstallMode attribute is set to 1 (msidbComponentAttributesLocalOnly)
		/// or 2 (msidbComponentAttributesSourceOnly). Use the MsiGetComponentPath function for those components with the
		/// InstallMode attribute set to 0 (msidbComponentAttributesShared).
		/// </summary>
		/// <param name="component">set to the GUID specifying the component for which the installed state is being determined. </param>
		/// <param name="path">set to a buffer, presized by the sizePath parameter, that receives the full path to the component specified by the component parameter. </param>
		/// <param name="pathSize">set to the size of the buffer pointed to by the path parameter. </param>
		/// <returns>Returns the installed state of the component</returns>
		[DllImport("msi.dll", EntryPoint="MsiLocateComponent", CharSet=CharSet.Unicode)]
		internal static extern MsiInstallstate MsiLocateComponent(
			string component,
			StringBuilder path,
			ref int pathSize
			);
	}
}
