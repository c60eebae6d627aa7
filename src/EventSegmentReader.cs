/*
 * Reads events from a stored segment whose header is either the whole encoded segment or, when
 * GranuleSkipCodec reports version 5, a skip block describing separately stored granule bodies. In
 * the first case each public method passes the header bytes straight to EventSegmentAccess or
 * EventSegmentCodec. In the second it decodes the skip block, skips granules whose statistics
 * cannot match, and reads the rest through ReadBody, which checks each body's CRC32 before
 * decoding it. The first failed read or decode ends the loop and its error is returned, and rows
 * already gathered are dropped. Statistic column 0 holds timestamps and field ordinal n maps to
 * column n + 1, the layout EventSegmentWriter produces.
 */
namespace SelroRo.Storage;

using LorrovexWire.Hashing;
using LorrovexWire.IO;
using Robotico.Result;

internal static class EventSegmentReader
{
    /// <summary>
    /// Returns every event whose timestamp lies in [fromInclusive, toExclusive), in granule order.
    /// int.MaxValue is passed as the limit so no granule's matches are cut.
    /// </summary>
    public static Result<IReadOnlyList<WideEventRecord>> QueryRange(
        IFileAccessPort files,
        string segmentPath,
        byte[] header,
        EventTableSchema schema,
        long fromInclusive,
        long toExclusive,
        SegmentByteTracker bodies)
    {
        // A header that is not version 5 is itself the encoded segment, so it is queried directly.
        if (!GranuleSkipCodec.IsVersion5(header)) return EventSegmentAccess.QueryRange(schema, header, fromInclusive, toExclusive, int.MaxValue);
        Result<GranuleSkipBlock> decoded = GranuleSkipCodec.Decode(header);
        if (!decoded.IsSuccess(out GranuleSkipBlock block, out var error)) return Result.Error<IReadOnlyList<WideEventRecord>>(error);
        List<WideEventRecord> rows = new();
        for (int i = 0; i < block.GranuleCount; i++)
        {
            // Column 0 carries each granule's timestamp statistics, so a granule whose range
            // cannot meet the requested span is skipped without reading its body.
            if (block.RejectsInt64Range(i, 0, fromInclusive, toExclusive)) continue;
            Result<IReadOnlyList<WideEventRecord>> loaded = ReadBody(files, segmentPath, block, i, bodies, bytes => EventSegmentAccess.QueryRange(schema, bytes, fromInclusive, toExclusive, int.MaxValue));
            if (!loaded.IsSuccess(out IReadOnlyList<WideEventRecord> part, out error)) return Result.Error<IReadOnlyList<WideEventRecord>>(error);
            rows.AddRange(part);
        }
        return Result.Success<IReadOnlyList<WideEventRecord>>(rows);
    }

    /// <summary>
    /// Matches one field against an exact value and returns up to limit rows, newest granules
    /// first. In the granule form no time pruning applies, because ReadText's default bounds are
    /// used.
    /// </summary>
    public static Result<IReadOnlyList<WideEventRecord>> Lookup(
        IFileAccessPort files,
        string segmentPath,
        byte[] header,
        EventTableSchema schema,
        ushort fieldOrdinal,
        string exactValue,
        int limit,
        SegmentByteTracker bodies)
    {
        if (!GranuleSkipCodec.IsVersion5(header)) return EventSegmentAccess.LookupInverted(schema, header, fieldOrdinal, exactValue, limit);
        return ReadText(files, segmentPath, header, schema, fieldOrdinal, exactValue, substring: false, limit, newestFirst: true, bodies,
            (bytes, take) => EventSegmentAccess.LookupInverted(schema, bytes, fieldOrdinal, exactValue, take));
    }

