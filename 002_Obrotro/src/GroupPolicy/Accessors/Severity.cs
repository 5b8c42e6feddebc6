namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Critical is 0 and each later member is one higher, ending with Insignificant at 9, so a
    /// lower number means a more severe message. Inserting or reordering members shifts every value
    /// after it, which changes the result of any numeric comparison or stored value. An
    /// uninitialized Severity equals zero and therefore reads as Critical.
    /// </summary>
    enum Severity
    {
        /// <summary>
        /// Indicates an unrecoverable problem in which the agent cannot continue running.
        /// </summary>
        Critical = 0,

        /// <summary>
        /// Indicates a problem whereby the agent was unable to complete an action or perform at normal standards.
        /// </summary>
        Urgent,

        /// <summary>
        /// Indicates a special note whereby the agent was unable to complete an action or perform at normal standards,
        /// but continues normal operation.
        /// </summary>
        Significant,

        /// <summary>
        /// Indicates a problem whereby the agent was unable to perform a minor function and may request user effort
        /// towards resolving. Individual policies and preferences will still be applied.
        /// </summary>
        Important,

        /// <summary>
        /// Similar to <see cref="Important"/> with more detail.
        /// </summary>
        ImportantDetailed,

        /// <summary>
        /// Indicates status, progress, or an otherwise non-critical message.
        /// </summary>
        Informational,
        
        /// <summary>
        /// Similar to <see cref="Informational"/> with more detail.
        /// </summary>
        InformationalDetailed,

        /// <summary>
        /// Notes default behavior or item highly concerning for troubleshooting purposes.
        /// </summary>
        Notable,

        /// <summary>
        /// Similar to <see cref="Notable"/> with more detail.
        /// </summary>
        NotableDetailed,

        /// <summary>
        /// A low-priority, non-critical message.
        /// </summary>
        Insignificant,
    }
}
