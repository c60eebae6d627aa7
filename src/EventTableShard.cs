/*
 * Keeps one event table in memory as a list of records ordered by timestamp, plus optional
 * per-field indexes that store row positions in that list. An append first checks the cells
 * against the schema. A row that lands at the tail is indexed on its own. A row inserted earlier
 * in the list forces every index to be rebuilt, because all later positions shift by one. Removal,
 * retention, loading and bulk sealing also rebuild the indexes from scratch. Exact-value lookups,
 * time-range queries and text searches turn stored positions back into records through the list.
 */
using System.Collections.Immutable;
using LorrovexWire;
using Robotico.Result;

namespace SelroRo.Storage;

/// <summary>
/// In-memory append log plus per-field inverted and text indexes for one event table. Single-threaded.
/// </summary>
internal sealed class EventTableShard
{
    /// <summary>
    /// Ascending by timestamp outside bulk mode; every index stores positions into this list, so
    /// any insert or removal before the tail makes those positions stale.
    /// </summary>
    private readonly List<WideEventRecord> _events = [];
    /// <summary>
    /// Keyed by field ordinal: exact string value to ascending row positions, with case-sensitive
    /// ordinal keys; only fields marked Inverted get an entry.
    /// </summary>
    private readonly Dictionary<ushort, Dictionary<string, List<int>>> _inverted = [];
    /// <summary>
    /// Keyed by field ordinal for FullText and Ngram fields; each backend maps text to row
    /// positions.
    /// </summary>
    private readonly Dictionary<ushort, IFullTextSearchBackend> _fullText = [];
    /// <summary>
    /// Id the next TryAppend hands out; explicit ids from ApplyAppend and LoadEvents push it to one
    /// past the largest id seen.
    /// </summary>
    private ulong _nextEventId = 1;

    public EventTableShard(EventTableId id, EventTableSchema schema)
    {
        Id = id;
        Schema = schema;
        // Fields with IndexKind None get no structure; Ngram fields use 3-character windows.
        for (ushort ordinal = 0; ordinal < schema.Fields.Length; ordinal++)
        {
            var kind = schema.Fields[ordinal].IndexKind;
            if (kind == EventFieldIndexKind.Inverted)
            {
                _inverted[ordinal] = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            }
            else if (kind == EventFieldIndexKind.FullText)
            {
                _fullText[ordinal] = new TokenInvertedFullTextBackend();
            }
            else if (kind == EventFieldIndexKind.Ngram)
            {
                _fullText[ordinal] = new NgramFullTextBackend(3);
            }
        }
    }

    public EventTableId Id { get; }

    public EventTableSchema Schema { get; }

    public int Count => _events.Count;

    /// <summary>
    /// Needs at least one event; on an empty list the indexer throws ArgumentOutOfRangeException.
    /// </summary>
    public long EarliestTimestamp => _events[0].TimestampUnixNanos;

    /// <summary>
    /// Same precondition as EarliestTimestamp, using the last row of the timestamp-ordered list.
    /// </summary>
    public long LatestTimestamp => _events[^1].TimestampUnixNanos;

    public ulong PeekNextEventId => _nextEventId;

    /// <summary>WAL replay: keep append ids above recovered peak after <see cref="ApplyAppend"/> sets them.</summary>
    public void RestoreNextEventId(ulong nextEventId)
    {
        // Only raises the counter, so replaying a lower value can never cause ids to be issued
        // twice.
        if (nextEventId > _nextEventId)
        {
            _nextEventId = nextEventId;
        }
    }

    /// <summary>
    /// Requires exactly one cell per schema field, and each non-null cell's wire type must equal
    /// its field's type; null cells pass for any type. Example: schema [String, Int64] with cells
    /// [null, String] fails at Cell[1].
    /// </summary>
    public Result ValidateCells(ImmutableArray<LorrovexCellValue> cells)
    {
        if (cells.Length != Schema.Fields.Length)
        {
            return Result.Error(TimeErrors.Argument(
                $"Expected {Schema.Fields.Length} cells, got {cells.Length}."));
        }

        for (var i = 0; i < cells.Length; i++)
        {
            var expected = Schema.Fields[i].WireType;
            if (!cells[i].IsNull && cells[i].WireType != expected)
            {
                return Result.Error(TimeErrors.Argument(
                    $"Cell[{i}] wire type {cells[i].WireType} does not match schema {expected}."));
            }
        }

        return Result.Success();
    }

