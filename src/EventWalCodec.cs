/*
 * Builds and parses write-ahead-log payloads for table registration, single-row appends and batch
 * appends. Registration and batch payloads go through BinaryWriter and BinaryReader, which write
 * little-endian values and length-prefixed UTF-8 strings. Single appends use a fixed 28-byte
 * header followed by the row body. Row cells are encoded against the schema's type descriptor by
 * the slab codec, and the decoders return the slab bytes without decoding them. Malformed input is
 * reported as WalFrame errors.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO;
using System.Text;
using LorrovexWire;
using Robotico.Result;

namespace SelroRo.Storage;

/// <summary>WAL record payloads for structured event tables.</summary>
internal static class EventWalCodec
{
    public static byte[] EncodeRegister(EventTableId id, EventTableSchema schema)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        // Layout: table id (8 bytes), table name, field count (4 bytes), then for each field its
        // name, wire type (2 bytes) and index kind (1 byte).
        writer.Write(id.Value);
        writer.Write(schema.TableName);
        writer.Write(schema.Fields.Length);
        foreach (var field in schema.Fields)
        {
            writer.Write(field.Name);
            writer.Write((ushort)field.WireType);
            writer.Write((byte)field.IndexKind);
        }

        return stream.ToArray();
    }

    public static Result<(EventTableId Id, EventTableSchema Schema)> DecodeRegister(ReadOnlySpan<byte> payload)
    {
        try
        {
            using var stream = new MemoryStream(payload.ToArray());
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
            var id = new EventTableId(reader.ReadUInt64());
            var tableName = reader.ReadString();
            var count = reader.ReadInt32();
            // Accepts 1 to 256 fields; other counts are rejected before any list is allocated.
            if (count is <= 0 or > 256)
            {
                return Result.Error<(EventTableId Id, EventTableSchema Schema)>(
                    TimeErrors.WalFrame("Invalid event table field count."));
            }

            var fields = new List<EventFieldSpec>(count);
            for (var i = 0; i < count; i++)
            {
                var name = reader.ReadString();
                var wireType = (LorrovexWireType)reader.ReadUInt16();
                var indexKind = (EventFieldIndexKind)reader.ReadByte();
                fields.Add(new EventFieldSpec(name, wireType, indexKind));
            }

            return Result.Success((id, new EventTableSchema(tableName, fields)));
        }
        catch (Exception ex) when (ex is EndOfStreamException or ArgumentException or IOException or FormatException)
        {
            // Truncated or malformed registration data raises one of the caught exceptions from
            // BinaryReader, which becomes a WalFrame error carrying its message.
            return Result.Error<(EventTableId Id, EventTableSchema Schema)>(TimeErrors.WalFrame(ex.Message));
        }
    }

    public static Result<byte[]> TryEncodeAppend(
        EventTableId tableId,
        ulong eventId,
        long timestampUnixNanos,
        EventTableSchema schema,
        ImmutableArray<LorrovexCellValue> cells)
    {
        var slabEncoded = LorrovexSlabV2Codec.TryEncodeRowBody(schema.TypeDescriptor, cells);
        if (slabEncoded.IsSuccess(out var slab, out var slabError))
        {
            // Header: table id at 0, event id at 8, timestamp at 16, slab length at 24, slab from
            // 28. Example: a 100-byte slab gives a 128-byte payload.
            var envelope = new byte[28 + slab.Length];
            BinaryPrimitives.WriteUInt64LittleEndian(envelope.AsSpan(0, 8), tableId.Value);
            BinaryPrimitives.WriteUInt64LittleEndian(envelope.AsSpan(8, 8), eventId);
            BinaryPrimitives.WriteInt64LittleEndian(envelope.AsSpan(16, 8), timestampUnixNanos);
            BinaryPrimitives.WriteInt32LittleEndian(envelope.AsSpan(24, 4), slab.Length);
            slab.CopyTo(envelope.AsSpan(28));
            return Result.Success(envelope);
        }

        return Result.Error<byte[]>(slabError!);
    }

    public static Result<(EventTableId TableId, ulong EventId, long TimestampUnixNanos, byte[] Slab)> DecodeAppend(
        ReadOnlySpan<byte> payload)
    {
        // Shorter than the fixed header means not even the slab length can be read.
        if (payload.Length < 28)
        {
            return Result.Error<(EventTableId, ulong, long, byte[])>(TimeErrors.WalFrame("AppendEvent payload too short."));
        }

        var tableId = BinaryPrimitives.ReadUInt64LittleEndian(payload[..8]);
        var eventId = BinaryPrimitives.ReadUInt64LittleEndian(payload.Slice(8, 8));
        var timestamp = BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(16, 8));
        var slabLen = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(24, 4));
        // The total length must match exactly, so missing and extra bytes are both rejected.
        // Example: slab length 100 requires a 128-byte payload.
        if (slabLen < 0 || payload.Length != 28 + slabLen)
        {
            return Result.Error<(EventTableId, ulong, long, byte[])>(TimeErrors.WalFrame("AppendEvent slab length mismatch."));
        }

        // The slab is copied out, so the result does not refer to the caller's span.
        return Result.Success((new EventTableId(tableId), eventId, timestamp, payload.Slice(28, slabLen).ToArray()));
    }

    public static Result<byte[]> TryEncodeAppendBatch(
        EventTableId tableId,
        EventTableSchema schema,
        ReadOnlySpan<(ulong EventId, long TimestampUnixNanos, ImmutableArray<LorrovexCellValue> Cells)> rows)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        // Layout: table id, row count, then for each row its event id, timestamp, slab length and
        // slab bytes.
        writer.Write(tableId.Value);
        writer.Write(rows.Length);
        foreach (var row in rows)
        {
            var slabEncoded = LorrovexSlabV2Codec.TryEncodeRowBody(schema.TypeDescriptor, row.Cells);
            if (!slabEncoded.IsSuccess(out var slab, out var slabError))
            {
                // The first row that fails to encode aborts the whole batch, so no partial payload
                // is returned.
                return Result.Error<byte[]>(slabError!);
            }

            writer.Write(row.EventId);
            writer.Write(row.TimestampUnixNanos);
            writer.Write(slab.Length);
            writer.Write(slab);
        }

        return Result.Success(stream.ToArray());
    }

    public static Result<(EventTableId TableId, List<(ulong EventId, long TimestampUnixNanos, byte[] Slab)>)> DecodeAppendBatch(
        ReadOnlySpan<byte> payload)
    {
        try
        {
            using var stream = new MemoryStream(payload.ToArray());
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
            var tableId = new EventTableId(reader.ReadUInt64());
            var count = reader.ReadInt32();
            // Caps the row count before it sizes the list.
            if (count is < 0 or > 10_000_000)
            {
                return Result.Error<(EventTableId, List<(ulong, long, byte[])>)>(
                    TimeErrors.WalFrame("AppendEventBatch count invalid."));
            }

            var rows = new List<(ulong EventId, long TimestampUnixNanos, byte[] Slab)>(count);
            for (var i = 0; i < count; i++)
            {
                var eventId = reader.ReadUInt64();
                var timestamp = reader.ReadInt64();
                var slabLen = reader.ReadInt32();
                // Each slab is limited to 64 MiB before ReadBytes allocates a buffer for it.
                if (slabLen is < 0 or > 64 * 1024 * 1024)
                {
                    return Result.Error<(EventTableId, List<(ulong, long, byte[])>)>(
                        TimeErrors.WalFrame("AppendEventBatch slab invalid."));
                }

                // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short
                // slab means the record was truncated.
                var slab = reader.ReadBytes(slabLen);
                if (slab.Length != slabLen)
                {
                    return Result.Error<(EventTableId, List<(ulong, long, byte[])>)>(
                        TimeErrors.WalFrame("AppendEventBatch slab truncated."));
                }

                rows.Add((eventId, timestamp, slab));
            }

            return Result.Success((tableId, rows));
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException)
        {
            return Result.Error<(EventTableId, List<(ulong, long, byte[])>)>(TimeErrors.WalFrame(ex.Message));
        }
    }

}
