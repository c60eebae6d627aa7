/*
 * Holds a decoded primary catalog. Id counters, series shards and event tables are required.
 * Segment fields default to next segment id 1, no segments, zero counts and no used key buckets,
 * which the legacy decode path leaves unchanged.
 */
using System.Collections.Generic;

namespace SelroRo.Storage;

/// <summary>Decoded primary catalog plus optional on-disk segment entries (post-flush).</summary>
internal sealed class TimePrimaryState
{
    public ushort FormatVersion { get; init; } = TimeFormatConstants.PrimaryFormatVersion;

    public required ulong NextSeriesId { get; init; }

    public required List<SeriesShard> SeriesShards { get; init; }

    public required ulong NextEventTableId { get; init; }

    public required List<EventTableShard> EventTables { get; init; }

    public ulong NextSegmentId { get; init; } = 1;

    public List<SegmentCatalogEntry> Segments { get; init; } = [];

    public int RegisteredSeriesCount { get; init; }

    public int KeysPerPage { get; init; }

    public int KeyBucketCount { get; init; }

    public ushort[] UsedKeyBuckets { get; init; } = [];
}
