/*
 * Plain data classes that carry the outcome of one collection pass. CollectionResult holds
 * success, retry and error details, timing and diagnostics, plus a counter snapshot, raw OID
 * values, a list of OID items and print-job records. None of the classes has behaviour. Every
 * collection property starts as an empty instance, so code that fills or serialises a result can
 * add items without null checks.
 */
using System;
using System.Collections.Generic;

namespace SmartGBCollector.App
{
    internal sealed class CollectionResult
    {
        public string DeviceIp { get; set; }
        /// <summary>
        /// Stamped in UTC when the object is created, while the InDate fields of the snapshot and
        /// item classes default to local time, so the two can differ by the machine's UTC offset.
        /// </summary>
        public DateTime CapturedAt { get; set; } = DateTime.UtcNow;
        public bool Success { get; set; }
        public bool Retry { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorStage { get; set; }
        public int ElapsedMs { get; set; }
        public int RowCount { get; set; }
        public Dictionary<string, object> Diagnostics { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Every result carries these fixed kind and format strings unless a caller overwrites
        /// them.
        /// </summary>
        public string CollectionKind { get; set; } = "KonicaMinoltaSnmp";
        public string CollectionFormat { get; set; } = "SmartGB2025-compatible";
        public Dictionary<string, string> RawOids { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, object> Counters { get; set; } = new Dictionary<string, object>();
        /// <summary>
        /// Created eagerly, so MachineCounter is never null on a new result and its counters read 0
        /// until assigned.
        /// </summary>
        public MachineCounterSnapshot MachineCounter { get; set; } = new MachineCounterSnapshot();
        public List<MibIngestItem> MibList { get; set; } = new List<MibIngestItem>();
        public List<VersaWorksJobRecord> VersaWorksJobs { get; set; } = new List<VersaWorksJobRecord>();

        public List<Dictionary<string, object>> LocalRecords { get; set; } = new List<Dictionary<string, object>>();
    }

    internal sealed class MachineCounterSnapshot
    {
        /// <summary>
        /// Status and all counters are plain ints that default to 0, so an unset counter cannot be
        /// told apart from a real zero reading.
        /// </summary>
        public int Status { get; set; }
        public string StatusName { get; set; }
        public string ErrorMessage { get; set; }

        public int PrintTotalCount { get; set; }
        public int LargeTotalCount { get; set; }
        public int TotalBlackCopyCount { get; set; }
        public int TotalBlackPrintCount { get; set; }
        public int TotalColorCopyCount { get; set; }
        public int TotalColorPrintCount { get; set; }
        public int LargeBlackCopyCount { get; set; }
        public int LargeBlackPrintCount { get; set; }
        public int LargeColorCopyCount { get; set; }
        public int LargeColorPrintCount { get; set; }
        public int TotalColorCount { get; set; }
        public int TotalBlackCount { get; set; }
        public int A4Color { get; set; }
        public int A3Color { get; set; }
        public int A4Black { get; set; }
        public int A3Black { get; set; }
        public int Cyan { get; set; }
        public int Magenta { get; set; }
        public int Yellow { get; set; }
        public int Black { get; set; }
        public DateTime InDate { get; set; } = DateTime.Now;
    }

    internal sealed class MibIngestItem
    {
        public string Oid { get; set; }
        public string OidValue { get; set; }
        public string OidDescription { get; set; }
        public DateTime InDate { get; set; } = DateTime.Now;
    }

    internal sealed class VersaWorksJobRecord
    {
        /// <summary>
        /// Nullable so a record can leave these identifiers and the ingest date unset, unlike the
        /// non-nullable print start and end, which default to DateTime.MinValue.
        /// </summary>
        public int? PodId { get; set; }
        public int? MachineId { get; set; }
        public DateTime? LastIngestDate { get; set; }
        public string KpiWorkUnit { get; set; }
        public decimal KpiWorkAmount { get; set; }
        public string JobName { get; set; }
        public DateTime PrintStart { get; set; }
        public DateTime PrintEnd { get; set; }
        /// <summary>
        /// Held as text rather than a number, so the value is kept as given instead of being
        /// parsed.
        /// </summary>
        public string Copies { get; set; }
        public decimal PrintAreaX { get; set; }
        public decimal PrintAreaY { get; set; }
        public decimal PageSizeX { get; set; }
        public decimal PageSizeY { get; set; }
        public decimal PrintAreaM2 { get; set; }
    }
}
