using System.Collections.Immutable;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

/// <summary>
/// Resident series shards + metadata. Sequential apply only — callers serialize.
/// </summary>
internal sealed class LiveTimeEngine
{
    /// <summary>
    /// Shards keyed by SeriesId.Value, with _byKey as the reverse map; TryRegister, ApplyRegister,
    /// EvictIfEmpty and Load each update both maps together so a key and its id always resolve to
    /// the same shard.
    /// </summary>
    private readonly Dictionary<ulong, SeriesShard> _byId = [];
    private readonly Dictionary<SeriesKey, SeriesId> _byKey = [];
    /// <summary>
    /// Event tables by id and by schema table name. Names are stored exactly as the schema gives
    /// them and compared ordinally, so lookups are case-sensitive.
    /// </summary>
    private readonly Dictionary<ulong, EventTableShard> _eventTables = [];
    private readonly Dictionary<string, EventTableId> _eventTablesByName =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Id counters start at 1 and only move upward. Load and the Apply* register paths raise them
    /// past any id they see, and eviction never lowers them, so an id is never handed out twice.
    /// </summary>
    private ulong _nextSeriesId = 1;
    private ulong _nextEventTableId = 1;
    /// <summary>
    /// True only between BeginReplay and EndReplay; shards created by replayed register frames
    /// consult it to start in bulk layout like the shards that already existed.
    /// </summary>
    private bool _replaying;
    /// <summary>
    /// Cached aggregates over series samples only; event rows are not counted here. When no samples
    /// are resident the bounds hold the sentinels long.MaxValue and long.MinValue, which lets the
    /// first append overwrite both by plain comparison.
    /// </summary>
    private long _residentRows;
    private long _minSampleTs = long.MaxValue;
    private long _maxSampleTs = long.MinValue;

    public ulong NextSeriesId => _nextSeriesId;
    public ulong NextEventTableId => _nextEventTableId;
    public int ActiveSeriesCount => _byId.Count;
    public int ActiveEventTableCount => _eventTables.Count;

    /// <summary>
    /// Walks every shard on each read, O(series), unlike the cached ActiveSampleRows; both should
    /// agree after any recompute.
    /// </summary>
    public long TotalSampleCount
    {
        get
        {
            long n = 0;
            foreach (SeriesShard s in _byId.Values)
                n += s.Count;
            return n;
        }
    }

    /// <summary>
    /// Also walks every table on each call; ActivePartitionBytes pays this cost too.
    /// </summary>
    public long TotalEventCount
    {
        get
        {
            long n = 0;
            foreach (EventTableShard t in _eventTables.Values)
                n += t.Count;
            return n;
        }
    }

    /// <summary>
    /// Ordered by id and copied into an array, so callers get a stable order that does not depend
    /// on dictionary enumeration and is unaffected by later registrations or evictions.
    /// </summary>
    public IReadOnlyList<SeriesShard> SnapshotShards() =>
        _byId.Values.OrderBy(static s => s.Id.Value).ToArray();

    public IReadOnlyList<EventTableShard> SnapshotEventTables() =>
        _eventTables.Values.OrderBy(static t => t.Id.Value).ToArray();

    /// <summary>
    /// Switch sample shards to the file-walk bulk layout for the duration of
    /// a replay.
    /// </summary>
    public void BeginReplay()
    {
        // The flag is set before existing shards switch, so series or tables registered later in
        // the same replay also start in bulk layout.
        _replaying = true;
        foreach (SeriesShard shard in _byId.Values)
            shard.BeginBulk();
        foreach (EventTableShard table in _eventTables.Values)
            table.BeginBulk();
    }

