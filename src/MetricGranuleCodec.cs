/*
 * Serializes a run of metric rows into one granule blob and parses it back. Encode writes a
 * 10-byte header holding a magic number, a format number and the row count. It then writes one
 * fixed-stride record per row with the series id, the timestamp and the value's raw bits. WithCrc
 * appends a little-endian CRC32 of everything before it. Decode reverses this and returns a Result
 * error, not an exception, when the length, CRC, magic or row count disagree.
 */
using System.Buffers.Binary;
using LorrovexWire.Hashing;
using SelroRo.Model;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

internal static class MetricGranuleCodec
{
    /// <summary>
    /// Width of the trailing CRC32, which covers every byte before it, header included.
    /// </summary>
    private const int CrcByteLength = 4;
    /// <summary>
    /// Header layout: magic at offset 0 (4 bytes), format number at 4 (2 bytes), row count at 6 (4
    /// bytes).
    /// </summary>
    private const int HeaderBytes = 10;

    public static byte[] Encode(ReadOnlySpan<MetricSegmentCodec.Row> rows)
    {
        // Each row takes TimeSegmentLimits.MetricRowBytes, and the loop fills its first 24 bytes.
        // With a 24-byte stride, two rows give a 58-byte body and a 62-byte result once the CRC is
        // added.
        var bytes = new byte[HeaderBytes + rows.Length * TimeSegmentLimits.MetricRowBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(0, 4), TimeSegmentLimits.GranuleMagic);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(4, 2), 1);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(6, 4), rows.Length);

        var position = HeaderBytes;
        for (var index = 0; index < rows.Length; index++)
        {
            var row = rows[index];
            BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(position, 8), row.SeriesId);
            BinaryPrimitives.WriteInt64LittleEndian(
                bytes.AsSpan(position + 8, 8),
                row.TimestampUnixNanos);

            // The double is stored as its raw IEEE bits, so NaN payloads and negative zero come
            // back exactly.
            BinaryPrimitives.WriteInt64LittleEndian(
                bytes.AsSpan(position + 16, 8),
                BitConverter.DoubleToInt64Bits(row.Value));

            position += TimeSegmentLimits.MetricRowBytes;
        }

        return WithCrc(bytes);
    }

    public static Result<MetricSegmentCodec.Row[]> Decode(ReadOnlySpan<byte> bytes)
    {
        // Checks run in the order length, CRC, magic, count, exact length, so each later read
        // stays inside the span.
        if (bytes.Length < HeaderBytes + CrcByteLength)
            return Result.Error<MetricSegmentCodec.Row[]>(TimeErrors.Format("Metric granule is too short."));

        var body = bytes[..^CrcByteLength];
        var expectedCrc = BinaryPrimitives.ReadUInt32LittleEndian(bytes[^CrcByteLength..]);
        if (LorrovexIeeeCrc32.Compute(body) != expectedCrc)
            return Result.Error<MetricSegmentCodec.Row[]>(TimeErrors.Format("Metric granule CRC mismatch."));

        if (BinaryPrimitives.ReadUInt32LittleEndian(body[..4]) != TimeSegmentLimits.GranuleMagic)
            return Result.Error<MetricSegmentCodec.Row[]>(TimeErrors.Format("Metric granule magic mismatch."));

        var rowCount = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(6, 4));
        // Rejects negative counts and counts above one granule's capacity before any length is
        // computed from them.
        if (rowCount is < 0 or > TimeSegmentLimits.GranuleRowCount)
            return Result.Error<MetricSegmentCodec.Row[]>(TimeErrors.Format("Metric granule row count is invalid."));

        // The length must match exactly, so both trailing bytes and missing bytes fail here.
        if (HeaderBytes + rowCount * TimeSegmentLimits.MetricRowBytes != body.Length)
            return Result.Error<MetricSegmentCodec.Row[]>(TimeErrors.Format("Metric granule length does not match its row count."));

        var rows = new MetricSegmentCodec.Row[rowCount];
        var position = HeaderBytes;
        for (var index = 0; index < rows.Length; index++)
        {
            var seriesId = BinaryPrimitives.ReadUInt64LittleEndian(body.Slice(position, 8));
            var timestamp = BinaryPrimitives.ReadInt64LittleEndian(body.Slice(position + 8, 8));
            var value = BitConverter.Int64BitsToDouble(
                BinaryPrimitives.ReadInt64LittleEndian(
                    body.Slice(position + 16, 8)));

            rows[index] = new MetricSegmentCodec.Row(seriesId, timestamp, value);
            position += TimeSegmentLimits.MetricRowBytes;
        }

        return Result.Success<MetricSegmentCodec.Row[]>(rows);
    }

    private static byte[] WithCrc(byte[] body)
    {
        var output = new byte[body.Length + CrcByteLength];
        body.CopyTo(output, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(
            output.AsSpan(body.Length, CrcByteLength),
            LorrovexIeeeCrc32.Compute(body));
        return output;
    }
}
