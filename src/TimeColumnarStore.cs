/*
 * Stores metric samples and wide event rows in two tiers. Rows first live in the LiveTimeEngine's
 * active partitions. Once their estimated size exceeds the byte budget, or their time span reaches
 * the window, they are sealed into segment files listed in the in-memory catalog `_segments`.
 * Sealing writes and flushes the segment and its granules, then publishes the catalog together
 * with the series key directory, and only then rewrites the WAL without the sealed frames, so an
 * interrupted seal leaves rows either replayable or catalogued. Queries merge active rows with
 * sealed rows read through CRC-checked leases from SegmentByteTracker and SegmentTier. Deletes,
 * retention and WAL replay rewrite or remove the affected segments and republish the catalog.
 */
using System.Buffers.Binary;
using SelroRo.Model;
using LorrovexWire.Hashing;
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

/// <summary>
/// Keeps active metric samples and event rows in memory and seals them into catalogued segment files.
/// </summary>
internal sealed class TimeColumnarStore
{
    /// <summary>
    /// Segment kind tags kept in each catalog entry; metric segments always use scope 0 and hold
    /// every series, while event segments use the event table id as their scope.
    /// </summary>
    private const byte MetricSegmentKind = TimeSegmentLimits.MetricKind;
    private const byte EventSegmentKind = TimeSegmentLimits.EventKind;

    /// <summary>
    /// File port used for every read, write and delete of the catalog, WAL, segments and backups.
    /// </summary>
    private readonly IFileAccessPort _files;
    private readonly string _primaryPath;
    private readonly string _walPath;
    private readonly int _budgetBytes;
    private readonly long _windowNanos;
    /// <summary>
    /// Durability flush applied to a path after it is written; it defaults to
    /// TimeDurableIo.TryFlushDataDurable when no flush is supplied.
    /// </summary>
    private readonly Func<string, Result> _flush;
    private readonly SeriesKeyDirectory _keys;
    private readonly SegmentTier _tier;
    /// <summary>
    /// Set to true only once a catalog that records the latest sealed or rewritten segment has been
    /// written and flushed, or while publication is held back. Sealing code reads it afterwards to
    /// decide whether the active rows may be cleared, because the catalog has become their only
    /// owner.
    /// </summary>
    private bool _directoryDurable;
    /// <summary>
    /// Becomes true as soon as a rewritten segment file has been written or deleted. Relocation
    /// uses it to decide whether a row taken out of the engine must be put back after a failed
    /// rewrite.
    /// </summary>
    private bool _segmentFileDurable;
    /// <summary>
    /// Leases segment bytes for reads and rewrites and tracks how many bytes are held, which feeds
    /// ResidentPayloadBytes.
    /// </summary>
    private readonly SegmentByteTracker _bodies = new();
    /// <summary>
    /// While true, the next WAL rewrite drops every Append and AppendBatch frame. It is raised by
    /// WriteMetricSegment and cleared after publication or on a failed flush.
    /// </summary>
    private bool _dropMetricFrames;
    /// <summary>
    /// Id of the event table whose AppendEvent and AppendEventBatch frames the next WAL rewrite
    /// drops; 0 means none.
    /// </summary>
    private ulong _dropEventTable;
    /// <summary>
    /// In-memory catalog of sealed segments, in the order they were loaded or added; searches such
    /// as FindCovering return the first match in this order.
    /// </summary>
    private readonly List<SegmentCatalogEntry> _segments = [];
    /// <summary>
    /// Next segment id to hand out. It is advanced before the file is written, so a failed seal
    /// still uses up its id.
    /// </summary>
    private ulong _nextSegmentId = 1;
    /// <summary>
    /// While true, PublishSealedFrames neither writes the catalog nor rewrites the WAL, and sealed
    /// samples are not followed by evicting empty series.
    /// </summary>
    private bool _holdCatalog;
    /// <summary>
    /// Highest retention cutoff applied so far, or null when none has been applied.
    /// </summary>
    private long? _retentionCutoff;
    /// <summary>
    /// Format version of the catalog last loaded or published; it changes to the locator format
    /// once any segment carries a locator.
    /// </summary>
    public ushort PrimaryFormatVersion { get; private set; } = TimeFormatConstants.PrimaryFormatVersion;

    /// <summary>
    /// Defaults: a budget or window of zero or less falls back to the TimeSegmentLimits values. The
    /// tier is given PublishCatalog as a callback, so tier operations can republish the catalog.
    /// </summary>
    public TimeColumnarStore(
        IFileAccessPort files,
        string primaryPath,
        string walPath,
        LiveTimeEngine engine,
        int budgetBytes,
        long windowNanos,
        Func<string, Result>? flush = null,
        int cacheBudgetBytes = 0,
        ITimeSegmentStore? objectStore = null,
        long hotWindowNanos = 0,
        Func<long>? tierClock = null)
    {
        _files = files;
        _primaryPath = primaryPath;
        _walPath = walPath;
        Engine = engine;
        // The same flush delegate is shared with the key directory, so both use one durability
        // policy.
        _flush = flush ?? TimeDurableIo.TryFlushDataDurable;
        _keys = new SeriesKeyDirectory(files, primaryPath, _flush, cacheBudgetBytes);
        _budgetBytes = budgetBytes > 0 ? budgetBytes : TimeSegmentLimits.ActivePartitionBudgetBytes;
        _windowNanos = windowNanos > 0 ? windowNanos : TimeSegmentLimits.ActivePartitionWindowNanos;
        _tier = new SegmentTier(files, primaryPath, objectStore, hotWindowNanos, tierClock, PublishCatalog);
    }

    public LiveTimeEngine Engine { get; }
    public bool Replaying { get; set; }
    public int ResidentSealedSampleCount => 0;
    public int ResidentSealedEventCount => 0;
    /// <summary>
    /// Each call encodes the full catalog just to measure its length, then adds key cache, active
    /// partition, leased segment and tier bytes.
    /// </summary>
    public long ResidentPayloadBytes => TimeCatalogV4Codec.Encode(CatalogState()).LongLength
        + _keys.CachedBytes + _keys.KnownCrcBytes + Engine.ActivePartitionBytes + _bodies.Bytes + _tier.ResidentBytes;
    /// <summary>
    /// The returned lease keeps the segment file's bytes counted in `_bodies` until the caller
    /// disposes it.
    /// </summary>
    internal IDisposable PinSegmentFile(string fileName) => _bodies.Read(_files, TimeSegmentPaths.File(_primaryPath, fileName));
    /// <summary>
    /// Totals come from catalog row counts, so no segment file is opened; for example, two metric
    /// segments of 500 and 300 rows give 800.
    /// </summary>
    public long SealedSampleCount => _segments.Where(s => s.Kind == MetricSegmentKind).Sum(s => (long)s.RowCount);
    public long SealedEventCount => _segments.Where(s => s.Kind == EventSegmentKind).Sum(s => (long)s.RowCount);
    /// <summary>
    /// Takes the larger of the durable key count and the engine's issued ids; NextSeriesId 11 with
    /// 7 durable keys reports 10.
    /// </summary>
    public long RegisteredSeriesCount => Math.Max(_keys.DurableCount, (long)Engine.NextSeriesId - 1);

    /// <summary>
    /// Seals metric and event rows that exceed the budget or window while catalog publication is held back.
    /// </summary>
    public Result UnloadV3Body()
    {
        _holdCatalog = true;
        try
        {
            // A metric seal failure stops the method before events are sealed.
            Result metrics = SealMetricsIfNeeded(); if (metrics.IsError(out IError? me)) return Result.Error(me);
            return SealEventsIfNeeded();
        }
        finally { _holdCatalog = false; }
    }

    /// <summary>
    /// Replaces the whole catalog view: the segment list, the next segment id and the format
    /// version, then rebinds the key directory to the same state.
    /// </summary>
    public void LoadCatalog(TimePrimaryState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        PrimaryFormatVersion = state.FormatVersion;
        _nextSegmentId = state.NextSegmentId;
        _segments.Clear();
        _segments.AddRange(state.Segments);
        _keys.Bind(state);
    }

    /// <summary>
    /// Replays one WAL frame. The series must be resident before the engine applies the frame. The
    /// Relocate step then moves any rows whose timestamps fall inside an already sealed segment
    /// into that segment, or rewrites segments for deletes and retention. Ops outside the switch
    /// succeed after the engine step alone.
    /// </summary>
    public Result ApplyFrame(TimeWalOp op, byte[] payload)
    {
        Result known = MaterializeKnownSeries(op, payload);
        if (known.IsError(out IError? kerr)) return Result.Error(kerr);
        Result applied = Engine.ApplyWalFrame(op, payload);
        if (applied.IsError(out IError? aerr)) return Result.Error(aerr);
        return op switch
        {
            TimeWalOp.Append => RelocateAppend(payload), TimeWalOp.AppendBatch => RelocateAppendBatch(payload),
            TimeWalOp.AppendEvent => RelocateAppendEvent(payload), TimeWalOp.AppendEventBatch => RelocateAppendEventBatch(payload),
            TimeWalOp.DeleteRange => RelocateDelete(payload), TimeWalOp.Retention => RelocateRetention(payload), _ => Result.Success()
        };
    }

