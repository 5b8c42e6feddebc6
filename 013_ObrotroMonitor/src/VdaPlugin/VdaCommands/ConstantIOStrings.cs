/*
 * Gathers shared constants: group policy event IDs and their log source, a CSE batch size, a
 * desktop ready event ID, session registry key and value names, and a cleanup interval.
 */
namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public static class ConstantIOStrings
    {
        public const int GPO_TASK_START_EVENT = 4016;
        public const int GPO_SUCCESS_EVENT = 5016;
        public const int GPO_WARNING_EVENT = 6016;
        public const int GPO_ERROR_EVENT = 7016;
        public const int GPO_PROCESSING_START_EVENT = 4001;
        public const int CSE_BATCHSIZE = 30;
        public const int DESKTOP_READY_EVENT = 1000;
        public const string GPOLOGSOURCE = "Microsoft-Windows-GroupPolicy/Operational";
        /// <summary>
        /// The verbatim string keeps each backslash literal as a registry path separator.
        /// </summary>
        public const string sessionsKeyName = @"Software\Obrotro\ICA\Session";
        public const string CtxSessions = "CtxSessions";
        public const string USERKEY = "UserSid";
        public const string USERNAMEKEY = "UserName";
        public const string DOMAINRKEY = "DomainName";
        /// <summary>
        /// The value counts minutes, so it must be scaled before use as a timer period in
        /// milliseconds.
        /// </summary>
        public const int REMOVE_PREPARED_SESSIONS_INTERVAL_MINS = 10; 
    }
}