    public Result<ulong> TryAppend(long timestampUnixNanos, ImmutableArray<LorrovexCellValue> cells)
    {
        var validated = ValidateCells(cells);
        if (validated.IsError(out var validatedError))
        {
            return Result.Error<ulong>(validatedError);
        }

        // ApplyAppend repeats the validation that just passed, and its eventId check leaves the
        // counter as incremented here because eventId is below it.
        var eventId = _nextEventId++;
        if (ApplyAppend(eventId, timestampUnixNanos, cells).IsError(out var applyError))
        {
            return Result.Error<ulong>(applyError);
        }

        return Result.Success(eventId);
    }

    /// <summary>Bulk import: append without per-row timeline insert; call <see cref="Seal"/> before search or queries.</summary>
    public void BeginBulk()
    {
        // While this flag is set, ApplyAppend only appends at the tail, so ordering and indexes
        // are stale until Seal; QueryRange and lookups depend on both.
        _bulk = true;
    }

    public void Seal()
    {
        // Does nothing unless BeginBulk was called, so calling Seal without a bulk phase leaves
        // the shard untouched.
        if (!_bulk)
        {
            return;
        }

        _bulk = false;
        if (_events.Count > 1)
        {
            var snapshot = _events.ToArray();
            _events.Clear();
            // OrderBy is a stable sort, so rows with equal timestamps keep the order in which they
            // were appended.
            foreach (var e in snapshot.OrderBy(static e => e.TimestampUnixNanos))
            {
                _events.Add(e);
            }
        }

        // Sorting moved rows, so every stored position is recomputed from the new order.
        RebuildIndexes();
    }

    private bool _bulk;

    /// <summary>
    /// Serves both TryAppend and replay with a recovered id; in every path the counter is raised to
    /// one past eventId when eventId has reached it.
    /// </summary>
    public Result ApplyAppend(ulong eventId, long timestampUnixNanos, ImmutableArray<LorrovexCellValue> cells)
    {
        var validated = ValidateCells(cells);
        if (validated.IsError(out var validatedError))
        {
            return Result.Error(validatedError);
        }

        var record = new WideEventRecord(eventId, timestampUnixNanos, cells);
        if (_bulk)
        {
            _events.Add(record);
            if (eventId >= _nextEventId)
            {
                _nextEventId = eventId + 1;
            }

            return Result.Success();
        }

        // Example: timestamps [10, 20, 20, 30]; a new row at 20 gets index 3 and is inserted,
        // while a row at 40 gets index 4, which equals Count, so it takes the tail path.
        var insertAt = FindInsertIndex(timestampUnixNanos);
        if (insertAt < _events.Count)
        {
            _events.Insert(insertAt, record);
            if (eventId >= _nextEventId)
            {
                _nextEventId = eventId + 1;
            }

            // Every row after insertAt moved up one position, so all indexes are rebuilt; an
            // out-of-order append costs a full re-index.
            RebuildIndexes();
            return Result.Success();
        }

        _events.Add(record);
        if (eventId >= _nextEventId)
        {
            _nextEventId = eventId + 1;
        }

        // A tail append leaves existing positions valid, so only the new row is indexed.
        IndexRecord(_events.Count - 1, record);
        return Result.Success();
    }

    /// <summary>
    /// Linear scan that depends on timestamp order: it skips rows before fromInclusive and stops at
    /// the first row at or past toExclusive, or at limit. It returns an empty list for a
    /// non-positive limit, an empty table or an empty range.
    /// </summary>
    public IReadOnlyList<WideEventRecord> QueryRange(long fromInclusive, long toExclusive, int limit)
    {
        if (limit <= 0 || _events.Count == 0 || fromInclusive >= toExclusive)
        {
            return [];
        }

        var results = new List<WideEventRecord>(Math.Min(limit, _events.Count));
        foreach (var e in _events)
        {
            if (e.TimestampUnixNanos < fromInclusive)
            {
                continue;
            }

            if (e.TimestampUnixNanos >= toExclusive)
            {
                break;
            }

            results.Add(e);
            if (results.Count >= limit)
            {
                break;
            }
        }

        return results;
    }

