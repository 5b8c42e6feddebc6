using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// List of DDCs and list of Sids 
    /// </summary>
    [Serializable]
    public class ListOfDDcsListIfSids
    {
        /// <summary>
        /// Gets or sets the ListOfDDCs
        /// </summary>
        public List<string> ListOfDDCs { get; set; }

        /// <summary>
        /// Gets or sets the ListOfSids
        /// </summary>
        public List<string> ListOfSids { get; set; }

        /// <summary>
        /// Gets or sets the GroupsOfDDCs
        /// </summary>
        public List<List<string>> GroupsOfDDCs { get; set; }

        /// <summary>
        /// Gets or sets the list of DDCs, or the OU if available.
        /// </summary>
        public string NonAutoListOfDDCsOrOu { get; set; }

        /// <summary>
        /// Gets or sets the method by which DDCs are discovered.
        /// </summary>
        public FarmDiscoveryMethod NonAutoListOfDDCsMethod { get; set; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ListOfDDcsListIfSids"/> class.
        /// </summary>
        /// <param name="groupsOfDDCs">
        /// Groups Of DDCs.
        /// </param>
        /// <param name="listOfSids">
        /// List of Sids
        /// </param>
        /// <param name="nonAutoListOfDDCsOrOu">
        /// The non-auto list of DDCs.
        /// </param>
        /// <param name="nonAutoListOfDDCsMethod">
        /// The non-auto list of DDCs method.
        /// </param>
        public ListOfDDcsListIfSids(
            IList<IList<string>> groupsOfDDCs, 
            IEnumerable<string> listOfSids, 
            string nonAutoListOfDDCsOrOu,
            FarmDiscoveryMethod nonAutoListOfDDCsMethod)
        {
            // conver group of IList to group of list (for serialization)
            this.GroupsOfDDCs = groupsOfDDCs.Select(s => new List<string>(s)).ToList();

            // convert group of IList to one List<string>
            this.ListOfDDCs = new List<string>(groupsOfDDCs.SelectMany(s => s).ToList());

            // convert list of sid to list
            this.ListOfSids = new List<string>(listOfSids);

            // The lists above are fresh copies, so later changes to the caller's collections do
            // not show here. ListOfDDCs is the groups flattened in order with duplicates kept:
            // [[a, b], [c]] gives [a, b, c]. A null groupsOfDDCs or listOfSids throws
            // ArgumentNullException.
            this.NonAutoListOfDDCsOrOu = nonAutoListOfDDCsOrOu;
            this.NonAutoListOfDDCsMethod = nonAutoListOfDDCsMethod;
        }

        /// <summary>
        /// Fills the groups of DDCs from the list of DDCs when no groups are present.
        /// </summary>
        public void UpdateLists()
        {
            // update groups of ddc from list of ddcs for backward compatiblity
            if (this.GroupsOfDDCs == null || !this.GroupsOfDDCs.Any())
            {
                // The single group is the same List instance as ListOfDDCs, so later edits to one
                // appear in the other. It only runs when there are no groups, null or empty.
                this.GroupsOfDDCs = new List<List<string>> {this.ListOfDDCs};
            }
        }
    }
}
