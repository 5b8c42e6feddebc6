/*
 * Reads the version repository back out of HKLM\SOFTWARE\Obrotro\Versions into Product, Component
 * and HistoryEntry objects and renders them as text lines or DataContract XML. The per-product
 * EnumerateVersionRepository(string) does the registry walk, with ReportSingleHistoryEntry
 * decoding each History subkey. The parameterless overload runs it for every product subkey, and
 * the tracing, serializing and parsing methods build on those results. Missing keys lead to empty
 * or null results rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Xml;
using Obrotro.ObrotroRegistryKey;

namespace Obrotro.VersionRepository
{
    public static class VersionRepositoryQuery
    {
        /// <summary>
        /// Formats every product for a trace log: the name, each component indented two spaces, a
        /// History heading, then for each entry a title-and-date line followed by its pre-change
        /// states joined with "  /  ". A product without history gets a single None line. The
        /// product's own version is not printed, and an entry with no parsed states yields a line
        /// of spaces only.
        /// </summary>
        public static IList<string> EnumerateVersionRepositoryForTracing()
        {
            var documentLines = new List<string>();
            List<Product> versionInfo = EnumerateVersionRepository();
            if (versionInfo != null && versionInfo.Count > 0)
            {
                foreach (Product thisProduct in versionInfo)
                {
                    documentLines.Add(thisProduct.Name);

                    documentLines.AddRange(thisProduct.ComponentList.Select(thisComponent => "  " + thisComponent.ToString()));

                    documentLines.Add("   History:");

                    if (thisProduct.HistoryEntryList.Count > 0)
                    {
                        foreach (HistoryEntry singleHistoryEntry in thisProduct.HistoryEntryList)
                        {
                            documentLines.Add("      " + singleHistoryEntry.Title + " applied on " +
                                             singleHistoryEntry.DateApplied);

                            string singleHistoryEntryResults = string.Empty;
                            foreach (Component previousState in singleHistoryEntry.ProductPreviousState)
                            {
                                if (string.IsNullOrEmpty(singleHistoryEntryResults))
                                {
                                    singleHistoryEntryResults = previousState.ToString();
                                }
                                else
                                {
                                    singleHistoryEntryResults += "  /  " + previousState;
                                }
                            }
                            documentLines.Add("         " + singleHistoryEntryResults);
                        }
                    }
                    else
                    {
                        documentLines.Add("             None");
                    }
                }
            }
            return documentLines;
        }

        /// <summary>
        /// Out-parameter form of the overload below, giving the same string.
        /// </summary>
        public static void EnumerateVersionRepository(ReturnType returnDocumentType, out string productVersionInfo)
        {
            productVersionInfo = EnumerateVersionRepository(returnDocumentType);
        }

        /// <summary>
        /// The parameterless overload never returns null, so this always yields XML. That includes
        /// an empty list when nothing is stored.
        /// </summary>
        public static string EnumerateVersionRepository(ReturnType returnDocumentType)
        {
            string productVersionInfo = null;
            List<Product> versionInfo = EnumerateVersionRepository();
            if (versionInfo != null)
            {
                productVersionInfo = Serialize(versionInfo);
            }
            return productVersionInfo;
        }

        /// <summary>
        /// Returns null when the product is missing or its name is empty. Otherwise the XML wraps
        /// the single product in a list, so it has the same shape as the full listing.
        /// </summary>
        public static string EnumerateVersionRepository(string productName, ReturnType returnDocumentType)
        {
            string productVersionInfo = null;
            var returnedProductList = new List<Product>();
            Product returnedProduct = EnumerateVersionRepository(productName);
            if (returnedProduct != null)
            {
                returnedProductList.Add(returnedProduct);
                productVersionInfo = Serialize(returnedProductList);
            }
            return productVersionInfo;
        }

        /// <summary>
        /// Parses XML text into products through Deserialize, with the list interface as the root
        /// type.
        /// </summary>
        public static IList<Product> ProductXmlInfoToClass(string versionXmlString)
        {
            return Deserialize<IList<Product>>(versionXmlString);
        }

        /// <summary>
        /// Builds a Product for every product subkey through the per-product overload and drops the
        /// nulls it returns. A missing hive or Versions key gives an empty list, never null.
        /// </summary>
        public static List<Product> EnumerateVersionRepository()
        {
            List<Product> versionInfo = new List<Product>();
            using (IRegistryKey hklm = new Win32Registry().LocalMachine)
            {
                if (hklm == null) return versionInfo;
                using (IRegistryKey hklmVersionsKey = hklm.OpenSubkey(@"SOFTWARE\Obrotro\Versions"))
                {
                    if (hklmVersionsKey == null) return versionInfo;
                    string[] products = hklmVersionsKey.GetSubkeyNames();
                    if (products == null || products.Length == 0) return versionInfo;
                    versionInfo.AddRange(products.Select(EnumerateVersionRepository).Where(thisProduct => thisProduct != null));
                }
            }

            return versionInfo;
        }

        /// <summary>
        /// Builds one Product from its registry key: the default value supplies Name and
        /// VersionNumber, every other value becomes a Component, and each History subkey becomes a
        /// HistoryEntry. Returns null for an empty name or a missing key. Any exception is caught
        /// and whatever was built so far is returned, so a failure partway yields a partly filled
        /// Product instead of null.
        /// </summary>
        public static Product EnumerateVersionRepository(string productName)
        {
            Product versionInfo = null;
            try
            {
                if (!string.IsNullOrEmpty(productName))
                {
                    using (IRegistryKey hklm = new Win32Registry().LocalMachine)
                    {
                        if (hklm != null)
                        {
                            using (IRegistryKey hklmVersionsKey = hklm.OpenSubkey(@"SOFTWARE\Obrotro\Versions"))
                            {
                                if (hklmVersionsKey != null)
                                {
                                    using (IRegistryKey thisProductKey = hklmVersionsKey.OpenSubkey(productName))
                                    {
                                        if (thisProductKey != null)
                                        {
                                            versionInfo = new Product();

                                            foreach (string value in thisProductKey.GetValueNames())
                                            {
                                                //The "Default" of each key is presumed to be the VersionNumber of the Product as a whole. 
                                                //If scanning through the Product specific keys, the default of which is that of the product.
                                                if (string.IsNullOrEmpty(value))
                                                {
                                                    // Name is set only here, so a product key without a
                                                    // default value comes back with a null Name even
                                                    // though the key exists.
                                                    versionInfo.Name = productName;
                                                    versionInfo.VersionNumber = (String) thisProductKey.GetValue(value);
                                                }
                                                else
                                                {
                                                    versionInfo.AddComponent(value, (String) thisProductKey.GetValue(value));
                                                }
                                            }

                                            using (IRegistryKey versionHistoryKey = thisProductKey.OpenSubkey("History"))
                                            {
                                                if (versionHistoryKey != null)
                                                {
                                                    string[] historyEntries = versionHistoryKey.GetSubkeyNames();
                                                    if (historyEntries != null && historyEntries.Length > 0)
                                                    {
                                                        foreach (string thisEntry in historyEntries)  // Loop through and report each history entry of the product
                                                        {
                                                            HistoryEntry historyEntry = ReportSingleHistoryEntry(thisEntry, versionHistoryKey);
                                                            if (historyEntry != null)
                                                            {
                                                                versionInfo.AddHistoryEntry(historyEntry);
                                                            }
                                                        }
                                                    } 
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch
            {
                return versionInfo;
            }
            return versionInfo;
       }

        /// <summary>
        /// Writes obj with DataContractSerializer into an in-memory UTF-16 XML stream, then rewinds
        /// to position 0 and reads it back with the same encoding to return the text. The Flush
        /// makes sure the buffered XML has reached the stream before it is read.
        /// </summary>
        public static string Serialize<T>(T obj)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (var memoryStream = new MemoryStream())
            using (var writer = new XmlTextWriter(memoryStream, Encoding.Unicode))
            {
                serializer.WriteObject(writer, obj);
                writer.Flush();
                memoryStream.Position = 0;
                using (TextReader streamReader = new StreamReader(memoryStream, Encoding.Unicode))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Reverses Serialize. Malformed XML, or a root element that does not match T's data
        /// contract, makes ReadObject throw, and the cast throws if the object is not a T.
        /// </summary>
        public static T Deserialize<T>(string xml)
        {
            var ser = new DataContractSerializer(typeof(T));
            // The string is turned into bytes as UTF-8 before parsing, so every character is kept.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(xml))) 
            {
                var obj = ser.ReadObject(ms);
                return (T)obj;
            }
        }

        /// <summary>
        /// Decodes one History subkey into a HistoryEntry, or returns null when the name is empty
        /// or the parent key is null. Title is the subkey name passed in. Date, Description and
        /// Command Line are cast straight from the stored values. Result must hold the name of a
        /// HistoryEntryResults member or Enum.Parse throws, and the per-product caller catches
        /// that.
        /// </summary>
        internal static HistoryEntry ReportSingleHistoryEntry(string historyName, IRegistryKey historyRegistryKey)
        {
            HistoryEntry historyEntry = null;
            if (!string.IsNullOrEmpty(historyName) && historyRegistryKey != null)
            {
                historyEntry = new HistoryEntry(){Title = historyName};
                using (IRegistryKey entryHistoryKey = historyRegistryKey.OpenSubkey(historyName))
                {
                    historyEntry.DateApplied = (String)entryHistoryKey.GetValue("Date");
                    historyEntry.Description = (String[])entryHistoryKey.GetValue("Description");
                    historyEntry.CommandLine = (String)entryHistoryKey.GetValue("Command Line");
                    historyEntry.HistoryEntryResult = (HistoryEntryResults)Enum.Parse(typeof(HistoryEntryResults), (String)entryHistoryKey.GetValue("Result"));
                    //"Pre-existing State" contains a multi string entry with Product or Component names followed by colon and version numbers, such as
                    //  Product Version : 8.3.3.170
                    //  Component<Name> : 8.2.0.394
                    //To be finally displayed as
                    //PRODUCTPRESTATE : VALUE
                    //PRODUCTPRESTATE : VALUE
                    string[] productPreviousStates = (String[]) entryHistoryKey.GetValue("Pre-existing State");
                    if (productPreviousStates != null && productPreviousStates.Length > 0)
                    {
                        foreach (string productPreviousState in productPreviousStates)
                        {
                            // Splitting on ':' keeps the spaces around it, so "Core : 1.5" gives
                            // the name "Core " and the version " 1.5". An entry with no colon or
                            // with more than one is skipped.
                            string[] individualPreviousProductState = productPreviousState.Split(':');
                            if (individualPreviousProductState != null && individualPreviousProductState.Length == 2)   // Should just be COMPONENTNAME : VERSION
                            {
                                historyEntry.AddProductPreviousState(individualPreviousProductState[0], individualPreviousProductState[1]);
                            }
                        }
                    }
                }
            }
            return historyEntry;
        }

        /// <summary>
        /// Returns only the product's default value. It gives an empty string when the name is
        /// empty, or when the Versions key, the product key or its default value is missing.
        /// </summary>
        public static string QueryProductVersionNumber(string productName)
        {
            string productVersion = String.Empty;
            if (!String.IsNullOrEmpty(productName))
            {
                using (IRegistryKey hklm = new Win32Registry().LocalMachine)
                {
                    if (hklm != null)
                    {
                        using (IRegistryKey hklmVersionsKey = hklm.OpenSubkey(@"SOFTWARE\Obrotro\Versions"))
                        {
                            if (hklmVersionsKey != null)
                            {
                                using (IRegistryKey productKey = hklmVersionsKey.OpenSubkey(productName))
                                {
                                    if (productKey != null)
                                    {
                                        foreach (string value in productKey.GetValueNames())
                                        {
                                            // This ensures we only set the VersionNumber value once with the expectation that
                                            // the registry values are always written in the same order.
                                            if (string.IsNullOrEmpty(value))
                                            {
                                                productVersion = (String)productKey.GetValue(value);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return productVersion;
        }

    }
}
