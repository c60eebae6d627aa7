/*
 * Answers reads against one encoded event segment held as a byte array: time-range scans,
 * exact-value lookups on inverted-indexed fields (newest first or within a time window) and
 * full-text search. Each public entry checks the schema field and the limit first. Open then
 * decodes the column of timestamps, row offsets, file bytes and posting start through
 * EventPostingCodec. Posting reads use a BinaryReader positioned at InvertedAt, which walks the
 * inverted section and then the text section in that fixed order. Matching row indexes become
 * records through ReadRecord, which decodes the row slab at the stored offset.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using LorrovexWire;
using LorrovexWire.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

internal static partial class EventSegmentAccess
{
    /// <summary>
    /// Ceiling on field and term counts read from the posting stream; larger counts are rejected
    /// before any loop runs.
    /// </summary>
    private const int MaxItems = 10000000;

    /// <summary>
    /// Returns up to limit records whose timestamps fall in [fromInclusive, toExclusive), in stored
    /// row order. Unlike the lookups, a non-positive limit, an empty segment or an empty window
    /// gives an empty list rather than an error.
    /// </summary>
    public static Result<IReadOnlyList<WideEventRecord>> QueryRange(
        EventTableSchema schema,
        byte[] bytes,
        long fromInclusive,
        long toExclusive,
        int limit)
    {
        if (!Open(schema, bytes).IsSuccess(out var column, out var failure)) return Result.Error<IReadOnlyList<WideEventRecord>>(failure!);
        if (limit <= 0 || column!.Timestamps.Length == 0 || fromInclusive >= toExclusive) return Result.Success<IReadOnlyList<WideEventRecord>>([]);

        // FindRange yields a start row and an exclusive end row; e.g. start 3 and end 10 with
        // limit 5 gives count 5 and reads rows 3 through 7.
        var (start, found) = TimestampColumnScan.FindRange(column.Timestamps, fromInclusive, toExclusive);
        int count = found - start;
        if (count > limit) count = limit;
        var rows = new List<WideEventRecord>(count);
        for (int offset = 0; offset < count; offset++)
        {
            // The first record that fails to decode aborts the whole query with its error, and
            // rows already read are dropped.
            if (!ReadRecord(schema, column, start + offset).IsSuccess(out var row, out var error)) return Result.Error<IReadOnlyList<WideEventRecord>>(error!);
            rows.Add(row!);
        }
        return Result.Success<IReadOnlyList<WideEventRecord>>(rows);
    }

    /// <summary>
    /// Returns up to limit records whose inverted-indexed field equals exactValue under ordinal
    /// string comparison, later rows first. The argument checks run before the segment is decoded,
    /// so a bad ordinal or limit fails without touching the bytes.
    /// </summary>
    public static Result<IReadOnlyList<WideEventRecord>> LookupInverted(
        EventTableSchema schema,
        byte[] bytes,
        ushort fieldOrdinal,
        string exactValue,
        int limit)
    {
        if (!IsInverted(schema, fieldOrdinal, out var error)) return Result.Error<IReadOnlyList<WideEventRecord>>(error!);
        if (limit <= 0) return Result.Error<IReadOnlyList<WideEventRecord>>(TimeErrors.Argument("Lookup limit must be > 0."));
        if (!Open(schema, bytes).IsSuccess(out var column, out var openError)) return Result.Error<IReadOnlyList<WideEventRecord>>(openError!);
        // Guard turns end-of-stream and parse exceptions from the posting reader into a truncation
        // error.
        return Guard(() => ReadRecent(schema, column!, fieldOrdinal, exactValue, limit));
    }

    /// <summary>
    /// Same as LookupInverted, but keeps only matches whose timestamps lie in [fromInclusive,
    /// toExclusive), returned oldest first.
    /// </summary>
    public static Result<IReadOnlyList<WideEventRecord>> LookupInvertedInTimeRange(
        EventTableSchema schema,
        byte[] bytes,
        ushort fieldOrdinal,
        string exactValue,
        long fromInclusive,
        long toExclusive,
        int limit)
    {
        if (!IsInverted(schema, fieldOrdinal, out var error)) return Result.Error<IReadOnlyList<WideEventRecord>>(error!);
        if (limit <= 0) return Result.Error<IReadOnlyList<WideEventRecord>>(TimeErrors.Argument("Lookup limit must be > 0."));
        if (!Open(schema, bytes).IsSuccess(out var column, out var openError)) return Result.Error<IReadOnlyList<WideEventRecord>>(openError!);
        return Guard(() => ReadWindow(schema, column!, fieldOrdinal, exactValue, fromInclusive, toExclusive, limit));
    }

    /// <summary>
    /// Searches a FullText or Ngram field; hits carry only id, timestamp and score, so no row slab
    /// is decoded. A null query throws instead of returning an error.
    /// </summary>
    public static Result<IReadOnlyList<EventSearchHit>> Search(EventTableSchema schema, byte[] bytes, ushort fieldOrdinal, string query, int limit)
    {
        ArgumentNullException.ThrowIfNull(query);
        if (!IsText(schema, fieldOrdinal, out var error)) return Result.Error<IReadOnlyList<EventSearchHit>>(error!);
        if (limit <= 0) return Result.Error<IReadOnlyList<EventSearchHit>>(TimeErrors.Argument("Search limit must be > 0."));
        if (!Open(schema, bytes).IsSuccess(out var column, out var openError)) return Result.Error<IReadOnlyList<EventSearchHit>>(openError!);
        return Guard(() => RunSearch(schema, column!, fieldOrdinal, query, limit));
    }

    /// <summary>
    /// Both null checks throw; problems found in the bytes themselves come back as a Result error
    /// instead.
    /// </summary>
    private static Result<EventPostingCodec.EventColumn> Open(EventTableSchema schema, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(bytes);
        return EventPostingCodec.TryReadColumn(bytes);
    }

    /// <summary>
    /// A term with no posting, or an empty one, gives an empty list; only structural problems in
    /// the postings are errors.
    /// </summary>
    private static Result<IReadOnlyList<WideEventRecord>> ReadRecent(EventTableSchema schema, EventPostingCodec.EventColumn column, ushort fieldOrdinal, string exactValue, int limit)
    {
        using var reader = OpenReader(column);
        if (!FindInvertedTerm(reader, schema, fieldOrdinal, exactValue, column.Timestamps.Length).IsSuccess(out var rows, out var error))
            return Result.Error<IReadOnlyList<WideEventRecord>>(error!);
        return rows is { Length: > 0 } ? MaterializeRecent(schema, column, rows, limit) : Result.Success<IReadOnlyList<WideEventRecord>>([]);
    }

    private static Result<IReadOnlyList<WideEventRecord>> ReadWindow(EventTableSchema schema, EventPostingCodec.EventColumn column, ushort fieldOrdinal, string exactValue, long fromInclusive, long toExclusive, int limit)
    {
        using var reader = OpenReader(column);
        if (!FindInvertedTerm(reader, schema, fieldOrdinal, exactValue, column.Timestamps.Length).IsSuccess(out var rows, out var error))
            return Result.Error<IReadOnlyList<WideEventRecord>>(error!);
        // An empty or reversed window gives an empty list, but only after the postings have been
        // parsed and validated.
        return rows is { Length: > 0 } && fromInclusive < toExclusive
            ? MaterializeWindow(schema, column, rows, fromInclusive, toExclusive, limit)
            : Result.Success<IReadOnlyList<WideEventRecord>>([]);
    }

    /// <summary>
    /// The text postings follow the inverted postings in the stream, so every inverted field must
    /// be parsed and discarded first to reach them. Every hit gets the same score, computed once
    /// from the query.
    /// </summary>
    private static Result<IReadOnlyList<EventSearchHit>> RunSearch(EventTableSchema schema, EventPostingCodec.EventColumn column, ushort fieldOrdinal, string query, int limit)
    {
        using var reader = OpenReader(column);
        var skipped = SkipInverted(reader, column.Timestamps.Length);
        if (skipped.IsError(out var error)) return Result.Error<IReadOnlyList<EventSearchHit>>(error!);
        if (!LoadText(reader, schema, fieldOrdinal, column.Timestamps.Length).IsSuccess(out var text, out var loadError))
            return Result.Error<IReadOnlyList<EventSearchHit>>(loadError!);
        var indexes = text.Backend.Search(query, limit);
        return indexes.Count == 0 ? Result.Success<IReadOnlyList<EventSearchHit>>([]) : MaterializeHits(column, indexes, Score(text.Kind, query));
    }

    /// <summary>
    /// Walks the posting from its end backwards, so if the posting lists rows in ascending order,
    /// later rows come first. Encode sorts rows by timestamp, so these are the newest events; e.g.
    /// posting [2, 5, 9] with limit 2 yields rows 9 then 5.
    /// </summary>
    private static Result<IReadOnlyList<WideEventRecord>> MaterializeRecent(
        EventTableSchema schema,
        EventPostingCodec.EventColumn column,
        int[] rows,
        int limit)
    {
        var records = new List<WideEventRecord>(Math.Min(limit, rows.Length));
        for (int index = rows.Length - 1; index >= 0 && records.Count < limit; index--)
        {
            if (!ReadRecord(schema, column, rows[index]).IsSuccess(out var row, out var error)) return Result.Error<IReadOnlyList<WideEventRecord>>(error!);
            records.Add(row!);
        }
        return Result.Success<IReadOnlyList<WideEventRecord>>(records);
    }

    private static Result<IReadOnlyList<WideEventRecord>> MaterializeWindow(EventTableSchema schema, EventPostingCodec.EventColumn column, int[] rows, long fromInclusive, long toExclusive, int limit)
    {
        // The binary search skips matches before the window, and the loop stops at the first match
        // at or past toExclusive; e.g. match timestamps 10, 20, 30, 40 with window [15, 35) give
        // first = 1 and return 20 and 30.
        int first = LowerBound(column.Timestamps, rows, fromInclusive);
        var records = new List<WideEventRecord>(Math.Min(limit, rows.Length - first));
        for (int index = first; index < rows.Length && records.Count < limit; index++)
        {
            if (column.Timestamps[rows[index]] >= toExclusive) break;
            if (!ReadRecord(schema, column, rows[index]).IsSuccess(out var row, out var error)) return Result.Error<IReadOnlyList<WideEventRecord>>(error!);
            records.Add(row!);
        }
        return Result.Success<IReadOnlyList<WideEventRecord>>(records);
    }

    private static Result<IReadOnlyList<EventSearchHit>> MaterializeHits(EventPostingCodec.EventColumn column, IReadOnlyList<int> indexes, double score)
    {
        var hits = new List<EventSearchHit>(indexes.Count);
        // The last four bytes are the CRC and are cut off. Only the 8-byte event id and the 8-byte
        // timestamp at the head of each row are read.
        var file = column.File.AsSpan(0, column.File.Length - 4);
        foreach (int index in indexes)
        {
            int offset = column.Offsets[index];
            ulong id = BinaryPrimitives.ReadUInt64LittleEndian(file.Slice(offset, 8));
            long time = BinaryPrimitives.ReadInt64LittleEndian(file.Slice(offset + 8, 8));
            hits.Add(new EventSearchHit(id, time, score));
        }
        return Result.Success<IReadOnlyList<EventSearchHit>>(hits);
    }

    /// <summary>
    /// Returns the first position in rows whose timestamp is not below probe, or rows.Length if
    /// there is none. The result is only meaningful when timestamps[rows[i]] never decreases along
    /// rows.
    /// </summary>
    private static int LowerBound(long[] timestamps, int[] rows, long probe)
    {
        int low = 0, high = rows.Length;
        while (low < high)
        {
            int middle = low + (high - low) / 2;
            if (timestamps[rows[middle]] < probe) low = middle + 1; else high = middle;
        }
        return low;
    }

    /// <summary>
    /// Reads the whole inverted section even after a match, so the reader ends past it. Rows are
    /// kept only for the requested ordinal and exact term; every other posting is validated and
    /// skipped. A stored field count that differs from the schema's inverted-field count is a
    /// format error.
    /// </summary>
    private static Result<int[]?> FindInvertedTerm(BinaryReader reader, EventTableSchema schema, ushort ordinal, string value, int rowCount)
    {
        int fields = reader.ReadInt32();
        if (fields != Count(schema, kind => kind == EventFieldIndexKind.Inverted))
            return Result.Error<int[]?>(TimeErrors.Format("Event posting field count does not match the schema."));
        int[]? match = null;
        bool found = false;
        for (int index = 0; index < fields; index++)
        {
            ushort fieldOrdinal = reader.ReadUInt16();
            int terms = reader.ReadInt32();
            if (terms is < 0 or > MaxItems) return Result.Error<int[]?>(TimeErrors.Format("Event posting length is invalid."));
            // found only records that the field exists; a missing term still succeeds with a null
            // match.
            found |= fieldOrdinal == ordinal;
            for (int term = 0; term < terms; term++)
            {
                string termValue = reader.ReadString();
                if (!ReadRows(reader, reader.ReadInt32(), rowCount, fieldOrdinal == ordinal && string.Equals(termValue, value, StringComparison.Ordinal)).IsSuccess(out var rows, out var error))
                    return Result.Error<int[]?>(error!);
                // If the same term appears more than once for the field, the later posting wins.
                if (rows is not null) match = rows;
            }
        }
        return found ? Result.Success(match) : Result.Error<int[]?>(TimeErrors.Format("Event postings are missing an inverted field."));
    }

    /// <summary>
    /// Moves the reader past the inverted section with the same bounds and row checks as
    /// FindInvertedTerm, but allocates no row arrays. The field count is checked against MaxItems
    /// here, since no schema comparison is made.
    /// </summary>
    private static Result SkipInverted(BinaryReader reader, int rowCount)
    {
        int fields = reader.ReadInt32();
        if (fields is < 0 or > MaxItems) return Result.Error(TimeErrors.Format("Event posting length is invalid."));
        for (int index = 0; index < fields; index++)
        {
            reader.ReadUInt16();
            int terms = reader.ReadInt32();
            if (terms is < 0 or > MaxItems) return Result.Error(TimeErrors.Format("Event posting length is invalid."));
            for (int term = 0; term < terms; term++)
            {
                reader.ReadString();
                if (!ReadRows(reader, reader.ReadInt32(), rowCount, false).IsSuccess(out _, out var error)) return Result.Error(error!);
            }
        }
        return Result.Success();
    }

    /// <summary>
    /// Reads the text section, whose field count must equal the schema's FullText plus Ngram
    /// fields, letting ReadTextField set backend and kind by reference. The load fails if no
    /// backend was set for the requested ordinal.
    /// </summary>
    private static Result<(IFullTextSearchBackend Backend, EventFieldIndexKind Kind)>
        LoadText(BinaryReader reader, EventTableSchema schema, ushort ordinal, int rowCount)
    {
        int fields = reader.ReadInt32();
        if (fields != Count(schema, kind => kind is EventFieldIndexKind.FullText or EventFieldIndexKind.Ngram))
            return Result.Error<(IFullTextSearchBackend, EventFieldIndexKind)>(TimeErrors.Format("Event posting field count does not match the schema."));
        IFullTextSearchBackend? backend = null;
        var kind = EventFieldIndexKind.None;
        for (int index = 0; index < fields; index++)
        {
            if (!ReadTextField(reader, schema, ordinal, rowCount, ref backend, ref kind).IsSuccess(out _, out var error))
                return Result.Error<(IFullTextSearchBackend, EventFieldIndexKind)>(error!);
        }
        return backend is null
            ? Result.Error<(IFullTextSearchBackend, EventFieldIndexKind)>(TimeErrors.Format("Event postings are missing a full-text field."))
            : Result.Success((backend, kind));
    }

    /// <summary>
    /// With a null backend the terms are still read and validated, so the reader stays aligned with
    /// the next field; row arrays are allocated only when they will be imported.
    /// </summary>
    private static Result ImportTerms(BinaryReader reader, IFullTextSearchBackend? backend, int termCount, int rowCount)
    {
        for (int index = 0; index < termCount; index++)
        {
            string value = reader.ReadString();
            if (!ReadRows(reader, reader.ReadInt32(), rowCount, backend is not null).IsSuccess(out var rows, out var error))
                return Result.Error(error!);
            backend?.ImportTerm(value, rows!);
        }
        return Result.Success();
    }

    /// <summary>
    /// Each entry is a row index and its indexed text. Only an Ngram backend stores them; for other
    /// backends the bytes are consumed so the stream position stays right.
    /// </summary>
    private static Result ImportTexts(BinaryReader reader, IFullTextSearchBackend? backend, int textCount)
    {
        for (int index = 0; index < textCount; index++)
        {
            int row = reader.ReadInt32();
            string indexed = reader.ReadString();
            if (backend is NgramFullTextBackend ngram) ngram.ImportText(row, indexed);
        }
        return Result.Success();
    }

    /// <summary>
    /// A posting may not list more rows than the segment holds, and each row must lie in [0,
    /// rowCount). The unsigned cast rejects negatives in the same comparison, e.g. -1 becomes
    /// 4294967295. With keep false it validates the rows and returns null.
    /// </summary>
    private static Result<int[]?> ReadRows(BinaryReader reader, int count, int rowCount, bool keep)
    {
        if (count < 0 || count > rowCount) return Result.Error<int[]?>(TimeErrors.Format("Event posting length is invalid."));
        var rows = keep ? new int[count] : null;
        for (int index = 0; index < count; index++)
        {
            int row = reader.ReadInt32();
            if ((uint)row >= (uint)rowCount) return Result.Error<int[]?>(TimeErrors.Format("Event posting row is outside the segment."));
            if (rows is not null) rows[index] = row;
        }
        return Result.Success(rows);
    }

    /// <summary>
    /// Each row starts at its stored offset with an 8-byte id, an 8-byte timestamp and a 4-byte
    /// slab length, all little-endian, followed by the slab.
    /// </summary>
    private static Result<WideEventRecord> ReadRecord(EventTableSchema schema, EventPostingCodec.EventColumn column, int row)
    {
        var file = column.File.AsSpan(0, column.File.Length - 4);
        int offset = column.Offsets[row];
        int length = BinaryPrimitives.ReadInt32LittleEndian(file.Slice(offset + 16, 4));
        // Rejects lengths over 64 MiB, with negatives becoming huge as uint, and any slab that
        // would run past the CRC-free end; e.g. a file length of 100 and a length of 50 allow
        // offsets up to 30.
        if ((uint)length > 67108864u || offset > file.Length - 20 - length)
            return Result.Error<WideEventRecord>(TimeErrors.Format("Event segment slab length is invalid."));
        if (!LorrovexSlabV2Codec.TryDecodeRowBody(schema.TypeDescriptor, file.Slice(offset + 20, length).ToArray()).IsSuccess(out var cells, out var error))
            return Result.Error<WideEventRecord>(error!);
        ulong id = BinaryPrimitives.ReadUInt64LittleEndian(file.Slice(offset, 8));
        long time = BinaryPrimitives.ReadInt64LittleEndian(file.Slice(offset + 8, 8));
        return Result.Success(new WideEventRecord(id, time, cells!));
    }

    /// <summary>
    /// The Ngram kind maps to NgramFullTextBackend; every other kind falls back to the token
    /// inverted backend.
    /// </summary>
    private static IFullTextSearchBackend CreateBackend(EventFieldIndexKind kind) => kind switch
    {
        EventFieldIndexKind.Ngram => new NgramFullTextBackend(3),
        _ => new TokenInvertedFullTextBackend()
    };

    /// <summary>
    /// Ngram hits score 1. Other hits score the number of distinct tokens in the query, at least 1;
    /// e.g. a query that tokenizes to three tokens, two of them distinct, gives 2.
    /// </summary>
    private static double Score(EventFieldIndexKind kind, string query) => kind == EventFieldIndexKind.Ngram
        ? 1
        : Math.Max(EventTextTokenizer.Tokenize(query).Distinct(StringComparer.Ordinal).Count(), 1);

    /// <summary>
    /// Counts the schema fields whose index kind matches, so the stored posting field counts can be
    /// checked against the schema.
    /// </summary>
    private static int Count(EventTableSchema schema, Func<EventFieldIndexKind, bool> match)
    {
        int count = 0;
        for (int index = 0; index < schema.Fields.Length; index++) if (match(schema.Fields[index].IndexKind)) count++;
        return count;
    }

    /// <summary>
    /// Checks the ordinal against the schema length before indexing, so an out-of-range ordinal
    /// becomes an argument error instead of an exception.
    /// </summary>
    private static bool IsInverted(EventTableSchema schema, ushort ordinal, out IError? error)
    {
        if (ordinal >= schema.Fields.Length || schema.Fields[ordinal].IndexKind != EventFieldIndexKind.Inverted)
        {
            error = TimeErrors.Argument($"Field ordinal {ordinal} is not inverted-indexed.");
            return false;
        }
        error = null;
        return true;
    }

    private static bool IsText(EventTableSchema schema, ushort ordinal, out IError? error)
    {
        if (ordinal >= schema.Fields.Length || schema.Fields[ordinal].IndexKind is not (EventFieldIndexKind.FullText or EventFieldIndexKind.Ngram))
        {
            error = TimeErrors.Argument($"Field ordinal {ordinal} is not full-text indexed (FullText or Ngram).");
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// The stream ends before the CRC and starts at the posting section. UTF-8 matches the
    /// encoder's writer, and disposing the reader also closes the stream.
    /// </summary>
    private static BinaryReader OpenReader(EventPostingCodec.EventColumn column) => new(
        new MemoryStream(column.File, 0, column.File.Length - 4, writable: false) { Position = column.InvertedAt },
        Encoding.UTF8,
        leaveOpen: false);

    /// <summary>
    /// Only stream, argument and format exceptions are converted; anything else propagates to the
    /// caller.
    /// </summary>
    private static Result<T> Guard<T>(Func<Result<T>> read)
    {
        try { return read(); }
        catch (Exception exception) when (exception is EndOfStreamException or IOException or ArgumentException or FormatException)
        {
            return Result.Error<T>(TimeErrors.Format("Event segment postings are truncated."));
        }
    }
}
