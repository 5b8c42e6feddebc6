/*
 * Outcome states for a history entry, from unknown to rolled back.
 */
namespace Obrotro.VersionRepository
{
    public enum HistoryEntryResults
    {
        Unknown = 0,
        InProgress = 1,
        Success = 2,
        Failed = 3,
        FailedRolledBack = 4,
        RolledBack = 5,
    }
}