    /// <summary>
    /// Loads a durable series into the engine if it is not already resident. `created` is true only
    /// when this call registered it, which lets the caller release it again afterwards. A key
    /// directory that returns no key gives a NotFound error.
    /// </summary>
    public Result EnsureSeries(SeriesId id, out bool created)
    {
        created = false;
        if (Engine.ContainsSeries(id)) return Result.Success();
        Result<SeriesKey?> encoded = _keys.TryRead(id);
        if (!encoded.IsSuccess(out SeriesKey? key, out IError? e)) return Result.Error(e);
        if (key is null) return Result.Error(TimeErrors.NotFound($"Series {id} not found."));
        created = true;
        return Engine.ApplyRegister(id, key);
    }

    public void ReleaseSeries(SeriesId id, bool created)
    {
        // Evicts only series this caller loaded and whose id lies within the durable key range,
        // and only when they hold no samples, so new, unpersisted series stay resident.
        if (created && id.Value <= (ulong)_keys.DurableCount) Engine.EvictIfEmpty(id);
    }

    public Result<SeriesId?> FindSeries(SeriesKey key)
    {
        // Resident series are checked first; the key directory is read only on a miss and may
        // return null when the key is unknown.
        if (Engine.TryGetSeriesId(key, out SeriesId resident)) return Result.Success<SeriesId?>(resident);
        return _keys.TryFind(key);
    }

    /// <summary>
    /// Order matters: the sample enters the engine first. RelocateSample then moves it into a
    /// sealed segment if its timestamp is covered, and only after that is a seal considered. A
    /// series missing from the key directory is not an error here; the engine append decides.
    /// </summary>
    public Result IngestSample(SeriesId id, long timestampUnixNanos, double value)
    {
        Result prepared = PrepareResident(id, out _);
        if (prepared.IsError(out IError? pe)) return Result.Error(pe);
        Result active = Engine.TryAppend(id, timestampUnixNanos, value);
        if (active.IsError(out IError? ae)) return Result.Error(ae);
        Result placed = RelocateSample(id, timestampUnixNanos, value);
        if (placed.IsError(out IError? re)) return Result.Error(re);
        return SealMetricsIfNeeded();
    }

    public Result IngestEvent(EventTableId tableId, ulong eventId, long timestampUnixNanos)
    {
        // Does not add the event to the engine itself. Relocation only moves an event the engine
        // table already holds when its timestamp falls inside a sealed event segment of that
        // table.
        Result placed = RelocateEvent(tableId, eventId, timestampUnixNanos);
        if (placed.IsError(out IError? e)) return Result.Error(e);
        return SealEventsIfNeeded();
    }

    /// <summary>
    /// Each query below loads a non-resident durable series for the call and releases it afterwards
    /// through WithSeries.
    /// </summary>
    public Result<IReadOnlyList<SamplePoint>> QueryRange(SeriesId id, long fromInclusive, long toExclusive, int limit)
        => WithSeries(id, () => QueryRangeResident(id, fromInclusive, toExclusive, limit));

    public Result<IReadOnlyList<SamplePoint>> QueryValueRange(SeriesId id, double minInclusive, double maxExclusive, int limit)
        => WithSeries(id, () => QueryValueResident(id, minInclusive, maxExclusive, limit));

    public Result<SamplePoint?> Last(SeriesId id) => WithSeries(id, () => LastResident(id));

    public Result<int> DeleteRange(SeriesId id, long fromInclusive, long toExclusive)
        => WithSeries(id, () => DeleteRangeResident(id, fromInclusive, toExclusive));

    public Result<CardinalitySnapshot> CaptureCardinality(int topN)
    {
        // A topN of zero or less falls back to the ten largest metrics.
        int n = topN <= 0 ? 10 : topN;
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        // Resident series are counted from the engine and non-resident durable series from the key
        // directory, so each series is counted once.
        foreach (SeriesShard shard in Engine.SnapshotShards()) AddCount(counts, shard.Key.MetricName);
        Result folded = FoldDirectory(counts);
        if (folded.IsError(out IError? error)) return Result.Error<CardinalitySnapshot>(error);
        // Ordered by series count, largest first, with ties broken by ordinal metric name; for
        // example, cpu:5, disk:5, mem:2 with topN 2 gives cpu then disk.
        List<MetricCardinality> top = counts.Select(static pair => new MetricCardinality(pair.Key, pair.Value))
            .OrderByDescending(static metric => metric.SeriesCount).ThenBy(static metric => metric.MetricName, StringComparer.Ordinal)
            .Take(n).ToList();
        return Result.Success(new CardinalitySnapshot(RegisteredSeriesCount, Engine.TotalSampleCount, top));
    }

    public Result<IReadOnlyList<SeriesCatalogEntry>> ListSeries(int limit)
    {
        List<SeriesCatalogEntry> rows = [];
        // Durable series come first in id order, followed by resident series that are not yet
        // durable, with both parts capped by the same limit.
        Result directory = AppendDirectory(rows, limit);
        if (directory.IsError(out IError? error)) return Result.Error<IReadOnlyList<SeriesCatalogEntry>>(error);
        AppendEngine(rows, limit);
        return Result.Success<IReadOnlyList<SeriesCatalogEntry>>(rows);
    }

    private Result<IReadOnlyList<SamplePoint>> QueryRangeResident(SeriesId id, long fromInclusive, long toExclusive, int limit)
    {
        // When any metric segment overlaps the range, resident rows are fetched without a limit,
        // because the merged result can only be cut correctly after sealed rows are added.
        int residentLimit = Overlaps(MetricSegmentKind, 0, fromInclusive, toExclusive) ? int.MaxValue : limit;
        Result<IReadOnlyList<SamplePoint>> active = Engine.TryQueryRange(id, fromInclusive, toExclusive, residentLimit);
        if (!active.IsSuccess(out IReadOnlyList<SamplePoint>? values, out IError? error)) return Result.Error<IReadOnlyList<SamplePoint>>(error);
        // Without overlapping segments, the engine result is already limited and is returned as
        // is.
        if (!Overlaps(MetricSegmentKind, 0, fromInclusive, toExclusive)) return Result.Success(values);
        var rows = new List<SamplePoint>();
        foreach (SegmentCatalogEntry segment in Overlapping(MetricSegmentKind, 0, fromInclusive, toExclusive))
        {
            // Every overlapping metric segment is scanned, since all series share scope 0; each
            // segment returns only rows of this series.
            Result<IReadOnlyList<SamplePoint>> sealedRows = ReadMetricRange(segment, id, fromInclusive, toExclusive, int.MaxValue);
            if (!sealedRows.IsSuccess(out IReadOnlyList<SamplePoint>? sealedValues, out IError? sealedError)) return Result.Error<IReadOnlyList<SamplePoint>>(sealedError);
            rows.AddRange(sealedValues);
        }
        // Resident rows go after sealed ones, so MergeSamples keeps the resident value when both
        // hold the same timestamp.
        rows.AddRange(values);
        return Result.Success<IReadOnlyList<SamplePoint>>(MergeSamples(rows, limit));
    }

    private Result<IReadOnlyList<SamplePoint>> QueryValueResident(SeriesId id, double minInclusive, double maxExclusive, int limit)
    {
        // Value filtering cannot use time bounds, so all resident samples are read and filtered
        // here, and every metric segment is scanned regardless of its span.
        Result<IReadOnlyList<SamplePoint>> active = Engine.TryQueryRange(id, long.MinValue, long.MaxValue, int.MaxValue);
        if (!active.IsSuccess(out IReadOnlyList<SamplePoint>? rows, out IError? firstError)) return Result.Error<IReadOnlyList<SamplePoint>>(firstError);
        var values = new List<SamplePoint>();
        foreach (SamplePoint point in rows) if (point.Value >= minInclusive && point.Value < maxExclusive) values.Add(point);
        foreach (SegmentCatalogEntry segment in _segments.Where(s => s.Kind == MetricSegmentKind))
        {
            Result<IReadOnlyList<SamplePoint>> sealedRows = ReadMetricValues(segment, id, minInclusive, maxExclusive, int.MaxValue);
            if (!sealedRows.IsSuccess(out IReadOnlyList<SamplePoint>? rowsFromSegment, out IError? error)) return Result.Error<IReadOnlyList<SamplePoint>>(error);
            values.AddRange(rowsFromSegment);
        }
        // The merge also collapses equal timestamps, with the later-added row winning.
        return Result.Success<IReadOnlyList<SamplePoint>>(MergeSamples(values, limit));
    }

