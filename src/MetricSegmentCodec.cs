/*
 * Handles the single-blob metric segment format. Encode sorts rows by series id and then
 * timestamp, and writes a 26-byte header with the timestamp bounds and row count. It follows this
 * with the fixed-stride rows and a trailing CRC32. Decode verifies the CRC, magic and exact length
 * and returns the rows in stored order. QuerySeries depends on that order: it decodes the whole
 * segment, binary-searches the run of rows for one series, finds the time window inside it, and
 * returns at most limit points from the start of that window. Decode failures come back as Result
 * errors.
 */
using System.Buffers.Binary;
using LorrovexWire.Hashing;
using SelroRo.Model;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

internal static class MetricSegmentCodec
{
    private const int CrcByteLength = 4;
    /// <summary>
    /// Header layout: magic at 0, format version at 4, minimum timestamp at 6, exclusive maximum
    /// timestamp at 14, row count at 22.
    /// </summary>
    private const int HeaderBytes = 26;

    public static byte[] Encode(IReadOnlyList<Row> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var ordered = rows.ToArray();
        // This order is what lets SliceSeries binary-search for a series. The sort works on the
        // ToArray copy, so the caller's list is left as it was.
        Array.Sort(ordered, static (left, right) =>
        {
            var byKey = left.SeriesId.CompareTo(right.SeriesId);
            return byKey != 0 ? byKey : left.TimestampUnixNanos.CompareTo(right.TimestampUnixNanos);
        });

        // Timestamps are ordered only within each series, so the bounds need a scan over every row
        // rather than just the first and last rows.
        long minimum = 0, maximum = 0;
        if (ordered.Length > 0)
        {
            minimum = ordered[0].TimestampUnixNanos;
            maximum = ordered[0].TimestampUnixNanos;
            for (var index = 1; index < ordered.Length; index++)
            {
                var timestamp = ordered[index].TimestampUnixNanos;
                if (timestamp < minimum) minimum = timestamp;
                if (timestamp > maximum) maximum = timestamp;
            }
            // The stored maximum is exclusive, so timestamps 5 and 9 give a header range of [5,
            // 10). An empty input leaves both bounds at 0.
            maximum++;
        }

        var bytes = new byte[HeaderBytes + ordered.Length * TimeSegmentLimits.MetricRowBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(0, 4), TimeSegmentLimits.SegmentMagic);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(4, 2), TimeSegmentLimits.LegacySegmentFormatVersion);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(6, 8), minimum);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(14, 8), maximum);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(22, 4), ordered.Length);
        var position = HeaderBytes;
        foreach (var row in ordered)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(position, 8), row.SeriesId);
            BinaryPrimitives.WriteInt64LittleEndian(
                bytes.AsSpan(position + 8, 8),
                row.TimestampUnixNanos);

            BinaryPrimitives.WriteInt64LittleEndian(
                bytes.AsSpan(position + 16, 8),
                BitConverter.DoubleToInt64Bits(row.Value));

            position += TimeSegmentLimits.MetricRowBytes;
        }
        return WithCrc(bytes);
    }

    public static Result<Row[]> Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < HeaderBytes + CrcByteLength)
            return Result.Error<Row[]>(TimeErrors.Format("Metric segment is too short."));

        var body = bytes[..^CrcByteLength];
        var expectedCrc = BinaryPrimitives.ReadUInt32LittleEndian(bytes[^CrcByteLength..]);
        if (LorrovexIeeeCrc32.Compute(body) != expectedCrc)
            return Result.Error<Row[]>(TimeErrors.Format("Metric segment CRC mismatch."));

        if (BinaryPrimitives.ReadUInt32LittleEndian(body[..4]) != TimeSegmentLimits.SegmentMagic)
            return Result.Error<Row[]>(TimeErrors.Format("Metric segment magic mismatch."));

        var rowCount = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(22, 4));
        // A negative count is rejected before the exact-length comparison.
        if (rowCount < 0 || HeaderBytes + rowCount * TimeSegmentLimits.MetricRowBytes != body.Length)
            return Result.Error<Row[]>(TimeErrors.Format("Metric segment length does not match its row count."));

        var rows = new Row[rowCount];
        var position = HeaderBytes;
        for (var index = 0; index < rows.Length; index++)
        {
            var seriesId = BinaryPrimitives.ReadUInt64LittleEndian(body.Slice(position, 8));
            var timestamp = BinaryPrimitives.ReadInt64LittleEndian(body.Slice(position + 8, 8));
            var value = BitConverter.Int64BitsToDouble(
                BinaryPrimitives.ReadInt64LittleEndian(
                    body.Slice(position + 16, 8)));

            rows[index] = new Row(seriesId, timestamp, value);
            position += TimeSegmentLimits.MetricRowBytes;
        }
        return Result.Success<Row[]>(rows);
    }

    public static Result<IReadOnlyList<SamplePoint>> QuerySeries(
        ReadOnlySpan<byte> fileBytes,
        ulong seriesId,
        long fromInclusive,
        long toExclusive,
        int limit)
    {
        // The whole segment is decoded and CRC-checked before any filtering.
        var rowsResult = Decode(fileBytes);
        if (!rowsResult.IsSuccess(out var rows, out var error))
            return Result.Error<IReadOnlyList<SamplePoint>>(error);

        var seriesRange = SliceSeries(rows, seriesId);
        if (seriesRange.Start == seriesRange.End)
            return Result.Success<IReadOnlyList<SamplePoint>>(Array.Empty<SamplePoint>());

        // Copies this series' timestamps into a column of their own for TimestampColumnScan. The
        // indices it returns are relative to seriesRange.Start, which is why both offsets are
        // added below.
        var timestamps = new long[seriesRange.End - seriesRange.Start];
        for (var index = seriesRange.Start; index < seriesRange.End; index++)
            timestamps[index - seriesRange.Start] = rows[index].TimestampUnixNanos;

        var timeRange = TimestampColumnScan.FindRange(timestamps, fromInclusive, toExclusive);
        // An empty time window or a limit of zero or less yields an empty list.
        if (timeRange.Start == timeRange.End || limit <= 0)
            return Result.Success<IReadOnlyList<SamplePoint>>(Array.Empty<SamplePoint>());

        // Keeps the earliest points, because rows within one series are sorted by timestamp.
        var count = Math.Min(limit, timeRange.End - timeRange.Start);
        var points = new SamplePoint[count];
        for (var index = 0; index < count; index++)
        {
            var row = rows[seriesRange.Start + timeRange.Start + index];
            points[index] = new SamplePoint(row.TimestampUnixNanos, row.Value);
        }

        return Result.Success<IReadOnlyList<SamplePoint>>(points);
    }

    /// <summary>
    /// Runs a lower-bound binary search for the first row with this series id, then scans linearly
    /// to the end of that run. For series ids 3, 5, 5, 7, a query for 5 gives (1, 3), and a query
    /// for 4 gives (1, 1), an empty range.
    /// </summary>
    private static (int Start, int End) SliceSeries(Row[] rows, ulong seriesId)
    {
        var start = 0;
        var end = rows.Length;
        while (start < end)
        {
            var middle = start + (end - start) / 2;
            if (rows[middle].SeriesId < seriesId)
                start = middle + 1;
            else
                end = middle;
        }
        var stop = start;
        while (stop < rows.Length && rows[stop].SeriesId == seriesId)
            stop++;
        return (start, stop);
    }

    private static byte[] WithCrc(byte[] body)
    {
        var output = new byte[body.Length + CrcByteLength];
        body.CopyTo(output, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(body.Length, CrcByteLength), LorrovexIeeeCrc32.Compute(body));
        return output;
    }

    /// <summary>
    /// One stored sample: series id, timestamp in Unix nanoseconds, and value.
    /// </summary>
    public readonly record struct Row(ulong SeriesId, long TimestampUnixNanos, double Value);
}
