/*
 * Notification type strings for legacy Cbp V1. The FTA query value is FTAQuery, and the test value
 * is lowercase.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public static class LegacyCbpV1NotificationTypes
    {
        public const string GenericWorkerQuery = "GenericWorkerQuery";

        public const string UserOnlyQuery = "UserOnlyQuery";

        public const string FtaQueryId = "FTAQuery";

        public const string TestQuery = "test";
    }
}