    /// <summary>
    /// The same exact-value match, restricted to a time span. Granules are pruned by timestamp as
    /// well as by text statistics, and rows stay in ascending granule order before the limit is
    /// applied.
    /// </summary>
    public static Result<IReadOnlyList<WideEventRecord>> LookupRange(
        IFileAccessPort files,
        string segmentPath,
        byte[] header,
        EventTableSchema schema,
        ushort fieldOrdinal,
        string exactValue,
        long fromInclusive,
        long toExclusive,
        int limit,
        SegmentByteTracker bodies)
    {
        if (!GranuleSkipCodec.IsVersion5(header)) return EventSegmentAccess.LookupInvertedInTimeRange(schema, header, fieldOrdinal, exactValue, fromInclusive, toExclusive, limit);
        return ReadText(files, segmentPath, header, schema, fieldOrdinal, exactValue, substring: false, limit, newestFirst: false, bodies,
            (bytes, take) => EventSegmentAccess.LookupInvertedInTimeRange(schema, bytes, fieldOrdinal, exactValue, fromInclusive, toExclusive, take), fromInclusive, toExclusive);
    }

    public static Result<IReadOnlyList<EventSearchHit>> Search(
        IFileAccessPort files,
        string segmentPath,
        byte[] header,
        EventTableSchema schema,
        ushort fieldOrdinal,
        string query,
        int limit,
        SegmentByteTracker bodies)
    {
        if (!GranuleSkipCodec.IsVersion5(header)) return EventSegmentAccess.Search(schema, header, fieldOrdinal, query, limit);
        Result<GranuleSkipBlock> decoded = GranuleSkipCodec.Decode(header);
        if (!decoded.IsSuccess(out GranuleSkipBlock block, out var error)) return Result.Error<IReadOnlyList<EventSearchHit>>(error);
        List<EventSearchHit> hits = new();
        // Stat columns are offset by one because column 0 holds the timestamp, so field ordinal 2
        // reads statistics column 3.
        int statIndex = fieldOrdinal + 1;
        for (int i = 0; i < block.GranuleCount; i++)
        {
            // Only the Utf8 stat column of an n-gram field can rule out a text match, since n-gram
            // search is an ordinal substring test while token search lowercases and splits the
            // query; any other field, or an ordinal past the stat columns, forces the granule to be read.
            if (statIndex < block.Kinds.Length && block.Kinds[statIndex] == GranuleSkipBlock.Kind.Utf8 && schema.Fields[fieldOrdinal].IndexKind == EventFieldIndexKind.Ngram && block.RejectsUtf8(i, statIndex, query, substring: true)) continue;
            // The limit applies per granule here; the combined hits are cut to the newest limit.
            Result<IReadOnlyList<EventSearchHit>> loaded = ReadBody(files, segmentPath, block, i, bodies, bytes => EventSegmentAccess.Search(schema, bytes, fieldOrdinal, query, limit));
            if (!loaded.IsSuccess(out IReadOnlyList<EventSearchHit> part, out error)) return Result.Error<IReadOnlyList<EventSearchHit>>(error);
            hits.AddRange(part);
        }
        // Sorting by timestamp and then event id, both descending, gives a newest-first order
        // across granules. For example, with limit 10 and two granules returning 10 hits each, all
        // 20 hits are ordered and the first 10 are kept.
        return Result.Success<IReadOnlyList<EventSearchHit>>(hits.OrderByDescending(static h => h.TimestampUnixNanos).ThenByDescending(static h => h.EventId).Take(limit).ToArray());
    }

    /// <summary>
    /// Decodes every row of the segment with no pruning. In the granule form the bodies are
    /// concatenated in granule index order.
    /// </summary>
    public static Result<WideEventRecord[]> LoadAll(IFileAccessPort files, string segmentPath, byte[] header, EventTableSchema schema, SegmentByteTracker bodies)
    {
        if (!GranuleSkipCodec.IsVersion5(header)) return EventSegmentCodec.Decode(schema, header);
        Result<GranuleSkipBlock> decoded = GranuleSkipCodec.Decode(header);
        if (!decoded.IsSuccess(out GranuleSkipBlock block, out var error)) return Result.Error<WideEventRecord[]>(error);
        List<WideEventRecord> rows = new();
        for (int i = 0; i < block.GranuleCount; i++)
        {
            Result<WideEventRecord[]> loaded = ReadBody(files, segmentPath, block, i, bodies, bytes => EventSegmentCodec.Decode(schema, bytes));
            if (!loaded.IsSuccess(out WideEventRecord[] part, out error)) return Result.Error<WideEventRecord[]>(error);
            rows.AddRange(part);
        }
        return Result.Success(rows.ToArray());
    }

