/*
 * Describes one issued command with optional timing and a JSON payload, and derives a single
 * identity string from it.
 */
using System;
using Newtonsoft.Json.Linq;

namespace SmartGBCollector.App
{
    internal sealed class SmartGBCommand
    {
        public string CommandId { get; set; }
        public string CommandSeq { get; set; }
        public string CommandType { get; set; }
        public DateTime? IssuedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public JObject Payload { get; set; }

        /// <summary>
        /// Prefers CommandId, then CommandSeq, else the type plus the round-trip IssuedAt text. For
        /// example, it gives "Sync:" alone when IssuedAt is null.
        /// </summary>
        public string Key
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(CommandId)) return CommandId;
                if (!string.IsNullOrWhiteSpace(CommandSeq)) return CommandSeq;
                return CommandType + ":" + IssuedAt?.ToString("o");
            }
        }
    }
}
