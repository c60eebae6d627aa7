/*
 * Answers metric queries against a segment whose header comes in one of two forms. When
 * GranuleSkipCodec does not report version 5, the header bytes are the whole legacy segment and
 * MetricSegmentCodec decodes them in memory. Otherwise the header is a skip block. Each query
 * walks the granules in index order and skips those whose per-column statistics exclude the series
 * or the range. It loads the remaining granules through the SegmentByteTracker and filters their
 * rows one by one until limit points are gathered. LoadAll reads every granule without skipping.
 */
using LorrovexWire.Hashing;
using LorrovexWire.IO;
using SelroRo.Model;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

/// <summary>
/// Reads metrics granules selected by uint64, int64, and float64 skip statistics.
/// </summary>
internal static class MetricSegmentReader
{
    public static Result<IReadOnlyList<SamplePoint>> QuerySeries(IFileAccessPort files, string segmentPath, byte[] header, ulong seriesId, long fromInclusive, long toExclusive, int limit, SegmentByteTracker bodies)
    {
        // In the legacy form, the header bytes are passed on as the complete segment.
        if (!GranuleSkipCodec.IsVersion5(header))
            return MetricSegmentCodec.QuerySeries(header, seriesId, fromInclusive, toExclusive, limit);

        var blockResult = GranuleSkipCodec.Decode(header);
        if (!blockResult.IsSuccess(out var block, out var error))
            return Result.Error<IReadOnlyList<SamplePoint>>(error);

        var output = new List<SamplePoint>();
        // The loop stops once limit points are collected, so a limit of zero or less reads no
        // granule and returns an empty list.
        for (var index = 0; index < block.GranuleCount && output.Count < limit; index++)
        {
            // Column 0 is the series id and column 1 the timestamp, following the order of Kinds
            // in MetricSegmentWriter. A granule is read only when its statistics cannot rule it
            // out.
            if (block.RejectsUInt64(index, 0, seriesId) || block.RejectsInt64Range(index, 1, fromInclusive, toExclusive))
                continue;

            var rows = ReadGranule(files, segmentPath, block, index, bodies);
            if (!rows.IsSuccess(out var decoded, out error)) return Result.Error<IReadOnlyList<SamplePoint>>(error);
            // Statistics can only rule granules out, so every row of a granule that is read is
            // still checked exactly.
            Append(output, decoded, seriesId, fromInclusive, toExclusive, limit);
        }

        return Result.Success<IReadOnlyList<SamplePoint>>(output);
    }

    public static Result<IReadOnlyList<SamplePoint>> QueryValues(IFileAccessPort files, string segmentPath, byte[] header, ulong seriesId, double minInclusive, double maxExclusive, int limit, SegmentByteTracker bodies)
    {
        if (!GranuleSkipCodec.IsVersion5(header))
            return FilterLegacy(header, seriesId, minInclusive, maxExclusive, limit);

        var blockResult = GranuleSkipCodec.Decode(header);
        if (!blockResult.IsSuccess(out var block, out var error))
            return Result.Error<IReadOnlyList<SamplePoint>>(error);

        var output = new List<SamplePoint>();
        for (var index = 0; index < block.GranuleCount && output.Count < limit; index++)
        {
            // Column 2 is the value column.
            if (block.RejectsUInt64(index, 0, seriesId) || block.RejectsFloat64Range(index, 2, minInclusive, maxExclusive))
                continue;

            var rows = ReadGranule(files, segmentPath, block, index, bodies);
            if (!rows.IsSuccess(out var decoded, out error)) return Result.Error<IReadOnlyList<SamplePoint>>(error);
            AppendValues(output, decoded, seriesId, minInclusive, maxExclusive, limit);
        }

        return Result.Success<IReadOnlyList<SamplePoint>>(output);
    }

    public static Result<MetricSegmentCodec.Row[]> LoadAll(IFileAccessPort files, string segmentPath, byte[] header, SegmentByteTracker bodies)
    {
        if (!GranuleSkipCodec.IsVersion5(header))
            return MetricSegmentCodec.Decode(header);

        var blockResult = GranuleSkipCodec.Decode(header);
        if (!blockResult.IsSuccess(out var block, out var error))
            return Result.Error<MetricSegmentCodec.Row[]>(error);

        // Granules are consecutive slices of the writer's sorted rows, so appending them in index
        // order restores that order.
        var output = new List<MetricSegmentCodec.Row>(block.RowCount);
        for (var index = 0; index < block.GranuleCount; index++)
        {
            var rows = ReadGranule(files, segmentPath, block, index, bodies);
            if (!rows.IsSuccess(out var decoded, out error)) return Result.Error<MetricSegmentCodec.Row[]>(error);
            output.AddRange(decoded);
        }

        return Result.Success<MetricSegmentCodec.Row[]>(output.ToArray());
    }

    private static Result<IReadOnlyList<SamplePoint>> FilterLegacy(byte[] header, ulong seriesId, double minInclusive, double maxExclusive, int limit)
    {
        var legacyRows = MetricSegmentCodec.Decode(header);
        if (!legacyRows.IsSuccess(out var rows, out var error))
            return Result.Error<IReadOnlyList<SamplePoint>>(error);

        var output = new List<SamplePoint>();
        AppendValues(output, rows, seriesId, minInclusive, maxExclusive, limit);
        return Result.Success<IReadOnlyList<SamplePoint>>(output);
    }

    private static Result<MetricSegmentCodec.Row[]> ReadGranule(IFileAccessPort files, string segmentPath, GranuleSkipBlock block, int index, SegmentByteTracker bodies)
    {
        // The lease is disposed when this method returns. Decode copies rows out of the bytes
        // first, so nothing returned refers to the leased buffer.
        using var lease = bodies.Read(files, TimeSegmentPaths.GranulePath(segmentPath, index));
        // Compares the CRC of the whole granule file with the one recorded in the skip block.
        // Decode then checks the granule's own trailing CRC as well.
        if (LorrovexIeeeCrc32.Compute(lease.Bytes) != block.Granules[index].Crc32)
            return Result.Error<MetricSegmentCodec.Row[]>(TimeErrors.Format("Metric granule CRC mismatch."));
        return MetricGranuleCodec.Decode(lease.Bytes);
    }

    /// <summary>
    /// Uses the half-open time range [fromInclusive, toExclusive) and stops adding once the list
    /// reaches limit.
    /// </summary>
    private static void Append(List<SamplePoint> points, MetricSegmentCodec.Row[] rows, ulong seriesId, long fromInclusive, long toExclusive, int limit)
    {
        for (var index = 0; index < rows.Length && points.Count < limit; index++)
        {
            var row = rows[index];
            if (row.SeriesId == seriesId
                && row.TimestampUnixNanos >= fromInclusive
                && row.TimestampUnixNanos < toExclusive)
            {
                points.Add(new SamplePoint(row.TimestampUnixNanos, row.Value));
            }
        }
    }

    private static void AppendValues(List<SamplePoint> points, MetricSegmentCodec.Row[] rows, ulong seriesId, double minInclusive, double maxExclusive, int limit)
    {
        for (var index = 0; index < rows.Length && points.Count < limit; index++)
        {
            var row = rows[index];
            // Written as negated comparisons, so a NaN value, for which both comparisons are
            // false, is kept. Any other value must fall in [minInclusive, maxExclusive).
            if (row.SeriesId == seriesId
                && !(row.Value < minInclusive)
                && !(row.Value >= maxExclusive))
            {
                points.Add(new SamplePoint(row.TimestampUnixNanos, row.Value));
            }
        }
    }
}
