/*
 * Builds the stored image of an event segment. Events are sorted by timestamp and event id, cut
 * into granules of a fixed row count, and each granule is encoded into its own body with a CRC32
 * and per-column statistics. The header from GranuleSkipCodec records the row count, column kinds,
 * per-granule entries and the segment's time bounds. EventSegmentReader decodes that header to
 * prune granules before loading their bodies.
 */
namespace SelroRo.Storage;

using System.Collections.Immutable;
using LorrovexWire;
using LorrovexWire.Hashing;

internal static class EventSegmentWriter
{
    public static SegmentImage Create(EventTableSchema schema, IReadOnlyList<WideEventRecord> events)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(events);
        // The sort places consecutive time spans in consecutive granules, which the reader's
        // timestamp pruning and newest-first ordering depend on. Equal timestamps are ordered by
        // event id.
        WideEventRecord[] ordered = events.OrderBy(static record => record.TimestampUnixNanos).ThenBy(static record => record.EventId).ToArray();
        GranuleSkipBlock.Kind[] kinds = Kinds(schema);
        (long fromInclusive, long toExclusive) = Bounds(ordered);
        // Ceiling division: with a granule size of 1,000, 2,500 rows give (2499 / 1000) + 1 = 3
        // granules, the last holding 500. Zero rows give zero granules.
        int granules = ordered.Length == 0 ? 0 : ((ordered.Length - 1) / TimeSegmentLimits.GranuleRowCount) + 1;
        byte[][] bodies = new byte[granules][];
        GranuleSkipBlock.Granule[] blocks = new GranuleSkipBlock.Granule[granules];
        for (int index = 0; index < granules; index++)
        {
            int start = index * TimeSegmentLimits.GranuleRowCount;
            int count = Math.Min(TimeSegmentLimits.GranuleRowCount, ordered.Length - start);
            WideEventRecord[] part = ordered[start..(start + count)];
            bodies[index] = EventSegmentCodec.Encode(schema, part);
            // The CRC is computed over the encoded body, so the reader can check the stored file
            // against it before decoding.
            blocks[index] = new GranuleSkipBlock.Granule(count, LorrovexIeeeCrc32.Compute(bodies[index]), Stats(schema, kinds, part));
        }
        return new SegmentImage(GranuleSkipCodec.Encode(ordered.Length, kinds, blocks, fromInclusive, toExclusive), bodies);
    }

    private static GranuleSkipBlock.Kind[] Kinds(EventTableSchema schema)
    {
        // There is one statistics column per schema field, plus column 0 for the timestamp, so
        // field n lands in column n + 1.
        var kinds = new GranuleSkipBlock.Kind[schema.Fields.Length + 1];
        kinds[0] = GranuleSkipBlock.Kind.Int64;
        for (int index = 0; index < schema.Fields.Length; index++) kinds[index + 1] = KindOf(schema.Fields[index].WireType);
        return kinds;
    }

    /// <summary>
    /// Text and JSON fields get text statistics, and Int64 and U8 share integer statistics. F64
    /// gets float statistics, and every other wire type records only presence.
    /// </summary>
    private static GranuleSkipBlock.Kind KindOf(LorrovexWireType wire) =>
        wire is LorrovexWireType.String or LorrovexWireType.Json ? GranuleSkipBlock.Kind.Utf8 :
        wire is LorrovexWireType.Int64 or LorrovexWireType.U8 ? GranuleSkipBlock.Kind.Int64 :
        wire == LorrovexWireType.F64 ? GranuleSkipBlock.Kind.Float64 : GranuleSkipBlock.Kind.Opaque;

    /// <summary>
    /// The upper bound is exclusive, one past the newest timestamp. An empty segment gets (0, 0).
    /// </summary>
    private static (long From, long To) Bounds(WideEventRecord[] ordered) => ordered.Length == 0 ? (0, 0) : (ordered[0].TimestampUnixNanos, ordered[^1].TimestampUnixNanos + 1);

    private static GranuleSkipBlock.Stat[] Stats(EventTableSchema schema, GranuleSkipBlock.Kind[] kinds, WideEventRecord[] rows)
    {
        var columns = new ColumnAccumulator[kinds.Length];
        for (int index = 0; index < kinds.Length; index++) columns[index] = new(kinds[index]);
        for (int index = 0; index < rows.Length; index++) Add(schema, columns, rows[index]);
        var stats = new GranuleSkipBlock.Stat[columns.Length];
        for (int index = 0; index < columns.Length; index++) stats[index] = columns[index].ToStat();
        return stats;
    }

    private static void Add(EventTableSchema schema, ColumnAccumulator[] columns, WideEventRecord record)
    {
        columns[0].AddInt64(record.TimestampUnixNanos);
        // Cells are matched to schema fields by position.
        for (int index = 0; index < schema.Fields.Length; index++) AddCell(columns[index + 1], record.Cells, index);
    }

    private static void AddCell(ColumnAccumulator column, ImmutableArray<LorrovexCellValue> cells, int index)
    {
        // A record with fewer cells than schema fields, or a null cell, adds nothing to that
        // column's statistics.
        if (index >= cells.Length || cells[index].IsNull) return;
        LorrovexCellValue cell = cells[index];
        if (column.Kind == GranuleSkipBlock.Kind.Utf8) column.AddText(Text(cell));
        else if (column.Kind == GranuleSkipBlock.Kind.Int64) column.AddInt64(Integer(cell));
        else if (column.Kind == GranuleSkipBlock.Kind.Float64) column.AddFloat(cell.GetDouble());
        else column.AddPresent();
    }

    private static string Text(LorrovexCellValue cell) => cell.WireType == LorrovexWireType.Json ? cell.GetJsonUtf8String() : cell.GetUtf8String();
    /// <summary>
    /// U8 values are widened to long so they share the Int64 statistics column.
    /// </summary>
    private static long Integer(LorrovexCellValue cell) => cell.WireType == LorrovexWireType.U8 ? cell.GetByte() : cell.GetInt64();
}
