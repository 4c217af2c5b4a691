/*
 * Five string constants that serve as command type identifiers, each valued as the upper-case,
 * underscored form of its name.
 */
namespace SmartGBCollector.App
{
    internal static class CommandTypes
    {
        public const string CollectNow = "COLLECT_NOW";
        public const string UpdateNow = "UPDATE_NOW";
        public const string RefreshStatus = "REFRESH_STATUS";
        public const string SendHeartbeat = "SEND_HEARTBEAT";
        public const string UploadReplay = "UPLOAD_REPLAY";
    }
}
