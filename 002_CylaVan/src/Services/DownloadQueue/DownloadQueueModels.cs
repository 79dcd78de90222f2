/*
 * Plain mutable data holders for a download queue snapshot: a result bundles queue items with
 * per-source statuses.
 */
using System.Collections.Generic;

namespace CylaVan.Services.DownloadQueue
{
    public sealed class DownloadQueueItem
    {
        public string Source { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Name { get; set; } = "";
        public double Progress { get; set; }
        public string State { get; set; } = "";
        /// <summary>
        /// These nullable fields stay null until assigned, unlike the string fields, which start
        /// empty.
        /// </summary>
        public long? SizeBytes { get; set; }
        public long? SpeedBytesPerSec { get; set; }
        public long? EtaSeconds { get; set; }
        public int? Seeds { get; set; }
        public int? SeedsTotal { get; set; }
        public int? Peers { get; set; }
        public int? PeersTotal { get; set; }
        public double? Ratio { get; set; }
    }

    public sealed class DownloadQueueSource
    {
        public string Name { get; set; } = "";
        public bool Ok { get; set; }
        /// <summary>
        /// Error starts null.
        /// </summary>
        public string? Error { get; set; }
    }

    public sealed class DownloadQueueResult
    {
        /// <summary>
        /// Both lists start empty rather than null, so callers can add to or enumerate them right
        /// after construction.
        /// </summary>
        public List<DownloadQueueItem> Items { get; set; } = new();
        public List<DownloadQueueSource> Sources { get; set; } = new();
    }
}
