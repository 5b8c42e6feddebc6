/*
 * Plain data holders for the version repository's contents. A Product owns its Component list and
 * its HistoryEntry list. Each HistoryEntry keeps the components recorded as the product's state
 * before that change, and the query side fills these objects from the registry and serializes
 * them.
 */
using System.Collections.Generic;
using Obrotro.ObrotroRegistryKey;

namespace Obrotro.VersionRepository
{
    public class Component
    {
        public string Name { get; set; }
        public string VersionNumber { get; set; }

        public Component()
        {
        }

        public Component(string componentName, string componentVersionNumber)
        {
            Name = componentName;
            VersionNumber = componentVersionNumber;
        }
        /// <summary>
        /// The name is left-aligned in 36 characters, so component Core at 1.0 prints as Core, 32
        /// spaces, then " : 1.0". Longer names are not cut.
        /// </summary>
        public override string ToString()
        {
            return $"{Name,-36} : {VersionNumber}";
        }
    }

    public class HistoryEntry
    {
        public string Title { get; set; }
        public string DateApplied { get; set; }
        public string[] Description { get; set; }
        public string CommandLine { get; set; }
        public HistoryEntryResults HistoryEntryResult { get; set; }
        /// <summary>
        /// Filled through AddProductPreviousState. It starts empty rather than null, so callers can
        /// enumerate it without a check.
        /// </summary>
        public List<Component> ProductPreviousState = new List<Component>();

        public HistoryEntry()
        {
        }

        public HistoryEntry(string title, string dateApplied, string[] description, string commandLine,
            HistoryEntryResults historyEntryResult)
        {
            Title = title;
            DateApplied = dateApplied;
            Description = description;
            CommandLine = commandLine;
            HistoryEntryResult = historyEntryResult;
        }

        public void AddProductPreviousState(string name, string versionNumber)
        {
            ProductPreviousState.Add(new Component(name, versionNumber));
        }
    }

    public class Product
    {
        public string Name { get; set; }
        public string VersionNumber { get; set; }

        /// <summary>
        /// Both lists start empty and grow only by appending, so duplicates are kept and the order
        /// follows the calls.
        /// </summary>
        public List<Component> ComponentList = new List<Component>();

        public List<HistoryEntry> HistoryEntryList = new List<HistoryEntry>();

        public Product()
        {
        }

        public Product(string productName, string productVersionNumber)
        {
            Name = productName;
            VersionNumber = productVersionNumber;
        }

        public void AddComponent(string componentName, string componentVersionNumber)
        {
            ComponentList.Add(new Component(componentName, componentVersionNumber));
        }

        public void AddHistoryEntry(HistoryEntry singleHistoryEntry)
        {
            HistoryEntryList.Add(singleHistoryEntry);
        }
    }
}