    private Result<SamplePoint?> LastResident(SeriesId id)
    {
        Result<SamplePoint?> active = Engine.TryLast(id);
        if (!active.IsSuccess(out SamplePoint? best, out IError? firstError)) return Result.Error<SamplePoint?>(firstError);
        // Segments are visited newest end time first, and the loop stops at the first one that
        // ends at or before the best sample so far, since it cannot hold a later one. A sealed
        // candidate replaces the resident one when its timestamp is equal or later.
        foreach (SegmentCatalogEntry segment in _segments.Where(s => s.Kind == MetricSegmentKind).OrderByDescending(s => s.TimeEndExclusive))
        {
            if (best is not null && segment.TimeEndExclusive <= best.Value.TimestampUnixNanos) break;
            Result<IReadOnlyList<SamplePoint>> row = ReadMetricRange(segment, id, long.MinValue, long.MaxValue, int.MaxValue);
            if (!row.IsSuccess(out IReadOnlyList<SamplePoint>? rows, out IError? error)) return Result.Error<SamplePoint?>(error);
            if (rows.Count == 0) continue;
            // Takes the last row a segment returns for the series as that segment's latest sample.
            SamplePoint candidate = rows[^1];
            if (best is null || candidate.TimestampUnixNanos >= best.Value.TimestampUnixNanos) best = candidate;
        }
        return Result.Success(best);
    }

    private Result<int> DeleteRangeResident(SeriesId id, long fromInclusive, long toExclusive)
    {
        // The engine's deleted count is the starting total, and rows removed from sealed segments
        // are added to it.
        Result<int> active = Engine.TryDeleteRange(id, fromInclusive, toExclusive);
        if (!active.IsSuccess(out int total, out IError? firstError)) return Result.Error<int>(firstError);
        // The snapshot is needed because a rewrite that empties a segment removes it from
        // `_segments` during the loop.
        foreach (SegmentCatalogEntry segment in Overlapping(MetricSegmentKind, 0, fromInclusive, toExclusive).ToArray())
        {
            // The mutation returns how many rows it removed, and RewriteMetric passes that count
            // back as its result.
            Result<int> changed = RewriteMetric(segment, rows =>
            {
                int before = rows.Count;
                rows.RemoveAll(row => row.SeriesId == id.Value && row.TimestampUnixNanos >= fromInclusive && row.TimestampUnixNanos < toExclusive);
                return before - rows.Count;
            });
            if (!changed.IsSuccess(out int removed, out IError? error)) return Result.Error<int>(error);
            total += removed;
        }
        return Result.Success(total);
    }

    /// <summary>
    /// The engine's retention runs first and sealed segments second. The cutoff is recorded only
    /// after both succeed. The result is the sum of rows removed from both.
    /// </summary>
    public Result<long> ApplyRetention(long retainAfterExclusive)
    {
        long active = Engine.ApplyRetention(retainAfterExclusive);
        Result<long> sealedRows = RewriteRetainedSegments(retainAfterExclusive);
        if (!sealedRows.IsSuccess(out long rows, out IError? error)) return Result.Error<long>(error);
        NoteRetention(retainAfterExclusive);
        return Result.Success(active + rows);
    }

    /// <summary>
    /// True when a retention cutoff at or above the given one was already applied and neither an active
    /// sample nor a sealed segment still starts before the given cutoff.
    /// </summary>
    public bool RetentionAlreadyCovered(long retainAfterExclusive)
        => _retentionCutoff is { } cutoff && retainAfterExclusive <= cutoff
           && !Engine.HasSampleBefore(retainAfterExclusive)
           && !_segments.Any(segment => segment.TimeStartInclusive < retainAfterExclusive);
    /// <summary>
    /// Keeps only the highest cutoff: after 500, noting 300 leaves 500 and noting 700 raises it to
    /// 700.
    /// </summary>
    private void NoteRetention(long retainAfterExclusive)
    {
        if (_retentionCutoff is not { } cutoff || retainAfterExclusive > cutoff)
            _retentionCutoff = retainAfterExclusive;
    }

    /// <summary>
    /// Only segments starting before the cutoff can hold expired rows. A segment emptied by the
    /// rewrite is deleted from disk and from the catalog, which is why the list is copied first.
    /// </summary>
    private Result<long> RewriteRetainedSegments(long retainAfterExclusive)
    {
        long removed = 0;
        foreach (SegmentCatalogEntry segment in _segments.Where(s => s.TimeStartInclusive < retainAfterExclusive).ToArray())
        {
            // Metric segments are rewritten with the metric codec; every other kind goes through
            // the event path, which needs the table schema and fails with NotFound when the engine
            // lacks it.
            if (segment.Kind == MetricSegmentKind)
            {
                Result<int> changed = RewriteMetric(segment, rows =>
                {
                    int before = rows.Count;
                    rows.RemoveAll(row => row.TimestampUnixNanos < retainAfterExclusive);
                    return before - rows.Count;
                });
                if (!changed.IsSuccess(out int count, out IError? error)) return Result.Error<long>(error);
                removed += count;
            }
            else
            {
                Result<int> changed = RewriteEvents(segment, rows =>
                {
                    int before = rows.Count;
                    rows.RemoveAll(row => row.TimestampUnixNanos < retainAfterExclusive);
                    return before - rows.Count;
                });
                if (!changed.IsSuccess(out int count, out IError? error)) return Result.Error<long>(error);
                removed += count;
            }
        }
        return Result.Success(removed);
    }

    /// <summary>
    /// Follows the same pattern as metric range queries, scoped to this table's segments. Rows are
    /// ordered by timestamp and then event id. Duplicates between active and sealed rows are not
    /// removed.
    /// </summary>
    public Result<IReadOnlyList<WideEventRecord>> QueryEvents(EventTableId tableId, long fromInclusive, long toExclusive, int limit)
    {
        int residentLimit = Overlaps(EventSegmentKind, tableId.Value, fromInclusive, toExclusive) ? int.MaxValue : limit;
        Result<IReadOnlyList<WideEventRecord>> active = Engine.TryQueryEvents(tableId, fromInclusive, toExclusive, residentLimit);
        if (!active.IsSuccess(out IReadOnlyList<WideEventRecord>? values, out IError? error)) return Result.Error<IReadOnlyList<WideEventRecord>>(error);
        if (!Overlaps(EventSegmentKind, tableId.Value, fromInclusive, toExclusive)) return Result.Success(values);
        var rows = new List<WideEventRecord>();
        foreach (SegmentCatalogEntry segment in Overlapping(EventSegmentKind, tableId.Value, fromInclusive, toExclusive))
        {
            Result<IReadOnlyList<WideEventRecord>> sealedRows = ReadSealedEventRange(segment, fromInclusive, toExclusive);
            if (!sealedRows.IsSuccess(out IReadOnlyList<WideEventRecord>? sealedValues, out IError? sealedError)) return Result.Error<IReadOnlyList<WideEventRecord>>(sealedError);
            rows.AddRange(sealedValues);
        }
        rows.AddRange(values);
        return Result.Success<IReadOnlyList<WideEventRecord>>(rows.OrderBy(static e => e.TimestampUnixNanos).ThenBy(static e => e.EventId).Take(limit).ToArray());
    }

    /// <summary>
    /// Every event segment of the table is searched whatever its time span, each up to `limit`
    /// hits. The union is then cut to the newest `limit` rows, ordered by descending timestamp and
    /// event id.
    /// </summary>
    public Result<IReadOnlyList<WideEventRecord>> LookupInverted(EventTableId tableId, ushort fieldOrdinal, string exactValue, int limit)
    {
        Result<IReadOnlyList<WideEventRecord>> active = Engine.TryLookupInverted(tableId, fieldOrdinal, exactValue, limit);
        if (!active.IsSuccess(out IReadOnlyList<WideEventRecord>? rows, out IError? error)) return Result.Error<IReadOnlyList<WideEventRecord>>(error);
        if (!HasEventSegments(tableId)) return Result.Success(rows);
        var all = new List<WideEventRecord>(rows);
        foreach (SegmentCatalogEntry segment in EventSegments(tableId))
        {
            Result<IReadOnlyList<WideEventRecord>> candidates = ReadSealedInverted(segment, fieldOrdinal, exactValue, limit);
            if (!candidates.IsSuccess(out IReadOnlyList<WideEventRecord>? values, out IError? memberError)) return Result.Error<IReadOnlyList<WideEventRecord>>(memberError);
            all.AddRange(values);
        }
        return Result.Success<IReadOnlyList<WideEventRecord>>(all.OrderByDescending(static e => e.TimestampUnixNanos).ThenByDescending(static e => e.EventId).Take(limit).ToArray());
    }