    /// <summary>
    /// Seal every series back into keyed form — bulk-loaded shards can now be
    /// written to, queried and retained. Derived bounds are recomputed rather
    /// than fused per-append.
    /// </summary>
    public void EndReplay()
    {
        // Shards are sealed before the flag is cleared and the bounds are rebuilt, so the cached
        // count and min/max come from what the sealed shards report rather than from the
        // per-append accounting done during the walk.
        foreach (SeriesShard shard in _byId.Values)
            shard.Seal();
        foreach (EventTableShard table in _eventTables.Values)
            table.Seal();
        _replaying = false;
        RecomputeSampleBounds();
    }

    public void Load(TimePrimaryState state)
    {
        // Load discards every existing shard and mapping; it does not touch the replay flag.
        ArgumentNullException.ThrowIfNull(state);
        _byId.Clear();
        _byKey.Clear();
        _eventTables.Clear();
        _eventTablesByName.Clear();
        // Counters are taken from the state, then raised past the highest id actually present. For
        // example, with NextSeriesId 3 and a shard with id 7, the counter becomes 8, so a stale
        // counter cannot reissue an id.
        _nextSeriesId = state.NextSeriesId;
        _nextEventTableId = state.NextEventTableId;
        foreach (SeriesShard shard in state.SeriesShards)
        {
            _byId[shard.Id.Value] = shard;
            // A later shard with the same key overwrites the earlier key mapping, while both stay
            // in _byId.
            _byKey[shard.Key] = shard.Id;
            if (shard.Id.Value >= _nextSeriesId)
                _nextSeriesId = shard.Id.Value + 1;
        }

        foreach (EventTableShard table in state.EventTables)
        {
            _eventTables[table.Id.Value] = table;
            _eventTablesByName[table.Schema.TableName] = table.Id;
            if (table.Id.Value >= _nextEventTableId)
                _nextEventTableId = table.Id.Value + 1;
        }

        // The cached count and bounds are rebuilt from the loaded shards because the previous
        // values described the discarded state.
        RecomputeSampleBounds();
    }

    /// <summary>Resident sample count across all series, O(1).</summary>
    public long ActiveSampleRows => _residentRows;

    /// <summary>Earliest resident sample, or <see cref="long.MaxValue"/> when empty.</summary>
    public long ActiveSampleMin => _minSampleTs;

    /// <summary>Latest resident sample, or <see cref="long.MinValue"/> when empty.</summary>
    public long ActiveSampleMax => _maxSampleTs;

    /// <summary>
    /// Resident partition memory as primary-state indexes: 24 bytes per sample
    /// row, the UTF-8 series keys, and 16 bytes per event for event tables.
    /// </summary>
    public long ActivePartitionBytes =>
        _residentRows * TimeSegmentLimits.MetricRowBytes +
        ResidentSeriesKeyBytes() +
        TotalEventCount * 16L;

    /// <summary>
    /// Reset the resident sample count and bounds to empty.
    /// </summary>
    public void AccountSamplesCleared()
    {
        // Resets only the cached values; no shard is touched, so the caller must already have
        // emptied the series or the cache will undercount until the next recompute.
        _residentRows = 0;
        _minSampleTs = long.MaxValue;
        _maxSampleTs = long.MinValue;
    }

    /// <summary>
    /// A single removal is treated as the one-nanosecond range [ts, ts+1): for ts = 100 that is
    /// [100, 101) with count 1, which triggers a rescan only if 100 was the cached minimum or
    /// maximum.
    /// </summary>
    public void AccountSampleRemoved(long timestampUnixNanos) =>
        AccountRangeRemoved(1, timestampUnixNanos, timestampUnixNanos + 1L);

    /// <summary>
    /// Restoring counts as a fresh append with added forced to true, so the row count rises by one
    /// and the bounds widen to include the timestamp.
    /// </summary>
    public void AccountSampleRestored(long timestampUnixNanos) =>
        AccountSampleAppended(added: true, timestampUnixNanos);

