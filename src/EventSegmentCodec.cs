/*
 * Turns a list of events into one segment byte array and decodes it back. Encode sorts the rows,
 * then writes a header, the row blocks and a postings section built from the recorded row offsets
 * and timestamps. It then appends a CRC32 of everything before it. Decode checks the CRC and
 * magic, skips the rest of the header and rebuilds records from the row blocks, leaving the
 * postings unread.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using LorrovexWire;
using LorrovexWire.Hashing;
using Robotico.Result;

namespace SelroRo.Storage;

internal static class EventSegmentCodec
{
    private const int CrcByteLength = 4;

    public static byte[] Encode(EventTableSchema schema, IReadOnlyList<WideEventRecord> events)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(events);
        // Sorting makes row index order match time order, which the newest-first and windowed
        // posting reads depend on; event id breaks timestamp ties.
        var rows = events.OrderBy(e => e.TimestampUnixNanos).ThenBy(e => e.EventId).ToArray();
        using var body = new MemoryStream();
        using var writer = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true);
        writer.Write(TimeSegmentLimits.SegmentMagic);
        writer.Write(TimeSegmentLimits.LegacySegmentFormatVersion);
        long minimum = rows.Length == 0 ? 0 : rows.Min(e => e.TimestampUnixNanos);
        // The stored maximum is exclusive, e.g. timestamps 5 and 9 give a header range of 5 to 10;
        // an empty segment stores 0 and 0.
        long maximum = rows.Length == 0 ? 0 : rows.Max(e => e.TimestampUnixNanos) + 1;
        writer.Write(minimum);
        writer.Write(maximum);
        writer.Write(rows.Length);
        var offsets = new int[rows.Length];
        var timestamps = new long[rows.Length];
        for (int index = 0; index < rows.Length; index++)
        {
            var row = rows[index];
            // Each offset is taken before its row is written and passed to the postings, so
            // readers can jump straight to a row. The checked cast throws once the body passes
            // int.MaxValue bytes.
            offsets[index] = checked((int)body.Position);
            timestamps[index] = row.TimestampUnixNanos;
            writer.Write(row.EventId);
            writer.Write(row.TimestampUnixNanos);
            // A row that cannot be encoded aborts the whole encode with an exception rather than a
            // Result.
            if (!LorrovexSlabV2Codec.TryEncodeRowBody(schema.TypeDescriptor, row.Cells).IsSuccess(out var slab, out var error))
                throw new InvalidOperationException(error?.Message ?? "Failed to encode an event segment row.");
            writer.Write(slab!.Length);
            writer.Write(slab);
        }
        EventPostingCodec.Write(writer, schema, rows, timestamps, offsets);
        return WithCrc(body.ToArray());
    }

    public static Result<WideEventRecord[]> Decode(EventTableSchema schema, ReadOnlySpan<byte> bytes)
    {
        ArgumentNullException.ThrowIfNull(schema);
        // At least the 4-byte magic plus the trailing CRC must be present before any parsing.
        if (bytes.Length < 4 + CrcByteLength) return Result.Error<WideEventRecord[]>(TimeErrors.Format("Event segment is too short."));
        var body = bytes[..^CrcByteLength];
        uint expectedCrc = BinaryPrimitives.ReadUInt32LittleEndian(bytes[^CrcByteLength..]);
        if (LorrovexIeeeCrc32.Compute(body) != expectedCrc) return Result.Error<WideEventRecord[]>(TimeErrors.Format("Event segment CRC mismatch."));
        try
        {
            using var stream = new MemoryStream(body.ToArray());
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
            if (reader.ReadUInt32() != TimeSegmentLimits.SegmentMagic) return Result.Error<WideEventRecord[]>(TimeErrors.Format("Event segment magic mismatch."));
            // Skips the version and the minimum and maximum timestamps without checking them.
            _ = reader.ReadUInt16(); _ = reader.ReadInt64(); _ = reader.ReadInt64();
            int count = reader.ReadInt32();
            if (count < 0) return Result.Error<WideEventRecord[]>(TimeErrors.Format("Event segment row count is invalid."));
            var rows = new WideEventRecord[count];
            for (int index = 0; index < count; index++)
            {
                ulong eventId = reader.ReadUInt64();
                long timestamp = reader.ReadInt64();
                int length = reader.ReadInt32();
                // Applies the same 64 MiB slab limit that ReadRecord uses on the access side.
                if (length < 0 || length > 67108864) return Result.Error<WideEventRecord[]>(TimeErrors.Format("Event segment slab length is invalid."));
                byte[] slab = reader.ReadBytes(length);
                if (!LorrovexSlabV2Codec.TryDecodeRowBody(schema.TypeDescriptor, slab).IsSuccess(out var cells, out var error))
                    return Result.Error<WideEventRecord[]>(error!);
                rows[index] = new WideEventRecord(eventId, timestamp, cells!);
            }
            return Result.Success(rows);
        }
        catch (Exception exception) when (exception is EndOfStreamException or IOException or ArgumentException)
        {
            // Read and argument failures become format errors that carry the exception message.
            return Result.Error<WideEventRecord[]>(TimeErrors.Format(exception.Message));
        }
    }

    /// <summary>
    /// The CRC covers every byte before it and is appended little-endian; Decode and the access
    /// readers strip it off.
    /// </summary>
    private static byte[] WithCrc(byte[] body)
    {
        var result = new byte[body.Length + CrcByteLength];
        body.CopyTo(result, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(body.Length, CrcByteLength), LorrovexIeeeCrc32.Compute(body));
        return result;
    }
}