    public Result<IReadOnlyList<WideEventRecord>> LookupInvertedInTimeRange(EventTableId tableId, ushort fieldOrdinal, string exactValue, long fromInclusive, long toExclusive, int limit)
    {
        // Unlike LookupInverted, only segments overlapping the range are searched, and the result
        // is ordered oldest first.
        Result<IReadOnlyList<WideEventRecord>> local = Engine.TryLookupInvertedInTimeRange(tableId, fieldOrdinal, exactValue, fromInclusive, toExclusive, limit);
        if (!local.IsSuccess(out IReadOnlyList<WideEventRecord>? rows, out IError? error)) return Result.Error<IReadOnlyList<WideEventRecord>>(error);
        if (!Overlaps(EventSegmentKind, tableId.Value, fromInclusive, toExclusive)) return Result.Success(rows);
        var all = new List<WideEventRecord>(rows);
        foreach (SegmentCatalogEntry segment in Overlapping(EventSegmentKind, tableId.Value, fromInclusive, toExclusive))
        {
            Result<IReadOnlyList<WideEventRecord>> candidates = ReadSealedInvertedRange(segment, fieldOrdinal, exactValue, fromInclusive, toExclusive, limit);
            if (!candidates.IsSuccess(out IReadOnlyList<WideEventRecord>? values, out IError? memberError)) return Result.Error<IReadOnlyList<WideEventRecord>>(memberError);
            all.AddRange(values);
        }
        return Result.Success<IReadOnlyList<WideEventRecord>>(all.OrderBy(static e => e.TimestampUnixNanos).ThenBy(static e => e.EventId).Take(limit).ToArray());
    }

    /// <summary>
    /// Hits from each segment are capped at `limit` before merging. The final list keeps the newest
    /// `limit` by timestamp, then event id, descending.
    /// </summary>
    public Result<IReadOnlyList<EventSearchHit>> SearchFullText(EventTableId tableId, ushort fieldOrdinal, string query, int limit)
    {
        Result<IReadOnlyList<EventSearchHit>> active = Engine.TrySearchFullText(tableId, fieldOrdinal, query, limit);
        if (!active.IsSuccess(out IReadOnlyList<EventSearchHit>? rows, out IError? error)) return Result.Error<IReadOnlyList<EventSearchHit>>(error);
        if (!HasEventSegments(tableId)) return Result.Success(rows);
        var all = new List<EventSearchHit>(rows);
        foreach (SegmentCatalogEntry segment in EventSegments(tableId))
        {
            Result<IReadOnlyList<EventSearchHit>> candidates = ReadSealedSearch(segment, fieldOrdinal, query, limit);
            if (!candidates.IsSuccess(out IReadOnlyList<EventSearchHit>? values, out IError? memberError)) return Result.Error<IReadOnlyList<EventSearchHit>>(memberError);
            all.AddRange(values);
        }
        return Result.Success<IReadOnlyList<EventSearchHit>>(all.OrderByDescending(static h => h.TimestampUnixNanos).ThenByDescending(static h => h.EventId).Take(limit).ToArray());
    }

    /// <summary>
    /// Forces every active metric and event row into segments regardless of budget, then publishes
    /// the catalog and truncates the WAL. A failure at any of these steps aborts the checkpoint.
    /// Tiering outstanding segments runs last and its failure is not reported.
    /// </summary>
    public Result Checkpoint()
    {
        Result sealedMetricTail = SealMetricRows(force: true);
        if (sealedMetricTail.IsError(out IError? metricError)) return Result.Error(metricError);
        Result sealedEventTail = SealEventRows(force: true);
        if (sealedEventTail.IsError(out IError? eventError)) return Result.Error(eventError);
        Result committed = CommitCatalog();
        if (committed.IsError(out IError? commitError)) return Result.Error(commitError);
        Result tiered = _tier.TierOutstanding(_segments);
        // A tiering error does not fail the checkpoint, and the flag is reasserted because the
        // catalog was already committed before tiering ran.
        if (tiered.IsError(out _)) _directoryDurable = true;
        return Result.Success();
    }

    public void CopySegmentsToBackup(string backupRoot)
    {
        foreach (SegmentCatalogEntry segment in _segments)
        {
            string source = TimeSegmentPaths.File(_primaryPath, segment.FileName);
            // Segments without a local file are skipped, so only local copies reach the backup.
            if (!_files.FileExists(source)) continue;
            string destination = TimeSegmentPaths.BackupFile(backupRoot, segment.FileName);
            // The main file is copied atomically, then its granule files, and finally the series
            // key directory after all segments.
            _files.WriteAllBytesAtomic(destination, _files.ReadAllBytes(source));
            SegmentFileSet.CopyGranules(_files, source, destination);
        }
        _keys.CopyToBackup(backupRoot);
    }

    /// <summary>
    /// Publishes the catalog, then truncates and flushes the WAL.
    /// </summary>
    private Result CommitCatalog()
    {
        Result published = PublishCatalog(); if (published.IsError(out IError? catalogError)) return Result.Error(catalogError);
        Result wal = TimeWal.Truncate(_files, _walPath);
        if (wal.IsError(out IError? walError)) return Result.Error(walError);
        Result flushed = _flush(_walPath);
        if (flushed.IsError(out IError? flushError)) return Result.Error(flushError);
        Engine.EvictEmptySeries();
        return Result.Success();
    }

    /// <summary>
    /// Persists the series keys and atomically writes the catalog; nothing is written while replaying.
    /// </summary>
    private Result PublishCatalog()
    {
        // Cleared first, so any failure or replay leaves the flag false. It becomes true only
        // after the catalog write and flush succeed.
        _directoryDurable = false;
        if (Replaying) return Result.Success();
        // Series keys are persisted before the catalog is written, so a written catalog never
        // comes before the keys of its series.
        Result flushed = _keys.Persist(Engine.SnapshotShards()); if (flushed.IsError(out IError? keyError)) return Result.Error(keyError);
        // The whole catalog is re-encoded and replaced atomically on every publication.
        _files.WriteAllBytesAtomic(_primaryPath, TimeCatalogV4Codec.Encode(CatalogState()));
        Result catalogFlush = _flush(_primaryPath); if (catalogFlush.IsError(out IError? catalogFlushError)) return Result.Error(catalogFlushError);
        _directoryDurable = true;
        PrimaryFormatVersion = CatalogVersion();
        return Result.Success();
    }

    /// <summary>
    /// Publishes the catalog and only then rewrites the WAL without the frames whose rows were just sealed.
    /// </summary>
    private Result PublishSealedFrames()
    {
        try
        {
            // While publication is held, the seal counts as catalogued so the caller clears its
            // rows. The WAL is left untouched, and the finally block still resets the drop flags.
            if (_holdCatalog) { _directoryDurable = true; return Result.Success(); }
            Result published = PublishCatalog(); if (published.IsError(out IError? catalogError)) return Result.Error(catalogError);
            // The WAL is rewritten only when a seal asked for frames to be dropped; rewrites from
            // deletes and retention publish without it.
            if (!_dropMetricFrames && _dropEventTable == 0) return Result.Success();
            // Rewriting follows the catalog write, so a frame is dropped only after its rows are
            // owned by a published segment.
            Result rewritten = TimeWal.Rewrite(_files, _walPath, KeepFrame); if (rewritten.IsError(out IError? walError)) return Result.Error(walError);
            Result flushed = _flush(_walPath); if (flushed.IsError(out IError? flushError)) return Result.Error(flushError);
            return Result.Success();
        }
        finally { _dropMetricFrames = false; _dropEventTable = 0; }
    }

    private bool KeepFrame(TimeWalOp op, byte[] payload)
    {
        // A metric seal collects every resident sample, so every metric append frame is dropped,
        // whatever its series.
        if (_dropMetricFrames && op is TimeWalOp.Append or TimeWalOp.AppendBatch) return false;
        if (_dropEventTable != 0 && IsSealedEventFrame(op, payload)) return false;
        return true;
    }

    /// <summary>
    /// An event frame belongs to the sealed table when its payload starts with that table id as a
    /// little-endian 64-bit value; payloads shorter than 8 bytes are kept.
    /// </summary>
    private bool IsSealedEventFrame(TimeWalOp op, byte[] payload) => op is TimeWalOp.AppendEvent or TimeWalOp.AppendEventBatch
        && payload.Length >= 8 && BinaryPrimitives.ReadUInt64LittleEndian(payload) == _dropEventTable;

