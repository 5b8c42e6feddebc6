/*
 * Writes the version repository kept under HKLM\SOFTWARE\Obrotro\Versions. Each product is a
 * subkey whose default value is the product version, whose named values map component names to
 * versions, and whose History subkey holds one subkey per applied change. Each method opens the
 * local machine hive afresh and walks down that path, usually throwing
 * VersionOperationFailedException when a needed key is missing. Calls have to follow the tree:
 * CreateVersionRepository before any write, a product entry before its component entries, and
 * InitHistoryEntry before UpdateHistoryEntry on the same product.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Obrotro.ObrotroRegistryKey;
using System.Globalization;

namespace Obrotro.VersionRepository
{
    public static class VersionRepositoryManage
    {
        /// <summary>
        /// Builds the key chain SOFTWARE\Obrotro\Versions with CreateSubkey at each level below
        /// SOFTWARE, and throws as soon as any level cannot be obtained.
        /// </summary>
        public static void CreateVersionRepository()
        {
             using (IRegistryKey hklm = new Win32Registry().LocalMachine)
             {
                 if (hklm == null)
                     throw new VersionOperationFailedException("CreateVersionRepository: Failed to open HKLM in native hive");

                 // SOFTWARE is opened writable only to check that it is reachable. The Obrotro key
                 // below is created from the hive root, not from this handle.
                 using (IRegistryKey hklmSoftware = hklm.OpenSubkey(@"SOFTWARE", true))
                 {
                     if (hklmSoftware == null)
                         throw new VersionOperationFailedException("CreateVersionRepository: Failed to open HKLM-SOFTWARE Key");
                     
                     using (IRegistryKey hklmObrotro = hklm.CreateSubkey(@"SOFTWARE\Obrotro"))
                     {
                         if (hklmObrotro == null)
                             throw new VersionOperationFailedException("CreateVersionRepository: Failed to open Version Respository Key");
                         // The throw expression turns a null result into an exception. The using
                         // block is empty because the Versions key only has to exist, and its
                         // handle is released at once.
                         using (hklmObrotro.CreateSubkey("Versions") ?? throw new VersionOperationFailedException("CreateVersionRepository: Failed to create the Version Respository Key"))
                         {
                         }
                     }
                 }
             }
        }

        /// <summary>
        /// Returns true when the Versions key was marked for deletion: always when forced,
        /// otherwise only if Versions exists and has no product subkeys. A missing Versions key
        /// without force returns false. A forced call returns true even if SOFTWARE\Obrotro was
        /// absent and nothing was deleted.
        /// </summary>
        public static bool DestroyVersionRepository(bool forceRemovalRegardlessofEmpty)
        {
            bool removeRepository = false;
            using (IRegistryKey hklm = new Win32Registry().LocalMachine)
            {
                if (hklm != null)
                {
                    if (forceRemovalRegardlessofEmpty)
                        removeRepository = true;
                    else
                    {
                        using (IRegistryKey hklmVersionsKey = hklm.OpenSubkey(@"SOFTWARE\Obrotro\Versions"))
                        {
                            if (hklmVersionsKey != null)
                            {
                                string[] products = hklmVersionsKey.GetSubkeyNames();
                                if (products == null || products.Length == 0)
                                    removeRepository = true;
                            }
                        }
                    }

                    if (removeRepository)
                    {
                        // Only Versions is removed, and the SOFTWARE\Obrotro key itself stays.
                        using (IRegistryKey hklmObrotroVirtualCKey = hklm.OpenSubkey(@"SOFTWARE\Obrotro", true))
                        {
                            if (hklmObrotroVirtualCKey != null)
                                hklmObrotroVirtualCKey.DeleteSubkeyTree("Versions");
                        }
                    }
                }
            }
            return removeRepository;
        }

        /// <summary>
        /// Stores the product's version as the default value of its subkey, creating the subkey on
        /// first use. The Versions key must already exist or this throws. An empty productName is
        /// rejected with ArgumentNullException just like null.
        /// </summary>
        public static void AddUpdateProductVersionEntry(string productName, string versionNumber)
        {
            if (string.IsNullOrEmpty(productName)) throw new ArgumentNullException(nameof(productName));
            if (string.IsNullOrEmpty(versionNumber))
                versionNumber = "0.0.0.0"; // If blanked then substitute with empty version number if possible

            using (IRegistryKey hklm = new Win32Registry().LocalMachine)
            {
                if (hklm == null)
                    throw new VersionOperationFailedException("AddUpdateProductVersionEntry: Failed to open HKLM in native hive");

                using (IRegistryKey hklmVersionsKey = hklm.OpenSubkey(@"SOFTWARE\Obrotro\Versions", true))
                {
                    if (hklmVersionsKey == null)
                        throw new VersionOperationFailedException("AddUpdateProductVersionEntry: Failed to open Version Respository Key: " + productName);
                    
                    // CreateSubkey lets this both add a new product and update an existing one, so
                    // two calls with different versions leave only the last.
                    using (IRegistryKey hklmProductKey =
                        hklmVersionsKey.CreateSubkey(productName))
                    {
                        if (hklmProductKey == null)
                            throw new VersionOperationFailedException(
                                "AddUpdateProductVersionEntry: Failed to create product registry key: " + productName);
                        hklmProductKey.SetValue("", versionNumber); // Set/update the 'default' value of the subkey to be that of the product version
                    }
                }
            }
        }

        /// <summary>
        /// Stores one component version as a named value under an existing product key, using the
        /// component name as the value name. A repeated call overwrites it.
        /// </summary>
        public static void AddUpdateComponentVersionEntry(string productName, string componentName, string versionNumber)
        {
            if (string.IsNullOrEmpty(productName)) 
                throw new ArgumentNullException(nameof(productName));
            if (string.IsNullOrEmpty(componentName))
                throw new ArgumentNullException(nameof(componentName));
            if (string.IsNullOrEmpty(versionNumber))
                versionNumber = "0.0.0.0"; // If blanked then substitute with empty version number if possible

            using (IRegistryKey hklm = new Win32Registry().LocalMachine)
            {
                if (hklm == null)
                    throw new VersionOperationFailedException("AddUpdateComponentVersionEntry: Failed to open HKLM in native hive");

                using (IRegistryKey hklmVersionsKey = hklm.OpenSubkey(@"SOFTWARE\Obrotro\Versions", true))
                {
                    if (hklmVersionsKey == null)
                        throw new VersionOperationFailedException("AddUpdateComponentVersionEntry: Failed to open Version Respository Key: " + productName);

                    // Unlike the product method, this only opens the product key, so
                    // AddUpdateProductVersionEntry must have run first or the call throws.
                    using (IRegistryKey hklmProductKey =
                        hklmVersionsKey.OpenSubkey(productName, true))
                    {
                        if (hklmProductKey == null)
                            throw new VersionOperationFailedException("AddUpdateComponentVersionEntry: Product registry key does not exist: " + productName + " for component: " + componentName);
                        hklmProductKey.SetValue(componentName, versionNumber);
                    }
                }
            }
        }

        /// <summary>
        /// Reads ProductName and ProductVersion from an MSI package and records them as a component
        /// of productName, so the package's own product name becomes the value name. A relative
        /// msiFileSpec is resolved against the current directory. The package is closed before the
        /// registry write. An empty ProductName then makes the three-argument overload throw
        /// ArgumentNullException for componentName, and an empty ProductVersion is stored as
        /// 0.0.0.0.
        /// </summary>
        public static void AddUpdateComponentVersionEntry(string productName, string msiFileSpec)
        {
            var msiSupport = new MsiSupport();
            if (!string.IsNullOrEmpty(productName) && !string.IsNullOrEmpty(msiFileSpec))
            {
                // A nonzero status from OpenPackage means the package could not be opened, and
                // that leads to the exception below.
                if (msiSupport.OpenPackage(Path.GetFullPath(msiFileSpec), true) == 0)
                {
                    string componentName = msiSupport.GetPackageProperty("ProductName");
                    string componentVersion = msiSupport.GetPackageProperty("ProductVersion");
                    msiSupport.ClosePackage();
                    AddUpdateComponentVersionEntry(productName, componentName, componentVersion);
                }
                else
                {
                    throw new VersionOperationFailedException("AddUpdateComponentVersionEntry: Could not open the msi at "
                                                              + msiFileSpec +  " for product " + productName);
                }
            }
            else
            {
                // When both arguments are empty, productName is the one reported.
                if (string.IsNullOrEmpty(productName))
                    throw new ArgumentNullException(nameof(productName));

                throw new ArgumentNullException(nameof(msiFileSpec));
            }
        }

        /// <summary>
        /// Deletes a product's subkey together with its component values and History. A repository
        /// without a Versions key is treated as having nothing to remove.
        /// </summary>
        public static void RemoveProductVersionEntry(string productName)
        {
            if (string.IsNullOrEmpty(productName)) throw new ArgumentNullException(nameof(productName));
            using (IRegistryKey hklm = new Win32Registry().LocalMachine)
            {
                if (hklm == null)
                    throw new VersionOperationFailedException("RemoveProductVersionEntry: Failed to open HKLM in native hive");
                using (IRegistryKey hklmVersionsKey = hklm.OpenSubkey(@"SOFTWARE\Obrotro\Versions", true))
                {
                    if (hklmVersionsKey == null) // simply return if the key does not exist
                        return;
                    hklmVersionsKey.DeleteSubkeyTree(productName);
                }
            }
        }

        /// <summary>
        /// Deletes one component value. A missing product key returns quietly, but a missing
        /// Versions key throws, unlike in RemoveProductVersionEntry.
        /// </summary>
        public static void RemoveComponentVersionEntry(string productName, string componentName)
        {
            if (string.IsNullOrEmpty(productName))
                throw new ArgumentNullException(nameof(productName));
            if (string.IsNullOrEmpty(componentName))
                throw new ArgumentNullException(nameof(componentName));

            using (IRegistryKey hklm = new Win32Registry().LocalMachine)
            {
                if (hklm == null)
                    throw new VersionOperationFailedException("RemoveComponentVersionEntry: Failed to open HKLM in native hive");
                using (IRegistryKey hklmVersionsKey = hklm.OpenSubkey(@"SOFTWARE\Obrotro\Versions", true))
                {
                    if (hklmVersionsKey == null)
                        throw new VersionOperationFailedException("RemoveComponentVersionEntry: Failed to open Version Respository Key: " + productName);
                    
                    using (IRegistryKey productKey = hklmVersionsKey.OpenSubkey(productName, true))
                    {
                        if (productKey == null)
                            return; // Implies we are trying to remove a Component Entry when it doesn't exist - simply return
                        productKey.DeleteValue(componentName);
                    }
                }
            }
        }

        /// <summary>
        /// Creates or refreshes the History\historyName subkey of a product, creating the product
        /// and History keys along the way. It marks the entry InProgress so UpdateHistoryEntry can
        /// record the outcome later.
        /// </summary>
        public static void InitHistoryEntry(string productName, string historyName, string historyTitle, DateTime historyDate, string[] description, string commandLine)
        {
            if (string.IsNullOrEmpty(productName)) 
                throw new ArgumentNullException(nameof(productName));
            if (string.IsNullOrEmpty(historyName))
                throw new ArgumentNullException(nameof(historyName));
            if (string.IsNullOrEmpty(historyTitle))
                historyTitle = historyName; // If blank simply copy the internal name

            using (IRegistryKey hklm = new Win32Registry().LocalMachine)
            {
                if (hklm == null)
                    throw new VersionOperationFailedException("InitHistoryEntry: Failed to open HKLM in native hive");

                using (IRegistryKey hklmVersionsKey = hklm.OpenSubkey(@"SOFTWARE\Obrotro\Versions", true))
                {
                    if (hklmVersionsKey == null)
                        throw new VersionOperationFailedException("InitHistoryEntry: Failed to open Version Respository Key: " + productName);
                    
                    using (IRegistryKey hklmProductKey =
                        hklmVersionsKey.CreateSubkey(productName))
                    {
                        if (hklmProductKey == null)
                            throw new VersionOperationFailedException("InitHistoryEntry: Failed to open Product Key: " + productName);
                        using (IRegistryKey hklmProductHistoryKey = hklmProductKey.CreateSubkey("History"))
                        {
                            if (hklmProductHistoryKey == null)
                                throw new VersionOperationFailedException(
                                    "InitHistoryEntry: Failed to open History subkey for product: " + productName);

                            using (IRegistryKey hklmProductSpecificHotfixKey =
                                hklmProductHistoryKey.CreateSubkey(historyName))
                            {
                                if (hklmProductSpecificHotfixKey == null)
                                    throw new VersionOperationFailedException(
                                        "InitHistoryEntry: Failed to create specific hot fix entry: " + historyName);
                                
                                hklmProductSpecificHotfixKey.SetValue("Title", historyTitle);
                                // The date is written with the invariant culture, so the stored
                                // text does not depend on the machine's regional settings. Readers
                                // get it back only as that string.
                                hklmProductSpecificHotfixKey.SetValue("Date", historyDate.ToString(CultureInfo.InvariantCulture));
                                // Description is stored as REG_MULTI_SZ, with one string per array
                                // element.
                                hklmProductSpecificHotfixKey.SetValue("Description", description,
                                    RegistryValueKind.MultiString);
                                hklmProductSpecificHotfixKey.SetValue("Command Line", commandLine);
                                hklmProductSpecificHotfixKey.SetValue("Result", HistoryEntryResults.InProgress.ToString());

                                // Count tracks how often this entry was initialised. If GetValue
                                // hands back an int, including the default 0 when the value is
                                // absent, it is raised by one, so the first call writes 1 and the
                                // next writes 2. A value of any other type makes the as-cast null,
                                // and count restarts at 0.
                                var count = hklmProductSpecificHotfixKey.GetValue("Count", 0) as int?;
                                if (count.HasValue)
                                    count = count + 1;
                                else
                                    count = 0;
                                hklmProductSpecificHotfixKey.SetValue("Count", count, RegistryValueKind.DWord);
                                
                                // The "Pre-existing State" value within the history key contains all the Product and Component versions that pertain to the parent product
                                // prior to the upgrade. Format is ProductName:ProductVersionNumber followed by ComponentName:ComponentVersionNumber (REG_MULTI_SZ)
                                if (hklmProductSpecificHotfixKey.GetValueKind("Pre-existing State") ==
                                    RegistryValueKind.Unknown)
                                {
                                    var preState = new List<String>();
                                    foreach (string value in hklmProductKey.GetValueNames())
                                    {
                                        // The default value is listed under productName, so a
                                        // product at 2.0 with component Core at 1.5 gives entries
                                        // like "productName : 2.0" and "Core : 1.5". Only values
                                        // are read, not subkeys, and a product key created just
                                        // above yields an empty snapshot.
                                        if (string.IsNullOrEmpty(value))
                                            preState.Add(productName + " : " + (String)hklmProductKey.GetValue(value));
                                        else
                                            preState.Add(value + " : " + (String)hklmProductKey.GetValue(value));
                                    }
                                    hklmProductSpecificHotfixKey.SetValue("Pre-existing State", preState.ToArray(), RegistryValueKind.MultiString);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records the outcome of a history entry by overwriting its Result with the enum member's
        /// name. The product and History keys must exist, but the entry subkey is created if
        /// absent, so an unknown historyName gives an entry holding only Result.
        /// </summary>
        public static void UpdateHistoryEntry(string productName, string historyName, HistoryEntryResults historyResults)
        {
            if (string.IsNullOrEmpty(productName)) 
                throw new ArgumentNullException(nameof(productName));
            if (string.IsNullOrEmpty(historyName))
                throw new ArgumentNullException(nameof(historyName));

            using (IRegistryKey hklm = new Win32Registry().LocalMachine)
            {
                if (hklm == null)
                    throw new VersionOperationFailedException("UpdateHistoryEntry: Failed to open HKLM in native hive");

                using (IRegistryKey hklmVersionsKey = hklm.OpenSubkey(@"SOFTWARE\Obrotro\Versions", true))
                {
                    if (hklmVersionsKey == null)
                        throw new VersionOperationFailedException("UpdateHistoryEntry: Failed to open Version Respository Key: " + productName);
                    
                    using (IRegistryKey hklmProductKey =
                        hklmVersionsKey.OpenSubkey(productName, true))
                    {
                        if (hklmProductKey == null)
                            throw new VersionOperationFailedException("UpdateHistoryEntry: Failed to open Product Key: " + productName);
                        using (IRegistryKey hklmProductHistoryKey = hklmProductKey.OpenSubkey("History", true))
                        {
                            if (hklmProductHistoryKey == null)
                                throw new VersionOperationFailedException(
                                    "UpdateHistoryEntry: Failed to open History subkey for product: " + productName);

                            using (IRegistryKey hklmProductSpecificHotfixKey =
                                hklmProductHistoryKey.CreateSubkey(historyName))
                            {
                                if (hklmProductSpecificHotfixKey == null)
                                    throw new VersionOperationFailedException(
                                        "UpdateHistoryEntry: Failed to open specific hot fix entry: " + historyName);
                                hklmProductSpecificHotfixKey.SetValue("Result", historyResults.ToString());
                            }
                        }
                    }
                }
            }
        }

    }

}
