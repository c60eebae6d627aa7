/*
 * Builds the granule form of a metric segment. Rows are sorted by series and timestamp and cut
 * into consecutive granules of at most TimeSegmentLimits.GranuleRowCount rows, each encoded by
 * MetricGranuleCodec. A GranuleSkipCodec header describes the granules with per-granule row count,
 * CRC and statistics, plus the overall timestamp bounds.
 */
using LorrovexWire.Hashing;

namespace SelroRo.Storage;

internal static partial class MetricSegmentWriter
{
    /// <summary>
    /// Column kinds in row-field order: series id, timestamp, value. The reader's column indices 0,
    /// 1 and 2 refer to this order.
    /// </summary>
    private static readonly GranuleSkipBlock.Kind[] Kinds =
    [
        GranuleSkipBlock.Kind.UInt64,
        GranuleSkipBlock.Kind.Int64,
        GranuleSkipBlock.Kind.Float64
    ];

    public static SegmentImage Create(IReadOnlyList<MetricSegmentCodec.Row> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var ordered = rows.ToArray();
        // Uses the same series-then-timestamp order as MetricSegmentCodec.Encode.
        Array.Sort(ordered, static (left, right) =>
        {
            var byKey = left.SeriesId.CompareTo(right.SeriesId);
            return byKey != 0 ? byKey : left.TimestampUnixNanos.CompareTo(right.TimestampUnixNanos);
        });

        var (minimum, maximum) = Bounds(ordered);
        var count = GranuleCount(ordered.Length);
        var granuleBytes = new byte[count][];
        var metadata = new GranuleSkipBlock.Granule[count];
        for (var index = 0; index < count; index++)
        {
            var start = index * TimeSegmentLimits.GranuleRowCount;
            // Only the last granule can hold fewer rows than GranuleRowCount.
            var length = Math.Min(TimeSegmentLimits.GranuleRowCount, ordered.Length - start);
            granuleBytes[index] = MetricGranuleCodec.Encode(ordered.AsSpan(start, length));
            metadata[index] = new GranuleSkipBlock.Granule(
                length,
                LorrovexIeeeCrc32.Compute(granuleBytes[index]),
                Stats(ordered.AsSpan(start, length)));
        }

        var header = GranuleSkipCodec.Encode(
            ordered.Length,
            Kinds,
            metadata,
            minimum,
            maximum);
        return new SegmentImage(header, granuleBytes);
    }

    /// <summary>
    /// Ceiling division: with 100 rows per granule, 250 rows give 249 / 100 + 1 = 3 granules, and
    /// zero rows give 0.
    /// </summary>
    private static int GranuleCount(int rows) => rows == 0 ? 0 : (rows - 1) / TimeSegmentLimits.GranuleRowCount + 1;
    private static (long Minimum, long Maximum) Bounds(MetricSegmentCodec.Row[] ordered)
    {
        if (ordered.Length == 0) return (0, 0);
        var minimum = ordered[0].TimestampUnixNanos;
        var maximum = minimum;
        for (var index = 1; index < ordered.Length; index++)
        {
            var timestamp = ordered[index].TimestampUnixNanos;
            if (timestamp < minimum) minimum = timestamp;
            if (timestamp > maximum) maximum = timestamp;
        }
        // The maximum is exclusive, as in MetricSegmentCodec.Encode, so timestamps 5 and 9 give
        // (5, 10). An empty input gives (0, 0).
        return (minimum, maximum + 1);
    }
}