    public bool TryGetSeriesId(SeriesKey key, out SeriesId id)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Throws on a null key; an unknown key returns false with a default id.
        return _byKey.TryGetValue(key, out id);
    }

    public bool ContainsSeries(SeriesId id) => _byId.ContainsKey(id.Value);

    public bool TryGetSampleCount(SeriesId id, out int count)
    {
        if (_byId.TryGetValue(id.Value, out SeriesShard? shard))
        {
            count = shard.Count;
            return true;
        }

        count = 0;
        return false;
    }

    public void EvictIfEmpty(SeriesId id)
    {
        // Does nothing for an unknown id or a non-empty shard. Cached counts need no change,
        // because an empty shard contributes no rows or bounds.
        if (!_byId.TryGetValue(id.Value, out SeriesShard? shard) || shard.Count != 0)
            return;

        _byId.Remove(id.Value);
        // The key mapping is removed as well, so the same key registered later gets a new, higher
        // id.
        _byKey.Remove(shard.Key);
    }

    public void EvictEmptySeries()
    {
        // Ids are gathered first and then evicted one by one through EvictIfEmpty, which checks
        // emptiness again and also drops the key mapping.
        List<ulong> empty = [];
        foreach ((ulong key, SeriesShard shard) in _byId)
        {
            if (shard.Count == 0)
                empty.Add(key);
        }

        foreach (ulong key in empty)
            EvictIfEmpty(new SeriesId(key));
    }

    /// <summary>
    /// Create a series, or return the existing identity for an identical key.
    /// Registration order is identity order and is never reused.
    /// </summary>
    public Result<SeriesId> TryRegister(SeriesKey key, int maxActiveSeries)
    {
        ArgumentNullException.ThrowIfNull(key);
        // An existing key is returned before the limit check, so re-registering a known series
        // succeeds even when the limit is reached.
        if (_byKey.TryGetValue(key, out SeriesId existing))
            return Result.Success(existing);

        // A limit of zero or less disables the check. With a limit of 100 and 100 active series, a
        // new key fails; evicting empty series frees room.
        if (maxActiveSeries > 0 && _byId.Count >= maxActiveSeries)
        {
            return Result.Error<SeriesId>(
                TimeErrors.Cardinality(
                    $"Active series limit reached ({maxActiveSeries}). Refuse cardinality bomb."));
        }

        // Post-increment: the new series takes the current counter value and the counter moves on
        // by one.
        SeriesId id = new(_nextSeriesId++);
        SeriesShard shard = new(id, key);
        _byId[id.Value] = shard;
        _byKey[key] = id;
        return Result.Success(id);
    }

    public Result ApplyRegister(SeriesId id, SeriesKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Idempotent by id: a frame for an id already present succeeds without comparing its key,
        // so a repeated register frame is harmless.
        if (_byId.ContainsKey(id.Value))
            return Result.Success();

        // The same key arriving under a different id cannot map to two shards, so it is rejected
        // as a frame error instead.
        if (_byKey.ContainsKey(key))
            return Result.Error(TimeErrors.WalFrame("RegisterSeries key collision during replay."));

        SeriesShard shard = new(id, key);
        if (_replaying) // file walk is order-exact, so the bulk layout is safe
            shard.BeginBulk();
        _byId[id.Value] = shard;
        _byKey[key] = id;
        // Keeps the live counter ahead of replayed ids so later TryRegister calls do not collide
        // with them.
        if (id.Value >= _nextSeriesId)
            _nextSeriesId = id.Value + 1;

        return Result.Success();
    }

    public Result TryAppend(SeriesId id, long timestampUnixNanos, double value)
    {
        if (!_byId.TryGetValue(id.Value, out SeriesShard? shard))
            return Result.Error(TimeErrors.NotFound($"Series {id} not found."));

        // Non-finite values are rejected before the shard is touched, so neither the shard nor the
        // cached bounds change. The timestamp itself is not checked here.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return Result.Error(
                TimeErrors.Argument("Sample value must be a finite IEEE-754 number."));
        }

        // Append reports whether a row was added; a false result leaves the count unchanged, but
        // the timestamp still widens the bounds.
        bool added = shard.Append(timestampUnixNanos, value);
        AccountSampleAppended(added, timestampUnixNanos);
        return Result.Success();
    }

    public Result<IReadOnlyList<SamplePoint>> TryQueryRange(
        SeriesId id,
        long fromInclusive,
        long toExclusive,
        int limit)
    {
        if (!_byId.TryGetValue(id.Value, out SeriesShard? shard))
            return Result.Error<IReadOnlyList<SamplePoint>>(TimeErrors.NotFound($"Series {id} not found."));

        // Checks run in this order: unknown series, then an empty or inverted range (for example
        // from = to = 5), then a non-positive limit.
        if (fromInclusive >= toExclusive)
        {
            return Result.Error<IReadOnlyList<SamplePoint>>(
                TimeErrors.Argument("Query range requires fromInclusive < toExclusive."));
        }

        if (limit <= 0)
            return Result.Error<IReadOnlyList<SamplePoint>>(TimeErrors.Argument("Query limit must be > 0."));

        return Result.Success(shard.QueryRange(fromInclusive, toExclusive, limit));
    }

    public Result<SamplePoint?> TryLast(SeriesId id)
    {
        if (!_byId.TryGetValue(id.Value, out SeriesShard? shard))
            return Result.Error<SamplePoint?>(TimeErrors.NotFound($"Series {id} not found."));
        // Succeeds for any known series; the value is whatever LastOrNull yields, which may be
        // null.
        return Result.Success(shard.LastOrNull());
    }

    public Result<int> TryDeleteRange(SeriesId id, long fromInclusive, long toExclusive)
    {
        if (!_byId.TryGetValue(id.Value, out SeriesShard? shard))
            return Result.Error<int>(TimeErrors.NotFound($"Series {id} not found."));

        if (fromInclusive >= toExclusive)
        {
            return Result.Error<int>(
                TimeErrors.Argument("Delete range requires fromInclusive < toExclusive."));
        }

        int removed = shard.DeleteRange(fromInclusive, toExclusive);
        // The actual removed count, not the requested range, drives accounting, so deleting an
        // empty range changes nothing.
        AccountRangeRemoved(removed, fromInclusive, toExclusive);
        return Result.Success(removed);
    }

    public long ApplyRetention(long retainAfterExclusive)
    {
        long removed = 0;
        // The returned total mixes removed samples and removed events from both kinds of shard.
        foreach (SeriesShard shard in _byId.Values)
            removed += shard.ApplyRetention(retainAfterExclusive);
        foreach (EventTableShard table in _eventTables.Values)
            removed += table.ApplyRetention(retainAfterExclusive);
        // Retention removes many rows at once; rescanning the now-trimmed
        // series is cheaper than threading exact per-series removal counts.
        RecomputeSampleBounds();
        return removed;
    }

    /// <summary>
    /// Stops at the first shard or table holding data before the cutoff; series are checked before
    /// event tables.
    /// </summary>
    public bool HasSampleBefore(long retainAfterExclusive)
    {
        foreach (SeriesShard shard in _byId.Values)
        {
            if (shard.HasSampleBefore(retainAfterExclusive))
                return true;
        }

        foreach (EventTableShard table in _eventTables.Values)
        {
            if (table.HasEventBefore(retainAfterExclusive))
                return true;
        }

        return false;
    }

    public bool TryGetEventTableId(string tableName, out EventTableId id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tableName);
        // Throws on a null or whitespace name, and trims the name before lookup.
        return _eventTablesByName.TryGetValue(tableName.Trim(), out id);
    }

    public bool ContainsEventTable(EventTableId id) =>
        _eventTables.ContainsKey(id.Value);

    public Result ApplyRegisterEventTable(EventTableId id, EventTableSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        // Same rules as ApplyRegister: a known id succeeds as a no-op, and a known name under a
        // new id is a frame error.
        if (_eventTables.ContainsKey(id.Value))
            return Result.Success();
        if (_eventTablesByName.ContainsKey(schema.TableName))
            return Result.Error(TimeErrors.WalFrame("RegisterEventTable name collision during replay."));

        EventTableShard shard = new(id, schema);
        if (_replaying) // file walk is order-exact, so the bulk layout is safe
            shard.BeginBulk();
        _eventTables[id.Value] = shard;
        _eventTablesByName[schema.TableName] = id;
        if (id.Value >= _nextEventTableId)
            _nextEventTableId = id.Value + 1;
        return Result.Success();
    }

    public Result<ulong> TryAppendEvent(
        EventTableId tableId,
        long timestampUnixNanos,
        ImmutableArray<LorrovexCellValue> cells)
    {
        if (!_eventTables.TryGetValue(tableId.Value, out EventTableShard? shard))
            return Result.Error<ulong>(TimeErrors.NotFound($"Event table {tableId} not found."));
        // The shard chooses the event id and returns it. Event appends never touch the cached
        // sample count or bounds.
        return shard.TryAppend(timestampUnixNanos, cells);
    }

    public Result ApplyAppendEvent(
        EventTableId tableId,
        ulong eventId,
        long timestampUnixNanos,
        ImmutableArray<LorrovexCellValue> cells)
    {
        if (!_eventTables.TryGetValue(tableId.Value, out EventTableShard? shard))
            return Result.Error(TimeErrors.NotFound($"Event table {tableId} not found."));
        // The replay counterpart of TryAppendEvent: the event id comes from the log instead of
        // being assigned by the shard.
        return shard.ApplyAppend(eventId, timestampUnixNanos, cells);
    }

    public Result<IReadOnlyList<WideEventRecord>> TryQueryEvents(
        EventTableId tableId,
        long fromInclusive,
        long toExclusive,
        int limit)
    {
        if (!_eventTables.TryGetValue(tableId.Value, out EventTableShard? shard))
            return Result.Error<IReadOnlyList<WideEventRecord>>(
                TimeErrors.NotFound($"Event table {tableId} not found."));
        // Validated in the same order as TryQueryRange before the shard is queried.
        if (fromInclusive >= toExclusive)
        {
            return Result.Error<IReadOnlyList<WideEventRecord>>(
                TimeErrors.Argument("Query range requires fromInclusive < toExclusive."));
        }

        if (limit <= 0)
            return Result.Error<IReadOnlyList<WideEventRecord>>(TimeErrors.Argument("Query limit must be > 0."));
        return Result.Success(shard.QueryRange(fromInclusive, toExclusive, limit));
    }

    public Result<IReadOnlyList<WideEventRecord>> TryLookupInverted(
        EventTableId tableId,
        ushort fieldOrdinal,
        string exactValue,
        int limit)
    {
        if (!_eventTables.TryGetValue(tableId.Value, out EventTableShard? shard))
            return Result.Error<IReadOnlyList<WideEventRecord>>(
                TimeErrors.NotFound($"Event table {tableId} not found."));
        // Argument checks for the lookup are left entirely to the shard; only the table's
        // existence is checked here.
        return shard.TryLookupInverted(fieldOrdinal, exactValue, limit);
    }

    public Result<IReadOnlyList<WideEventRecord>> TryLookupInvertedInTimeRange(
        EventTableId tableId,
        ushort fieldOrdinal,
        string exactValue,
        long fromInclusive,
        long toExclusive,
        int limit)
    {
        if (!_eventTables.TryGetValue(tableId.Value, out EventTableShard? shard))
            return Result.Error<IReadOnlyList<WideEventRecord>>(
                TimeErrors.NotFound($"Event table {tableId} not found."));
        return shard.TryLookupInvertedInTimeRange(
            fieldOrdinal,
            exactValue,
            fromInclusive,
            toExclusive,
            limit);
    }

    public Result<IReadOnlyList<EventSearchHit>> TrySearchFullText(
        EventTableId tableId,
        ushort fieldOrdinal,
        string query,
        int limit)
    {
        if (!_eventTables.TryGetValue(tableId.Value, out EventTableShard? shard))
            return Result.Error<IReadOnlyList<EventSearchHit>>(
                TimeErrors.NotFound($"Event table {tableId} not found."));
        return shard.TrySearchFullText(fieldOrdinal, query, limit);
    }

    /// <summary>
    /// Immutable schema read for an event table.
    /// </summary>
    /// <returns>
    /// The schema for <paramref name="tableId"/>, or <c>null</c> when the
    /// table is unknown.
    /// </returns>
    public EventTableSchema? TryGetEventSchema(EventTableId tableId) =>
        _eventTables.TryGetValue(tableId.Value, out EventTableShard? shard)
            ? shard.Schema
            : null;

    public Result TryValidateEventCells(EventTableId tableId, ImmutableArray<LorrovexCellValue> cells)
    {
        if (!_eventTables.TryGetValue(tableId.Value, out EventTableShard? shard))
            return Result.Error(TimeErrors.NotFound($"Event table {tableId} not found."));
        // Checks cells against the table's schema without storing anything.
        return shard.ValidateCells(cells);
    }

    public Result<ulong> TryPeekNextEventId(EventTableId tableId)
    {
        if (!_eventTables.TryGetValue(tableId.Value, out EventTableShard? shard))
            return Result.Error<ulong>(TimeErrors.NotFound($"Event table {tableId} not found."));
        // Reads the shard's next event id without appending.
        return Result.Success(shard.PeekNextEventId);
    }

    public Result ApplyWalFrame(TimeWalOp op, byte[] payload)
    {
        // A null payload throws rather than returning an error; an op with no case becomes a WAL
        // frame error that carries its numeric value.
        ArgumentNullException.ThrowIfNull(payload);

        return op switch
        {
            TimeWalOp.RegisterSeries => ApplyWalRegister(payload),
            TimeWalOp.Append => ApplyWalAppend(payload),
            TimeWalOp.DeleteRange => ApplyWalDeleteRange(payload),
            TimeWalOp.Retention => ApplyWalRetention(payload),
            TimeWalOp.AppendBatch => ApplyWalAppendBatch(payload),
            TimeWalOp.RegisterEventTable => ApplyWalRegisterEventTable(payload),
            TimeWalOp.AppendEvent => ApplyWalAppendEvent(payload),
            TimeWalOp.AppendEventBatch => ApplyWalAppendEventBatch(payload),
            _ => Result.Error(TimeErrors.WalFrame($"Unsupported WAL op {(byte)op}.")),
        };
    }

    /// <summary>
    /// The whole batch is decoded before anything is applied, and the schema is looked up once for
    /// all rows. Rows are then decoded and applied in order; the first failure returns its error,
    /// and rows applied before it remain in place.
    /// </summary>
    private Result ApplyWalAppendEventBatch(byte[] payload)
    {
        Result<(EventTableId tableId, List<(ulong eventId, long timestamp, byte[] cellBytes)> rows)> decoded =
            EventWalCodec.DecodeAppendBatch(payload);
        if (!decoded.IsSuccess(out (EventTableId tableId, List<(ulong eventId, long timestamp, byte[] cellBytes)> rows) value, out IError? error))
            return Result.Error(error!);

        EventTableSchema? schema = TryGetEventSchema(value.tableId);
        if (schema is null)
            return Result.Error(TimeErrors.NotFound($"Event table {value.tableId} not found."));

        foreach ((ulong eventId, long timestamp, byte[] cellBytes) row in value.rows)
        {
            Result<ImmutableArray<LorrovexCellValue>> cellsResult =
                LorrovexSlabV2Codec.TryDecodeRowBody(schema.TypeDescriptor, row.cellBytes);
            if (!cellsResult.IsSuccess(out ImmutableArray<LorrovexCellValue> cells, out IError? cellsError))
                return Result.Error(cellsError!);

            Result applied = ApplyAppendEvent(value.tableId, row.eventId, row.timestamp, cells);
            if (applied.IsError(out IError? applyError))
                return Result.Error(applyError!);
        }

        return Result.Success();
    }

    /// <summary>
    /// Decodes the frame and applies it through ApplyRegisterEventTable, so replay gets the same id
    /// and name collision rules.
    /// </summary>
    private Result ApplyWalRegisterEventTable(byte[] payload)
    {
        Result<(EventTableId id, EventTableSchema schema)> decoded =
            EventWalCodec.DecodeRegister(payload);
        if (!decoded.IsSuccess(out (EventTableId id, EventTableSchema schema) value, out IError? error))
            return Result.Error(error!);
        return ApplyRegisterEventTable(value.id, value.schema);
    }

    /// <summary>
    /// Cells are logged as encoded bytes and decoded against the table's current type descriptor,
    /// so the table must already be registered earlier in the log.
    /// </summary>
    private Result ApplyWalAppendEvent(byte[] payload)
    {
        Result<(EventTableId tableId, ulong eventId, long timestamp, byte[] cellBytes)> decoded =
            EventWalCodec.DecodeAppend(payload);
        if (!decoded.IsSuccess(
                out (EventTableId tableId, ulong eventId, long timestamp, byte[] cellBytes) value,
                out IError? error))
        {
            return Result.Error(error!);
        }

        EventTableSchema? schema = TryGetEventSchema(value.tableId);
        if (schema is null)
            return Result.Error(TimeErrors.NotFound($"Event table {value.tableId} not found."));

        Result<ImmutableArray<LorrovexCellValue>> cellsResult =
            LorrovexSlabV2Codec.TryDecodeRowBody(schema.TypeDescriptor, value.cellBytes);
        if (!cellsResult.IsSuccess(out ImmutableArray<LorrovexCellValue> cells, out IError? cellsError))
            return Result.Error(cellsError!);

        return ApplyAppendEvent(value.tableId, value.eventId, value.timestamp, cells);
    }

    /// <summary>
    /// Decodes the frame and applies it through ApplyRegister with the same idempotence and
    /// collision rules.
    /// </summary>
    private Result ApplyWalRegister(byte[] payload)
    {
        Result<(SeriesId id, SeriesKey key)> decoded = TimeWal.DecodeRegister(payload);
        if (!decoded.IsSuccess(out (SeriesId id, SeriesKey key) value, out IError? error))
            return Result.Error(error!);
        return ApplyRegister(value.id, value.key);
    }

    /// <summary>
    /// Replay goes through the live TryAppend, so finite-value validation and count accounting are
    /// identical for logged and live appends.
    /// </summary>
    private Result ApplyWalAppend(byte[] payload)
    {
        Result<(SeriesId id, long timestamp, double value)> decoded = TimeWal.DecodeAppend(payload);
        if (!decoded.IsSuccess(out (SeriesId id, long timestamp, double value) value, out IError? error))
            return Result.Error(error!);
        return TryAppend(value.id, value.timestamp, value.value);
    }

    /// <summary>
    /// The removed count is dropped; only a decode or delete error reaches the caller.
    /// </summary>
    private Result ApplyWalDeleteRange(byte[] payload)
    {
        Result<(SeriesId id, long from, long to)> decoded = TimeWal.DecodeDeleteRange(payload);
        if (!decoded.IsSuccess(out (SeriesId id, long from, long to) value, out IError? error))
            return Result.Error(error!);

        Result<int> deleted = TryDeleteRange(value.id, value.from, value.to);
        return deleted.IsError(out IError? deleteError) ? Result.Error(deleteError!) : Result.Success();
    }

    /// <summary>
    /// The cutoff is applied to series and event tables alike; the removed total is discarded.
    /// </summary>
    private Result ApplyWalRetention(byte[] payload)
    {
        Result<long> decoded = TimeWal.DecodeRetention(payload);
        if (!decoded.IsSuccess(out long retainAfter, out IError? error))
            return Result.Error(error!);
        ApplyRetention(retainAfter);
        return Result.Success();
    }

    /// <summary>
    /// Every point in a batch targets one series. Points are appended in order, and the first
    /// failure returns while earlier points stay applied.
    /// </summary>
    private Result ApplyWalAppendBatch(byte[] payload)
    {
        Result<(SeriesId id, SamplePoint[] points)> decoded = TimeWal.DecodeAppendBatch(payload);
        if (!decoded.IsSuccess(out (SeriesId id, SamplePoint[] points) value, out IError? error))
            return Result.Error(error!);

        foreach (SamplePoint point in value.points)
        {
            Result applied = TryAppend(value.id, point.TimestampUnixNanos, point.Value);
            if (applied.IsError(out IError? itemError))
                return Result.Error(itemError!);
        }

        return Result.Success();
    }

    /// <summary>
    /// Fuse the cached bounds with a new resident sample. Samples normally
    /// arrive in ascending time per series, so this is branch-cheap and avoids
    /// a full O(series) recompute per append.
    /// </summary>
    private void AccountSampleAppended(bool added, long timestampUnixNanos)
    {
        // Starting from the empty sentinels, an append at ts = 50 sets both min and max to 50; a
        // later append at 40 moves only the min.
        if (added)
            _residentRows++;
        if (timestampUnixNanos < _minSampleTs)
            _minSampleTs = timestampUnixNanos;
        if (timestampUnixNanos > _maxSampleTs)
            _maxSampleTs = timestampUnixNanos;
    }

    /// <summary>
    /// Account for <paramref name="count"/> removed samples spanning
    /// <c>[from, to)</c>. The count and any emptied bound are cheap to fix;
    /// tightening a bound still touching the removed range costs one rescan,
    /// because a removal can move the true bounds without emptying the series.
    /// </summary>
    private void AccountRangeRemoved(int count, long fromInclusive, long toExclusive)
    {
        // A zero or negative count is a no-op, so failed or empty deletes never move the cache.
        if (count <= 0)
            return;

        _residentRows -= count;
        // When the count drops to zero or below, the bounds are reset to the empty sentinels
        // without scanning.
        if (_residentRows <= 0)
        {
            AccountSamplesCleared();
            return;
        }

        // A rescan happens only if the removed range could contain a bound. With min 100 and max
        // 900, deleting [300,400) skips it; deleting [50,150) rescans because 50 <= 100; deleting
        // [800,901) rescans because 901 > 900, while [800,900) does not, since 900 is exclusive.
        if (fromInclusive <= _minSampleTs || toExclusive > _maxSampleTs)
            RecomputeSampleBounds();
    }

    /// <summary>
    /// Rescan the series for the resident count and extreme timestamps. Used at
    /// rebuild, and after removals (delete/retention) that can move the true
    /// bounds without emptying the series.
    /// </summary>
    private void RecomputeSampleBounds()
    {
        _residentRows = 0;
        _minSampleTs = long.MaxValue;
        _maxSampleTs = long.MinValue;
        foreach (SeriesShard shard in _byId.Values)
        {
            // Empty shards are skipped so their earliest and latest timestamps never enter the
            // bounds.
            if (shard.Count == 0)
                continue;
            _residentRows += shard.Count;
            if (shard.EarliestTimestamp < _minSampleTs)
                _minSampleTs = shard.EarliestTimestamp;
            if (shard.LatestTimestamp > _maxSampleTs)
                _maxSampleTs = shard.LatestTimestamp;
        }
    }

    /// <summary>
    /// Counts the UTF-8 bytes of each key's string form and is recomputed on every call, O(series).
    /// </summary>
    private long ResidentSeriesKeyBytes()
    {
        long total = 0;
        foreach (SeriesShard shard in _byId.Values)
            total += System.Text.Encoding.UTF8.GetByteCount(shard.Key.ToString());
        return total;
    }
}
