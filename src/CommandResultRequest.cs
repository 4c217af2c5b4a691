/*
 * Holds one command's outcome report: collector, site and command identity, status, messages, and
 * start and end times as plain strings.
 */
namespace SmartGBCollector.App
{
    internal sealed class CommandResultRequest
    {
        /// <summary>
        /// Preset to Constants.AppId unless overwritten.
        /// </summary>
        public string AppId { get; set; } = Constants.AppId;
        public string CollectorId { get; set; }
        public string SiteCode { get; set; }
        public string CommandId { get; set; }
        public string CommandSeq { get; set; }
        public string CommandType { get; set; }
        public string Status { get; set; }
        public string StartedAt { get; set; }
        public string CompletedAt { get; set; }
        public string Message { get; set; }
        public string ErrorMessage { get; set; }
    }
}