    /// <summary>
    /// Errors when the field has no inverted index or limit is not positive; an unknown value is a
    /// successful empty result.
    /// </summary>
    public Result<IReadOnlyList<WideEventRecord>> TryLookupInverted(ushort fieldOrdinal, string exactValue, int limit)
    {
        if (!_inverted.TryGetValue(fieldOrdinal, out var map))
        {
            return Result.Error<IReadOnlyList<WideEventRecord>>(
                TimeErrors.Argument($"Field ordinal {fieldOrdinal} is not inverted-indexed."));
        }

        if (limit <= 0)
        {
            return Result.Error<IReadOnlyList<WideEventRecord>>(TimeErrors.Argument("Lookup limit must be > 0."));
        }

        if (!map.TryGetValue(exactValue, out var rowIndexes) || rowIndexes.Count == 0)
        {
            return Result.Success<IReadOnlyList<WideEventRecord>>([]);
        }

        // Newest events first.
        var takeFrom = rowIndexes.Count - 1;
        var results = new List<WideEventRecord>(Math.Min(limit, rowIndexes.Count));
        // Walks the posting list backwards. Example: positions [2, 5, 9] with limit 2 yield rows 9
        // then 5.
        for (var i = takeFrom; i >= 0 && results.Count < limit; i--)
        {
            results.Add(_events[rowIndexes[i]]);
        }

        return Result.Success<IReadOnlyList<WideEventRecord>>(results);
    }

    public Result<IReadOnlyList<WideEventRecord>> TryLookupInvertedInTimeRange(
        ushort fieldOrdinal,
        string exactValue,
        long fromInclusive,
        long toExclusive,
        int limit)
    {
        if (!_inverted.TryGetValue(fieldOrdinal, out var map))
        {
            return Result.Error<IReadOnlyList<WideEventRecord>>(
                TimeErrors.Argument($"Field ordinal {fieldOrdinal} is not inverted-indexed."));
        }

        if (limit <= 0)
        {
            return Result.Error<IReadOnlyList<WideEventRecord>>(TimeErrors.Argument("Lookup limit must be > 0."));
        }

        if (fromInclusive >= toExclusive || !map.TryGetValue(exactValue, out var rowIndexes) || rowIndexes.Count == 0)
        {
            return Result.Success<IReadOnlyList<WideEventRecord>>([]);
        }

        // Posting lists are in append order; rows are timestamp-ordered, so event time is
        // non-decreasing along the list. Jump to the first candidate, then walk forward.
        var start = LowerBoundByEventTime(rowIndexes, fromInclusive);
        // Capacity is capped by the postings left after start, which is zero when every posting is
        // before fromInclusive.
        var results = new List<WideEventRecord>(Math.Min(limit, rowIndexes.Count - start));
        for (var i = start; i < rowIndexes.Count; i++)
        {
            var e = _events[rowIndexes[i]];
            if (e.TimestampUnixNanos >= toExclusive)
            {
                break;
            }

            results.Add(e);
            if (results.Count >= limit)
            {
                break;
            }
        }

        return Result.Success<IReadOnlyList<WideEventRecord>>(results);
    }

