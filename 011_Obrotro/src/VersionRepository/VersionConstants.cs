namespace Obrotro.VersionRepository
{
    /// <summary>
    /// Names of the keys and values used by the version store.
    /// </summary>
    public static class VersionConstants
    {
        public const string SoftwareRoot = @"SOFTWARE";
        public const string ObrotroRoot = SoftwareRoot + @"\Obrotro";
        /// <summary>
        /// C# resolves const references regardless of their order, so VersionRepositoryKey may be
        /// declared after this line. The result is ObrotroRoot followed by a backslash and
        /// "Versions".
        /// </summary>
        public const string VersionRepositoryRoot = ObrotroRoot + @"\" + VersionRepositoryKey;
        public const string VersionRepositoryKey = "Versions";
        public const string HistorySubKey = "History";
        public const string HistoryTitle = "Title";
        public const string HistoryDate = "Date";
        public const string HistoryDescription = "Description";
        public const string HistoryCommandLine = "Command Line";
        public const string HistoryResult = "Result";
        public const string HistoryPreExistState = "Pre-existing State";
        /// <summary>
        /// The name of the value that holds the number of history entries.
        /// </summary>
        public const string HistoryCount = "Count";        
    }
}