    /// <summary>
    /// Series shards are written empty because series keys live in the key directory. The
    /// registered count is derived as NextSeriesId minus 1.
    /// </summary>
    private TimePrimaryState CatalogState() => new()
    {
        FormatVersion = CatalogVersion(),
        NextSeriesId = Engine.NextSeriesId,
        NextSegmentId = _nextSegmentId,
        SeriesShards = [],
        RegisteredSeriesCount = (int)(Engine.NextSeriesId - 1),
        KeysPerPage = _keys.KeysPerPage,
        KeyBucketCount = _keys.BucketCount,
        UsedKeyBuckets = _keys.UsedBuckets,
        NextEventTableId = Engine.NextEventTableId,
        EventTables = Engine.SnapshotEventTables().ToList(),
        Segments = _segments.ToList()
    };

    /// <summary>
    /// Any segment with a non-empty locator switches the whole catalog to the locator format
    /// version.
    /// </summary>
    private ushort CatalogVersion() => _segments.Exists(segment => !string.IsNullOrEmpty(segment.Locator))
        ? TimeSegmentLimits.CatalogLocatorFormatVersion
        : TimeSegmentLimits.CatalogFormatVersion;

    public void Dispose() => _tier.Dispose();

    /// <summary>
    /// Wraps a query or delete so that a durable series loaded only for this call is released in
    /// the finally block, even when the body fails.
    /// </summary>
    private Result<T> WithSeries<T>(SeriesId id, Func<Result<T>> body)
    {
        Result prepared = PrepareResident(id, out bool temp);
        if (prepared.IsError(out IError? error)) return Result.Error<T>(error);
        try { return body(); }
        finally { ReleaseSeries(id, temp); }
    }

    /// <summary>
    /// Loads the addressed series from the key directory when it is not resident; a missing series is not an error.
    /// </summary>
    private Result PrepareResident(SeriesId id, out bool created)
    {
        created = false;
        if (Engine.ContainsSeries(id)) return Result.Success();
        // A series the directory does not know passes here, and the engine call that follows
        // reports on it.
        return IgnoreMissing(EnsureSeries(id, out created));
    }

    /// <summary>
    /// Makes the series named by a metric WAL frame resident before the frame is applied.
    /// </summary>
    private Result MaterializeKnownSeries(TimeWalOp op, byte[] payload)
    {
        // Only metric frames name a series; event and retention frames map to id 0 and skip
        // loading.
        Result<SeriesId> read = op switch
        {
            TimeWalOp.Append => AppendSeries(payload),
            TimeWalOp.AppendBatch => BatchSeries(payload),
            TimeWalOp.DeleteRange => DeleteSeries(payload),
            _ => Result.Success(new SeriesId(0))
        };
        // A payload that fails to decode is not reported here, and neither is id 0.
        if (!read.IsSuccess(out SeriesId id, out _) || id.Value == 0) return Result.Success();
        return IgnoreMissing(EnsureSeries(id, out _));
    }

    /// <summary>
    /// Passes success through unchanged, turns the error code MTM_NOT_FOUND into success, and
    /// returns every other error as is.
    /// </summary>
    private static Result IgnoreMissing(Result prepared)
        => !prepared.IsError(out IError? error) || IsNotFound(error) ? Result.Success() : Result.Error(error);
    private static bool IsNotFound(IError error) => string.Equals(error.Code, "MTM_NOT_FOUND", StringComparison.Ordinal);

    private static Result<SeriesId> AppendSeries(byte[] payload)
    {
        Result<(SeriesId Id, long Timestamp, double Value)> decoded = TimeWal.DecodeAppend(payload);
        return decoded.IsSuccess(out (SeriesId Id, long Timestamp, double Value) value, out IError? error)
            ? Result.Success(value.Id)
            : Result.Error<SeriesId>(error);
    }

    private static Result<SeriesId> BatchSeries(byte[] payload)
    {
        Result<(SeriesId Id, SamplePoint[] Points)> decoded = TimeWal.DecodeAppendBatch(payload);
        return decoded.IsSuccess(out (SeriesId Id, SamplePoint[] Points) value, out IError? error)
            ? Result.Success(value.Id)
            : Result.Error<SeriesId>(error);
    }

    private static Result<SeriesId> DeleteSeries(byte[] payload)
    {
        Result<(SeriesId Id, long From, long To)> decoded = TimeWal.DecodeDeleteRange(payload);
        return decoded.IsSuccess(out (SeriesId Id, long From, long To) value, out IError? error)
            ? Result.Success(value.Id)
            : Result.Error<SeriesId>(error);
    }

    /// <summary>
    /// Counts durable series that are not resident in the engine, by metric name.
    /// </summary>
    private Result FoldDirectory(Dictionary<string, long> counts)
    {
        // Pages are read in order; any page read error stops the count and is returned.
        for (long page = 0; page < _keys.PageCount; page++)
        {
            Result<SeriesKeyRecord[]> loaded = _keys.ReadPage(page);
            if (!loaded.IsSuccess(out SeriesKeyRecord[]? records, out IError? error)) return Result.Error(error);
            foreach (SeriesKeyRecord record in records) if (Counts(record)) AddCount(counts, record.Key.MetricName);
        }
        return Result.Success();
    }

    /// <summary>
    /// Counts only ids inside the durable range (1 to DurableCount) that are not resident, because
    /// resident series were already counted from the engine.
    /// </summary>
    private bool Counts(SeriesKeyRecord record)
        => record.Id >= 1 && record.Id <= (ulong)_keys.DurableCount && !Engine.ContainsSeries(new SeriesId(record.Id));

    /// <summary>Lists durable series page by page up to the limit.</summary>
    private Result AppendDirectory(List<SeriesCatalogEntry> rows, int limit)
    {
        // Stops reading pages as soon as the limit is reached; ids outside the durable range are
        // skipped.
        for (long page = 0; page < _keys.PageCount && rows.Count < limit; page++)
        {
            Result<SeriesKeyRecord[]> loaded = _keys.ReadPage(page);
            if (!loaded.IsSuccess(out SeriesKeyRecord[]? records, out IError? error)) return Result.Error(error);
            foreach (SeriesKeyRecord record in records)
            {
                if (rows.Count >= limit) break;
                if (record.Id < 1 || record.Id > (ulong)_keys.DurableCount) continue;
                rows.Add(Entry(record.Id, record.Key));
            }
        }
        return Result.Success();
    }

    private void AppendEngine(List<SeriesCatalogEntry> rows, int limit)
    {
        // Adds only resident series whose id is above the durable range, so series already listed
        // from the directory are not repeated.
        foreach (SeriesShard shard in Engine.SnapshotShards())
            if (rows.Count < limit && shard.Id.Value > (ulong)_keys.DurableCount) rows.Add(new SeriesCatalogEntry(shard.Id, shard.Key, shard.Count));
    }

    private SeriesCatalogEntry Entry(ulong id, SeriesKey key)
    {
        SeriesId series = new(id);
        // Non-resident durable series report 0 samples, because only the engine's resident count
        // is consulted.
        int count = Engine.TryGetSampleCount(series, out int resident) ? resident : 0;
        return new SeriesCatalogEntry(series, key, count);
    }

    private static void AddCount(Dictionary<string, long> counts, string metric) => counts[metric] = counts.GetValueOrDefault(metric) + 1;

    /// <summary>
    /// Replay relocation for one sample: the engine already applied the frame, so only the move
    /// into a covering sealed segment and the seal check remain.
    /// </summary>
    private Result RelocateAppend(byte[] payload)
    {
        Result<(SeriesId Id, long Timestamp, double Value)> decoded = TimeWal.DecodeAppend(payload);
        if (!decoded.IsSuccess(out (SeriesId Id, long Timestamp, double Value) value, out IError? error)) return Result.Error(error);
        Result placed = RelocateSample(value.Id, value.Timestamp, value.Value);
        if (placed.IsError(out IError? sampleError)) return Result.Error(sampleError);
        return SealMetricsIfNeeded();
    }

    private Result RelocateAppendBatch(byte[] payload)
    {
        Result<(SeriesId Id, SamplePoint[] Points)> decoded = TimeWal.DecodeAppendBatch(payload);
        if (!decoded.IsSuccess(out (SeriesId Id, SamplePoint[] Points) value, out IError? error)) return Result.Error(error);
        // Each point is relocated on its own; the first failure stops the batch, leaving earlier
        // points already moved.
        foreach (SamplePoint point in value.Points)
        {
            Result placed = RelocateSample(value.Id, point.TimestampUnixNanos, point.Value);
            if (placed.IsError(out IError? sampleError)) return Result.Error(sampleError);
        }
        return SealMetricsIfNeeded();
    }