    /// <summary>First posting index whose event timestamp >= <paramref name="fromInclusive"/> (list ascending by time).</summary>
    private int LowerBoundByEventTime(List<int> rowIndexes, long fromInclusive)
    {
        // Binary search over event time reached through the positions. Example: positions [1, 4,
        // 7] with timestamps 10, 20, 30 and fromInclusive 15 give 1 (row 4). If every timestamp is
        // below the bound, the result is Count and the caller's loop does not run.
        int lo = 0, hi = rowIndexes.Count;
        while (lo < hi)
        {
            var mid = lo + (hi - lo) / 2;
            if (_events[rowIndexes[mid]].TimestampUnixNanos < fromInclusive)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }

    public Result<IReadOnlyList<EventSearchHit>> TrySearchFullText(ushort fieldOrdinal, string query, int limit)
    {
        if (!_fullText.TryGetValue(fieldOrdinal, out var backend))
        {
            return Result.Error<IReadOnlyList<EventSearchHit>>(
                TimeErrors.Argument($"Field ordinal {fieldOrdinal} is not full-text indexed (FullText or Ngram)."));
        }

        if (limit <= 0)
        {
            return Result.Error<IReadOnlyList<EventSearchHit>>(TimeErrors.Argument("Search limit must be > 0."));
        }

        // Row positions come from the backend and are mapped to hits in the order it returns them.
        var rowIndexes = backend.Search(query, limit);
        if (rowIndexes.Count == 0)
        {
            return Result.Success<IReadOnlyList<EventSearchHit>>([]);
        }

        var hits = new List<EventSearchHit>(rowIndexes.Count);
        // Every hit in one call shares a single score: 1.0 for Ngram fields, otherwise the number
        // of distinct query tokens. Example: "error Error disk" tokenizes to error, error, disk,
        // which scores 2.
        var score = Schema.Fields[fieldOrdinal].IndexKind == EventFieldIndexKind.Ngram
            ? 1.0
            : EstimateTokenScore(query);
        foreach (var rowIndex in rowIndexes)
        {
            var record = _events[rowIndex];
            hits.Add(new EventSearchHit(record.EventId, record.TimestampUnixNanos, score));
        }

        return Result.Success<IReadOnlyList<EventSearchHit>>(hits);
    }

    public int ApplyRetention(long retainAfterExclusive)
    {
        // Removes every event strictly older than the cutoff; an event exactly at the cutoff is
        // kept. Indexes are rebuilt only when something was removed.
        var removed = _events.RemoveAll(e => e.TimestampUnixNanos < retainAfterExclusive);
        if (removed > 0)
        {
            RebuildIndexes();
        }

        return removed;
    }

    public bool HasEventBefore(long retainAfterExclusive)
    {
        // Checks every row rather than only the first, so the answer does not depend on the list
        // being sorted.
        foreach (var e in _events)
        {
            if (e.TimestampUnixNanos < retainAfterExclusive)
            {
                return true;
            }
        }

        return false;
    }

    public bool TryRemoveEvent(ulong eventId, out WideEventRecord? record)
    {
        // Linear search by id; removing a row shifts later positions, hence the full rebuild.
        var index = _events.FindIndex(e => e.EventId == eventId);
        if (index < 0)
        {
            record = null;
            return false;
        }

        record = _events[index];
        _events.RemoveAt(index);
        RebuildIndexes();
        return true;
    }

    public void ClearEvents()
    {
        // _nextEventId is left unchanged, so ids issued after clearing continue from the previous
        // counter.
        _events.Clear();
        // Release the (now much smaller) backing array instead of keeping the old peak capacity forever.
        _events.TrimExcess();
        foreach (var map in _inverted.Values)
        {
            map.Clear();
            map.TrimExcess();
        }

        foreach (var backend in _fullText.Values)
        {
            backend.Clear();
        }
    }

    /// <summary>
    /// Copies into a new array, so the caller's snapshot is unaffected by later changes to the
    /// shard.
    /// </summary>
    public IReadOnlyList<WideEventRecord> SnapshotEvents() => _events.ToArray();

    public void LoadEvents(IEnumerable<WideEventRecord> events)
    {
        // Replaces all rows. Input is sorted by timestamp, then id. The counter ends one past the
        // largest loaded id, or 1 when none are loaded.
        _events.Clear();
        _nextEventId = 1;
        foreach (var e in events.OrderBy(static e => e.TimestampUnixNanos).ThenBy(static e => e.EventId))
        {
            _events.Add(e);
            if (e.EventId >= _nextEventId)
            {
                _nextEventId = e.EventId + 1;
            }
        }

        RebuildIndexes();
    }

    private static double EstimateTokenScore(string query)
    {
        // Tokenize lowercases, so case variants of a word count once; a query with no letters or
        // digits still scores 1.0.
        var distinctTokens = EventTextTokenizer.Tokenize(query).Distinct(StringComparer.Ordinal).Count();
        return distinctTokens > 0 ? distinctTokens : 1.0;
    }

    private int FindInsertIndex(long timestampUnixNanos)
    {
        // Upper bound: returns the first position whose timestamp is greater than the given one,
        // so a new row goes after existing rows with the same timestamp.
        int lo = 0, hi = _events.Count;
        while (lo < hi)
        {
            var mid = lo + (hi - lo) / 2;
            if (_events[mid].TimestampUnixNanos <= timestampUnixNanos)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }

    private void RebuildIndexes()
    {
        foreach (var map in _inverted.Values)
        {
            map.Clear();
        }

        foreach (var backend in _fullText.Values)
        {
            backend.Clear();
        }

        for (var i = 0; i < _events.Count; i++)
        {
            IndexRecord(i, _events[i]);
        }
    }

    internal void CopyInverted(
        List<(ushort Field, int Terms)> fields,
        List<(string Term, int[] Rows)> terms)
    {
        // Flattens inverted indexes into shared lists: for each field, in dictionary enumeration
        // order, one (field, term count) entry is followed by that many term entries, so a reader
        // splits terms by the counts. Row arrays are copies.
        foreach (var (field, map) in _inverted)
        {
            fields.Add((field, map.Count));
            foreach (var (term, rows) in map)
            {
                terms.Add((term, rows.ToArray()));
            }
        }
    }

    internal void CopyText(
        List<(ushort Field, byte Kind, int Terms, int Texts)> fields,
        List<(string Term, int[] Rows)> terms,
        List<(int Row, string Text)> texts)
    {
        foreach (var (field, backend) in _fullText)
        {
            // The counts for each field are the growth of the shared lists around its backend's
            // exports; the kind byte records FullText or Ngram for each field.
            var termStart = terms.Count;
            var textStart = texts.Count;
            backend.ExportTerms(terms);
            backend.ExportTexts(texts);
            fields.Add((
                field,
                (byte)Schema.Fields[field].IndexKind,
                terms.Count - termStart,
                texts.Count - textStart));
        }
    }

    private void IndexRecord(int index, WideEventRecord record)
    {
        // index is the row's position in _events, the value every index stores.
        for (ushort fieldOrdinal = 0; fieldOrdinal < Schema.Fields.Length; fieldOrdinal++)
        {
            var kind = Schema.Fields[fieldOrdinal].IndexKind;
            if (kind == EventFieldIndexKind.None)
            {
                continue;
            }

            // Only String and Json cells are indexed; nulls and other wire types are
            // skipped, so those rows cannot be found by lookup or search.
            if (!TryGetString(record.Cells[fieldOrdinal], out var text) || text is null)
            {
                continue;
            }

            // Inverted postings are appended in row order, so each list stays ascending by
            // position and, outside bulk mode, by event time.
            if (kind == EventFieldIndexKind.Inverted
                && _inverted.TryGetValue(fieldOrdinal, out var map))
            {
                if (!map.TryGetValue(text, out var rows))
                {
                    rows = [];
                    map[text] = rows;
                }

                rows.Add(index);
                continue;
            }

            if ((kind == EventFieldIndexKind.FullText || kind == EventFieldIndexKind.Ngram)
                && _fullText.TryGetValue(fieldOrdinal, out var backend))
            {
                backend.Index(index, text);
            }
        }
    }

    private static bool TryGetString(LorrovexCellValue cell, out string? text)
    {
        // Only non-null String and Json cells produce text; every other case reports false.
        if (cell.IsNull)
        {
            text = null;
            return false;
        }

        if (cell.WireType == LorrovexWireType.String)
        {
            text = cell.GetUtf8String();
            return true;
        }

        if (cell.WireType == LorrovexWireType.Json)
        {
            text = cell.GetJsonUtf8String();
            return true;
        }

        text = null;
        return false;
    }
}
