/*
 * Builds one granule's skip statistics for metric rows. Each row feeds one ColumnAccumulator per
 * entry of Kinds: series id, then timestamp, then value. The stats come out in that same order.
 */
namespace SelroRo.Storage;

internal static partial class MetricSegmentWriter
{
    /// <summary>
    /// One granule's statistics in <see cref="Kinds"/> order: series id, timestamp, value.
    /// </summary>
    private static GranuleSkipBlock.Stat[] Stats(ReadOnlySpan<MetricSegmentCodec.Row> rows)
    {
        var columns = new ColumnAccumulator[Kinds.Length];
        for (var index = 0; index < Kinds.Length; index++) columns[index] = new(Kinds[index]);
        foreach (var row in rows)
        {
            columns[0].AddUInt64(row.SeriesId);
            columns[1].AddInt64(row.TimestampUnixNanos);
            columns[2].AddFloat(row.Value);
        }

        return [.. columns.Select(static column => column.ToStat())];
    }
}