    private Result RelocateAppendEvent(byte[] payload)
    {
        Result<(EventTableId Table, ulong Id, long Timestamp, byte[] Record)> decoded = EventWalCodec.DecodeAppend(payload);
        if (!decoded.IsSuccess(out (EventTableId Table, ulong Id, long Timestamp, byte[] Record) value, out IError? error)) return Result.Error(error);
        Result placed = RelocateEvent(value.Table, value.Id, value.Timestamp);
        if (placed.IsError(out IError? eventError)) return Result.Error(eventError);
        return SealEventsIfNeeded();
    }

    private Result RelocateAppendEventBatch(byte[] payload)
    {
        Result<(EventTableId Table, List<(ulong Id, long Timestamp, byte[] Record)> Events)> decoded = EventWalCodec.DecodeAppendBatch(payload);
        if (!decoded.IsSuccess(out (EventTableId Table, List<(ulong Id, long Timestamp, byte[] Record)> Events) value, out IError? error)) return Result.Error(error);
        // Record bytes are ignored here; RelocateEvent takes the full record from the engine
        // table.
        foreach ((ulong eventId, long timestamp, _) in value.Events)
        {
            Result placed = RelocateEvent(value.Table, eventId, timestamp);
            if (placed.IsError(out IError? eventError)) return Result.Error(eventError);
        }
        return SealEventsIfNeeded();
    }

    private Result RelocateDelete(byte[] payload)
    {
        Result<(SeriesId Id, long From, long To)> decoded = TimeWal.DecodeDeleteRange(payload);
        if (!decoded.IsSuccess(out (SeriesId Id, long From, long To) range, out IError? error)) return Result.Error(error);
        foreach (SegmentCatalogEntry segment in Overlapping(MetricSegmentKind, 0, range.From, range.To).ToArray())
        {
            // Removal during replay does not count rows, so the mutation returns 0; segments
            // emptied by it are deleted.
            Result<int> changed = RewriteMetric(segment, rows => { rows.RemoveAll(row => row.SeriesId == range.Id.Value && row.TimestampUnixNanos >= range.From && row.TimestampUnixNanos < range.To); return 0; });
            if (changed.IsError(out IError? rewriteError)) return Result.Error(rewriteError);
        }
        return Result.Success();
    }

    private Result RelocateRetention(byte[] payload)
    {
        Result<long> decoded = TimeWal.DecodeRetention(payload);
        if (!decoded.IsSuccess(out long cutoff, out IError? error)) return Result.Error(error);
        // Replay handles only the sealed side and then records the cutoff, as ApplyRetention does.
        Result<long> retained = RewriteRetainedSegments(cutoff);
        if (retained.IsError(out IError? retainError)) return Result.Error(retainError);
        NoteRetention(cutoff);
        return Result.Success();
    }

    private Result RelocateSample(SeriesId id, long timestampUnixNanos, double value)
    {
        // Samples whose timestamp falls inside an existing metric segment span are moved there.
        // For example, with a segment covering [100, 200), a sample at 150 leaves the engine and
        // is written into that file, while one at 200 stays active.
        SegmentCatalogEntry? target = FindCovering(MetricSegmentKind, 0, timestampUnixNanos);
        if (target is null) return Result.Success();
        SeriesShard? resident = Engine.SnapshotShards().FirstOrDefault(shard => shard.Id == id);
        // The sample is taken out of its resident shard first, and the engine's accounting is
        // adjusted only if it was actually there.
        bool active = resident?.RemoveTimestamp(timestampUnixNanos) ?? false;
        if (active) Engine.AccountSampleRemoved(timestampUnixNanos);
        Result<int> changed = RewriteMetric(target, rows =>
        {
            // Replaces the row with the same series and timestamp, if present, so the newest value
            // wins; otherwise the row is appended.
            int same = rows.FindIndex(row => row.SeriesId == id.Value && row.TimestampUnixNanos == timestampUnixNanos);
            MetricSegmentCodec.Row row = new(id.Value, timestampUnixNanos, value);
            if (same >= 0) rows[same] = row; else rows.Add(row);
            return 0;
        });
        if (!changed.IsError(out IError? e)) return Result.Success();
        // The sample is put back only when the rewrite failed before the segment file was
        // replaced; once the file holds it, restoring would duplicate it.
        if (active && !_segmentFileDurable) { resident!.Append(timestampUnixNanos, value); Engine.AccountSampleRestored(timestampUnixNanos); }
        return Result.Error(e);
    }

    private Result RelocateEvent(EventTableId tableId, ulong eventId, long timestampUnixNanos)
    {
        SegmentCatalogEntry? target = FindCovering(EventSegmentKind, tableId.Value, timestampUnixNanos);
        if (target is null) return Result.Success();
        EventTableShard? resident = Engine.SnapshotEventTables().FirstOrDefault(shard => shard.Id == tableId);
        // An event not held by the engine table is left alone and reported as success.
        if (resident is null || !resident.TryRemoveEvent(eventId, out WideEventRecord record)) return Result.Success();
        Result<int> changed = RewriteEvents(target, rows =>
        {
            // A row with the same event id is replaced; otherwise the record is appended to the
            // segment.
            int same = rows.FindIndex(row => row.EventId == eventId || (row.TimestampUnixNanos == timestampUnixNanos && row.EventId == record.EventId));
            if (same >= 0) rows[same] = record; else rows.Add(record);
            return 0;
        });
        if (!changed.IsError(out IError? e)) return Result.Success();
        // The event is put back into the table only if the segment file had not yet been written.
        if (!_segmentFileDurable) resident.ApplyAppend(record.EventId, record.TimestampUnixNanos, record.Cells);
        return Result.Error(e);
    }

    /// <summary>
    /// Seal checks are skipped while replaying, and the metric check also when no active samples
    /// exist.
    /// </summary>
    private Result SealMetricsIfNeeded() => ActiveMetricsExceedBudget() ? SealMetricRows(force: false) : Result.Success();
    private Result SealEventsIfNeeded() => ActiveEventsExceedBudget() ? SealEventRows(force: false) : Result.Success();
    private bool ActiveMetricsExceedBudget()
    {
        if (Replaying || Engine.ActiveSampleRows <= 0) return false;
        // Size is estimated as rows times a fixed row width and clamped to int.MaxValue before the
        // cast, so a very large row count does not wrap negative.
        long estimatedBytes = Engine.ActiveSampleRows * TimeSegmentLimits.MetricRowBytes;
        return ShouldSeal(
            estimatedBytes >= int.MaxValue ? int.MaxValue : (int)estimatedBytes,
            Engine.ActiveSampleMin,
            Engine.ActiveSampleMax,
            any: true);
    }

    private bool ActiveEventsExceedBudget()
    {
        if (Replaying) return false;
        foreach (EventTableShard shard in Engine.SnapshotEventTables())
            if (shard.Count > 0 && ShouldSeal(shard.Count * 64, shard.EarliestTimestamp, shard.LatestTimestamp, any: true))
                return true;
        return false;
    }

    private Result SealMetricRows(bool force)
    {
        // Every resident sample of every series is gathered into a single metric segment.
        List<MetricSegmentCodec.Row> rows = [];
        foreach (SeriesShard shard in Engine.SnapshotShards())
            foreach (SamplePoint sample in shard.SnapshotSamples()) rows.Add(new MetricSegmentCodec.Row(shard.Id.Value, sample.TimestampUnixNanos, sample.Value));
        // Rows are collected before the checks, so an empty engine or a replay returns without
        // writing anything.
        if (rows.Count == 0 || Replaying || (!force && !ActiveMetricsExceedBudget())) return Result.Success();
        _directoryDurable = false;
        // Spillover frames remain replayable until the v4 catalog rename.
        Result written = WriteMetricSegment(rows);
        // Samples are cleared only when the catalog recorded the new segment. A later WAL rewrite
        // error can still be returned after they were cleared.
        if (_directoryDurable) ClearSealedSamples();
        return written;
    }

    private void ClearSealedSamples()
    {
        // Every shard is cleared, matching the rows collected above, and the engine's sample
        // accounting is reset to match.
        foreach (SeriesShard shard in Engine.SnapshotShards()) shard.ClearSamples();
        Engine.AccountSamplesCleared();
        if (!_holdCatalog) Engine.EvictEmptySeries();
    }