    /// <summary>
    /// Shared by the exact-value lookups: granules are pruned first by timestamp, then by the
    /// field's text statistics. The default bounds cover every long value. Granules hold
    /// consecutive time spans, so a newest-first lookup puts each later granule's rows ahead.
    /// </summary>
    private static Result<IReadOnlyList<WideEventRecord>> ReadText(
        IFileAccessPort files,
        string segmentPath,
        byte[] header,
        EventTableSchema schema,
        ushort fieldOrdinal,
        string probe,
        bool substring,
        int limit,
        bool newestFirst,
        SegmentByteTracker bodies,
        Func<byte[], int, Result<IReadOnlyList<WideEventRecord>>> read,
        long fromInclusive = long.MinValue,
        long toExclusive = long.MaxValue)
    {
        Result<GranuleSkipBlock> decoded = GranuleSkipCodec.Decode(header);
        if (!decoded.IsSuccess(out GranuleSkipBlock block, out var error)) return Result.Error<IReadOnlyList<WideEventRecord>>(error);
        List<WideEventRecord> rows = new();
        int statIndex = fieldOrdinal + 1;
        for (int i = 0; i < block.GranuleCount; i++)
        {
            if (block.RejectsInt64Range(i, 0, fromInclusive, toExclusive)) continue;
            // The text statistics are checked for any Utf8 field whatever its index kind. Both
            // callers pass substring false, so this is an exact-value test.
            if (statIndex < block.Kinds.Length && block.Kinds[statIndex] == GranuleSkipBlock.Kind.Utf8 && block.RejectsUtf8(i, statIndex, probe, substring)) continue;
            // Each granule is read with the caller's limit, and the combined rows are cut to it.
            Result<IReadOnlyList<WideEventRecord>> loaded = ReadBody(files, segmentPath, block, i, bodies, bytes => read(bytes, limit));
            if (!loaded.IsSuccess(out IReadOnlyList<WideEventRecord> part, out error)) return Result.Error<IReadOnlyList<WideEventRecord>>(error);
            // Inserting at 0 reverses the granule order: parts A, B and C from granules 0, 1 and 2
            // end up as C, B, A. Rows inside each part keep the order read returned them in.
            rows.InsertRange(newestFirst ? 0 : rows.Count, part);
        }
        // The cut happens only after every surviving granule is read. With a limit of 5 and three
        // granules yielding 5 rows each, 15 rows are gathered and the first 5 in the chosen order
        // are returned.
        return Result.Success<IReadOnlyList<WideEventRecord>>(rows.Take(limit).ToArray());
    }

    /// <summary>
    /// Loads one granule body of the segment through the byte tracker and runs use on it only when
    /// the body's CRC32 matches the value stored in the skip block.
    /// </summary>
    private static Result<T> ReadBody<T>(IFileAccessPort files, string segmentPath, GranuleSkipBlock block, int index, SegmentByteTracker bodies, Func<byte[], Result<T>> use)
    {
        using SegmentByteTracker.Lease loaded = bodies.Read(files, TimeSegmentPaths.GranulePath(segmentPath, index));
        // A mismatch yields a format error instead of passing the bytes to a decoder, and every
        // caller stops at that error.
        if (LorrovexIeeeCrc32.Compute(loaded.Bytes) != block.Granules[index].Crc32)
        {
            return Result.Error<T>(TimeErrors.Format("Event granule CRC mismatch."));
        }
        return use(loaded.Bytes);
    }
}
