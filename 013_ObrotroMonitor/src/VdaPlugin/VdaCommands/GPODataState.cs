namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    /// <summary>
    /// The numbers follow declaration order, so Exception is 0 and is the default of an unset
    /// field.
    /// </summary>
    public enum GPODataState
    {
        /// <summary>
        /// state to represent an unknown state plausible by an exception in the VdaOutputProvider layer.
        /// </summary>
        Exception,
        /// <summary>
        /// state where got the data but no matching records are found.
        /// </summary>
        NoRecords,
        /// <summary>
        /// state where we got the matching event records.
        /// </summary>
        Present
    }
}