    private Result SealEventRows(bool force)
    {
        // Each table gets its own segment. A failure stops at that table, leaving later tables
        // unsealed.
        foreach (EventTableShard shard in Engine.SnapshotEventTables())
        {
            if (shard.Count == 0 || Replaying) continue;
            if (!force && !ShouldSeal(shard.Count * 64, shard.EarliestTimestamp, shard.LatestTimestamp, any: true)) continue;
            EventTableSchema schema = shard.Schema;
            IReadOnlyList<WideEventRecord> rows = shard.SnapshotEvents();
            SegmentImage image = EventSegmentWriter.Create(schema, rows);
            // The authoritative WAL may still hold this batch; spill before dropping its AppendEvent(Batch) frames and ownership.
            _directoryDurable = false;
            // Marks this table so that, after publication, the WAL rewrite drops its event frames.
            _dropEventTable = shard.Id.Value;
            // The end time is exclusive, one past the newest event; for events at 10 and 40 the
            // segment spans [10, 41).
            Result added = AddImage(EventSegmentKind, shard.Id.Value, rows.Min(e => e.TimestampUnixNanos), rows.Max(e => e.TimestampUnixNanos) + 1, rows.Count, image);
            // Events are cleared before the error check, since a catalogued segment owns them even
            // if the WAL rewrite failed.
            if (_directoryDurable) shard.ClearEvents();
            if (added.IsError(out IError? error)) return Result.Error(error);
        }
        return Result.Success();
    }

    /// <summary>
    /// Seals when the byte estimate is strictly over budget, or when the span reaches the window.
    /// For example, with a window of 60 and samples at 0 and 60, the span of 60 triggers a seal.
    /// </summary>
    private bool ShouldSeal(int bytes, long minTimestamp, long maxTimestamp, bool any)
        => bytes > _budgetBytes || (any && maxTimestamp - minTimestamp >= _windowNanos);

    private Result WriteMetricSegment(List<MetricSegmentCodec.Row> rows)
    {
        // Raised before writing so that a successful publication drops the metric append frames
        // from the WAL.
        _dropMetricFrames = true;
        SegmentImage image = MetricSegmentWriter.Create(rows);
        long min = rows.Min(r => r.TimestampUnixNanos), max = rows.Max(r => r.TimestampUnixNanos) + 1;
        // A failed spill leaves the frame in the WAL for replay; success makes the directory its only row owner.
        return AddImage(MetricSegmentKind, 0, min, max, rows.Count, image);
    }

    private Result AddImage(byte kind, ulong scopeId, long timeStart, long timeEnd, int rowCount, SegmentImage image)
    {
        // The file name is the id as 16 lowercase hex digits; id 26 gives 000000000000001a.mtseg.
        ulong segmentId = _nextSegmentId++;
        string file = segmentId.ToString("x16") + ".mtseg";
        string path = TimeSegmentPaths.File(_primaryPath, file);
        SegmentFileSet.Write(_files, path, image);
        // Granules and the main file are flushed before the catalog names them. On a flush failure
        // the drop flags are reset here, because PublishSealedFrames, which would reset them, is
        // never reached.
        Result flushed = FlushImage(path, image.Granules.Length);
        if (flushed.IsError(out IError? error)) { _dropMetricFrames = false; _dropEventTable = 0; return Result.Error(error); }
        SegmentCatalogEntry entry = new()
        {
            SegmentId = segmentId, Kind = kind, ScopeId = scopeId, TimeStartInclusive = timeStart, TimeEndExclusive = timeEnd,
            RowCount = rowCount, FileName = file, Crc32 = LorrovexIeeeCrc32.Compute(image.Header)
        };
        _segments.Add(entry);
        Result published = PublishSealedFrames();
        // The entry stays in the catalog when publication failed only after the catalog was
        // written, such as a failed WAL rewrite; otherwise it is removed again.
        if (published.IsError(out IError? publishError)) { if (!_directoryDurable) _segments.Remove(entry); return Result.Error(publishError); }
        bool replacedCatalog = _directoryDurable;
        Result tiered = _tier.Commit(entry, image);
        // The tier holds PublishCatalog as a callback, so its commit may clear the flag. A tier
        // failure is not reported, and the flag is restored when the catalog had already been
        // replaced.
        if (tiered.IsError(out IError? _) && replacedCatalog) _directoryDurable = true;
        return Result.Success();
    }

    private Result<IReadOnlyList<SamplePoint>> ReadMetricRange(SegmentCatalogEntry segment, SeriesId id, long fromInclusive, long toExclusive, int limit)
        => ReadOpened(segment, "Sealed metric segment CRC mismatch.", (header, path) => MetricSegmentReader.QuerySeries(_files, path, header.Bytes, id.Value, fromInclusive, toExclusive, limit, _bodies));

    private Result<IReadOnlyList<SamplePoint>> ReadMetricValues(SegmentCatalogEntry segment, SeriesId id, double minInclusive, double maxExclusive, int limit)
        => ReadOpened(segment, "Sealed metric segment CRC mismatch.", (header, path) => MetricSegmentReader.QueryValues(_files, path, header.Bytes, id.Value, minInclusive, maxExclusive, limit, _bodies));

    private Result<T> ReadOpened<T>(SegmentCatalogEntry segment, string mismatch, Func<SegmentByteTracker.Lease, string, Result<T>> read)
    {
        // When the segment cannot be opened, the error returns before FinishRead; once opened,
        // FinishRead runs after the read whatever its result.
        Result<(SegmentByteTracker.Lease Lease, string Path)> opened = OpenSegment(segment, mismatch);
        if (!opened.IsSuccess(out (SegmentByteTracker.Lease Lease, string Path) open, out IError? error)) return Result.Error<T>(error);
        // The lease is disposed right after the read, so the segment's bytes stay counted only for
        // the length of the query.
        try { using (open.Lease) return read(open.Lease, open.Path); }
        finally { _tier.FinishRead(); }
    }

    private Result<(SegmentByteTracker.Lease Lease, string Path)> OpenSegment(SegmentCatalogEntry segment, string mismatch)
    {
        // The tier supplies the path to read, which may differ from the local segment path.
        Result<string> located = _tier.Locate(segment);
        if (!located.IsSuccess(out string? path, out IError? locateError)) return Result.Error<(SegmentByteTracker.Lease, string)>(locateError);
        SegmentByteTracker.Lease lease = _bodies.Read(_files, path);
        // A CRC mismatch releases the lease at once and returns a format error carrying the
        // caller's message.
        if (LorrovexIeeeCrc32.Compute(lease.Bytes) == segment.Crc32) return Result.Success((lease, path));
        lease.Dispose();
        return Result.Error<(SegmentByteTracker.Lease, string)>(TimeErrors.Format(mismatch));
    }

    private Result FlushImage(string path, int granuleCount)
    {
        // Granule files are flushed before the main file, so once the main file is durable its
        // granules are too.
        for (int granule = 0; granule < granuleCount; granule++)
        {
            Result flushed = _flush(TimeSegmentPaths.GranulePath(path, granule));
            if (flushed.IsError(out IError? error)) return Result.Error(error);
        }
        return _flush(path);
    }

    /// <summary>
    /// Reads the events of a time range from a sealed event segment.
    /// </summary>
    private Result<IReadOnlyList<WideEventRecord>> ReadSealedEventRange(SegmentCatalogEntry segment, long fromInclusive, long toExclusive)
        => ReadEvent(segment, (schema, header, path) => EventSegmentReader.QueryRange(_files, path, header.Bytes, schema, fromInclusive, toExclusive, _bodies));

    private Result<IReadOnlyList<WideEventRecord>> ReadSealedInverted(SegmentCatalogEntry segment, ushort fieldOrdinal, string exactValue, int limit)
        => ReadEvent(segment, (schema, header, path) => EventSegmentReader.Lookup(_files, path, header.Bytes, schema, fieldOrdinal, exactValue, limit, _bodies));

    private Result<IReadOnlyList<WideEventRecord>> ReadSealedInvertedRange(SegmentCatalogEntry segment, ushort fieldOrdinal, string exactValue, long fromInclusive, long toExclusive, int limit)
        => ReadEvent(segment, (schema, header, path) => EventSegmentReader.LookupRange(_files, path, header.Bytes, schema, fieldOrdinal, exactValue, fromInclusive, toExclusive, limit, _bodies));

    private Result<IReadOnlyList<EventSearchHit>> ReadSealedSearch(SegmentCatalogEntry segment, ushort fieldOrdinal, string query, int limit)
        => ReadEvent(segment, (schema, header, path) => EventSegmentReader.Search(_files, path, header.Bytes, schema, fieldOrdinal, query, limit, _bodies));

    private Result<T> ReadEvent<T>(SegmentCatalogEntry segment, Func<EventTableSchema, SegmentByteTracker.Lease, string, Result<T>> read)
    {
        // Event segments need the table's current schema to decode, so a table missing from the
        // engine fails the read with NotFound.
        EventTableSchema? schema = Engine.TryGetEventSchema(new EventTableId(segment.ScopeId));
        if (schema is null) return Result.Error<T>(TimeErrors.NotFound($"Event table {segment.ScopeId} not found."));
        return ReadOpened(segment, "Sealed event segment CRC mismatch.", (header, path) => read(schema, header, path));
    }

    private Result<int> RewriteMetric(SegmentCatalogEntry segment, Func<List<MetricSegmentCodec.Row>, int> mutate)
    {
        // Cleared first so that callers can tell whether the file was replaced before a failure.
        // The tier restores a local copy before the rows are loaded.
        _segmentFileDurable = false;
        Result restored = _tier.RestoreLocal(segment);
        if (restored.IsError(out IError? localError)) return Result.Error<int>(localError);
        string path = TimeSegmentPaths.File(_primaryPath, segment.FileName);
        using SegmentByteTracker.Lease lease = _bodies.Read(_files, path);
        Result<MetricSegmentCodec.Row[]> loaded = MetricSegmentReader.LoadAll(_files, path, lease.Bytes, _bodies);
        if (!loaded.IsSuccess(out MetricSegmentCodec.Row[]? source, out IError? error)) return Result.Error<int>(error);
        List<MetricSegmentCodec.Row> rows = source.ToList();
        // The mutation edits the full row list in place and returns the count the caller reports;
        // relocation mutations always return 0.
        int changed = mutate(rows);
        // A mutation that leaves no rows deletes the segment instead of writing an empty one.
        if (rows.Count == 0) return RemoveSegment(segment, path, lease.Bytes, changed);
        SegmentImage image = MetricSegmentWriter.Create(rows);
        // When the new image matches the file on disk, nothing is written or republished; the
        // catalog start may still move later.
        if (SegmentFileSet.Unchanged(_files, path, image)) { NoteEarliest(segment, rows.Min(row => row.TimestampUnixNanos)); return Result.Success(changed); }
        return StoreImage(segment, path, lease.Bytes, image, rows.Count, rows.Min(r => r.TimestampUnixNanos),
            rows.Max(r => r.TimestampUnixNanos) + 1, changed);
    }

    private Result<int> RewriteEvents(SegmentCatalogEntry segment, Func<List<WideEventRecord>, int> mutate)
    {
        // Follows the same steps as RewriteMetric, but looks up the table schema first, which both
        // decoding and re-encoding need.
        _segmentFileDurable = false;
        EventTableSchema? schema = Engine.TryGetEventSchema(new EventTableId(segment.ScopeId));
        if (schema is null) return Result.Error<int>(TimeErrors.NotFound($"Event table {segment.ScopeId} not found."));
        Result restored = _tier.RestoreLocal(segment);
        if (restored.IsError(out IError? localError)) return Result.Error<int>(localError);
        string path = TimeSegmentPaths.File(_primaryPath, segment.FileName);
        using SegmentByteTracker.Lease lease = _bodies.Read(_files, path);
        Result<WideEventRecord[]> loaded = EventSegmentReader.LoadAll(_files, path, lease.Bytes, schema, _bodies);
        if (!loaded.IsSuccess(out WideEventRecord[]? source, out IError? error)) return Result.Error<int>(error);
        List<WideEventRecord> rows = source.ToList();
        int changed = mutate(rows);
        if (rows.Count == 0) return RemoveSegment(segment, path, lease.Bytes, changed);
        SegmentImage image = EventSegmentWriter.Create(schema, rows);
        if (SegmentFileSet.Unchanged(_files, path, image)) { NoteEarliest(segment, rows.Min(row => row.TimestampUnixNanos)); return Result.Success(changed); }
        return StoreImage(segment, path, lease.Bytes, image, rows.Count, rows.Min(r => r.TimestampUnixNanos),
            rows.Max(r => r.TimestampUnixNanos) + 1, changed);
    }

    private Result<int> RemoveSegment(SegmentCatalogEntry segment, string path, byte[] existing, int changed)
    {
        // The old header's granule count decides how many granule files are deleted with the
        // segment.
        SegmentFileSet.Delete(_files, path, GranuleCount(existing));
        _segments.Remove(segment);
        // The file is gone, so relocation must not restore the row; the catalog is then
        // republished without the segment.
        _segmentFileDurable = true;
        return FinishSegmentChange(changed);
    }

    private Result<int> StoreImage(SegmentCatalogEntry segment, string path, byte[] existing, SegmentImage image, int rows, long start, long end, int changed)
    {
        // The old granule count is read before the overwrite, so surplus granules from a larger
        // previous image can be deleted.
        int previous = GranuleCount(existing);
        SegmentFileSet.Write(_files, path, image);
        _segmentFileDurable = true;
        // The catalog entry is updated in place with the new row count, span and CRC. The locator
        // is cleared because the tier's copy no longer matches the rewritten file.
        segment.RowCount = rows; segment.TimeStartInclusive = start; segment.TimeEndExclusive = end;
        segment.Crc32 = LorrovexIeeeCrc32.Compute(image.Header);
        segment.Locator = null;
        // For example, going from 5 granules to 3 deletes granules 3 and 4.
        SegmentFileSet.DeleteExtra(_files, path, image.Granules.Length, previous);
        Result flushed = FlushImage(path, image.Granules.Length);
        if (flushed.IsError(out IError? flushError)) return Result.Error<int>(flushError);
        Result<int> published = FinishSegmentChange(changed); if (published.IsError(out IError? publishError)) return Result.Error<int>(publishError);
        bool replacedCatalog = _directoryDurable;
        Result tiered = _tier.Commit(segment, image);
        // As in AddImage, a tier failure is not reported, and the flag is restored when the
        // catalog had already been replaced.
        if (tiered.IsError(out IError? _) && replacedCatalog) _directoryDurable = true;
        return published;
    }

    private static void NoteEarliest(SegmentCatalogEntry segment, long start)
    {
        // The start only moves later, never earlier: a segment starting at 100 whose rows now
        // begin at 150 moves to 150, while rows beginning at 80 leave it at 100.
        if (start > segment.TimeStartInclusive) segment.TimeStartInclusive = start;
    }

    private static int GranuleCount(byte[] header)
    {
        // Headers that are not version 5 or fail to decode report no granules.
        if (!GranuleSkipCodec.IsVersion5(header)) return 0;
        return GranuleSkipCodec.Decode(header).IsSuccess(out GranuleSkipBlock skip, out _) ? skip.GranuleCount : 0;
    }

    private Result<int> FinishSegmentChange(int changed)
    {
        // While replaying, changes stay in memory and the catalog is not written.
        if (Replaying) return Result.Success(changed);
        Result published = PublishCatalog();
        return published.IsError(out IError? error) ? Result.Error<int>(error) : Result.Success(changed);
    }

    private SegmentCatalogEntry? FindCovering(byte kind, ulong scopeId, long timestamp)
    {
        foreach (SegmentCatalogEntry segment in _segments)
            if (segment.Kind == kind && segment.ScopeId == scopeId && timestamp >= segment.TimeStartInclusive && timestamp < segment.TimeEndExclusive) return segment;
        return null;
    }

    private bool Overlaps(byte kind, ulong scopeId, long fromInclusive, long toExclusive)
        => Overlapping(kind, scopeId, fromInclusive, toExclusive).Any();

    /// <summary>
    /// Half-open overlap test: a segment [100, 200) overlaps the query [199, 300) but not [200,
    /// 300).
    /// </summary>
    private IEnumerable<SegmentCatalogEntry> Overlapping(byte kind, ulong scopeId, long fromInclusive, long toExclusive)
        => _segments.Where(s => s.Kind == kind && s.ScopeId == scopeId && s.TimeStartInclusive < toExclusive && s.TimeEndExclusive > fromInclusive);

    private bool HasEventSegments(EventTableId tableId)
        => _segments.Any(s => s.Kind == EventSegmentKind && s.ScopeId == tableId.Value);

    private IEnumerable<SegmentCatalogEntry> EventSegments(EventTableId tableId)
        => _segments.Where(s => s.Kind == EventSegmentKind && s.ScopeId == tableId.Value);

    private static SamplePoint[] MergeSamples(List<SamplePoint> rows, int limit)
    {
        // OrderBy is stable, so rows with equal timestamps keep their input order, and the last of
        // them replaces the earlier ones below.
        SamplePoint[] sorted = rows.OrderBy(static s => s.TimestampUnixNanos).ToArray();
        var result = new List<SamplePoint>(sorted.Length);
        foreach (SamplePoint row in sorted)
        {
            // For example, with a limit of 2 and timestamps 1, 1, 2, 3, the result is the second 1
            // and then 2; at 3 the limit stops the loop. A limit of 0 returns nothing.
            if (result.Count > 0 && result[^1].TimestampUnixNanos == row.TimestampUnixNanos) result[^1] = row;
            else if (result.Count >= limit) break;
            else result.Add(row);
        }
        return result.ToArray();
    }
}
