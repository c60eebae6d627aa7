/*
 * Serializes the time catalog state to a byte array and parses it back. Encode writes a magic
 * value and a format version, the ID counters, the series directory header, the event table
 * definitions and the segment rows, then appends a CRC-32 of everything written. ReadAfterVersion
 * expects the caller to have already consumed the magic and version, reads the same sections in
 * the same order, and returns the first validation error it meets. Segment rows carry a locator
 * string only in the locator format version, so both directions branch on that version.
 */
using LorrovexWire;
using LorrovexWire.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace SelroRo.Storage;

internal static class TimeCatalogV4Codec
{
    private const int CrcByteLength = 4;

    public static byte[] Encode(TimePrimaryState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // The writer is disposed at the end of the inner block, which flushes it, before
        // ms.ToArray runs; leaveOpen keeps the MemoryStream open so it can still be read.
        using var ms = new MemoryStream();
        using (var writer = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            // Only the locator format version is kept as it is; any other FormatVersion on the
            // state is written as the plain catalog version, so the output carries one of these
            // two values.
            var version = state.FormatVersion == TimeSegmentLimits.CatalogLocatorFormatVersion
                ? TimeSegmentLimits.CatalogLocatorFormatVersion
                : TimeSegmentLimits.CatalogFormatVersion;
            writer.Write(TimeFormatConstants.PrimaryMagic);
            writer.Write(version);
            writer.Write(state.NextSeriesId);
            writer.Write(state.NextSegmentId);
            WriteSeries(writer, state);
            writer.Write(state.NextEventTableId);
            WriteEventTables(writer, state.EventTables);
            WriteSegments(writer, state.Segments, version == TimeSegmentLimits.CatalogLocatorFormatVersion);
        }

        return WithCrc(ms.ToArray());
    }

    /// <summary>
    /// Reads everything that follows the magic and version, which the caller must already have
    /// consumed; the version passed in only decides whether segment rows include a locator. An
    /// error from any section is returned at once and nothing further is read.
    /// </summary>
    public static Result<TimePrimaryState> ReadAfterVersion(BinaryReader reader, ushort version)
    {
        ArgumentNullException.ThrowIfNull(reader);

        try
        {
            var nextSeriesId = reader.ReadUInt64();
            var nextSegmentId = reader.ReadUInt64();
            var series = ReadSeries(reader);
            if (!series.IsSuccess(out var header, out var error))
            {
                return Result.Error<TimePrimaryState>(error);
            }

            var nextEventTableId = reader.ReadUInt64();
            var eventTables = ReadEventTables(reader);
            if (!eventTables.IsSuccess(out var eventTableRows, out error))
            {
                return Result.Error<TimePrimaryState>(error);
            }

            var segments = ReadSegments(reader, version == TimeSegmentLimits.CatalogLocatorFormatVersion);
            if (!segments.IsSuccess(out var rows, out error))
            {
                return Result.Error<TimePrimaryState>(error);
            }

            // Series shards are not stored in this format, so the state gets an empty shard list
            // plus the directory header values; the trailing CRC is not read here.
            return Result.Success(new TimePrimaryState
            {
                FormatVersion = version,
                NextSeriesId = nextSeriesId,
                NextSegmentId = nextSegmentId,
                SeriesShards = new List<SeriesShard>(),
                RegisteredSeriesCount = header.SeriesCount,
                KeysPerPage = header.KeysPerPage,
                KeyBucketCount = header.BucketCount,
                UsedKeyBuckets = header.UsedBuckets,
                NextEventTableId = nextEventTableId,
                EventTables = eventTableRows,
                Segments = rows
            });
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ArgumentException or FormatException)
        {
            // Truncated input surfaces as EndOfStreamException and a bad string length prefix as
            // FormatException; these become a format error result instead of escaping to the
            // caller.
            return Result.Error<TimePrimaryState>(TimeErrors.Format(ex.Message));
        }
    }

    private static void WriteSeries(BinaryWriter writer, TimePrimaryState state)
    {
        writer.Write(state.RegisteredSeriesCount);
        // A page size or bucket count of zero or below falls back to the configured default, so
        // the written value meets the reader's check that these are above zero.
        writer.Write(state.KeysPerPage > 0 ? state.KeysPerPage : TimeSegmentLimits.SeriesKeysPerPage);
        writer.Write(state.KeyBucketCount > 0 ? state.KeyBucketCount : TimeSegmentLimits.SeriesKeyBucketCount);
        writer.Write(state.UsedKeyBuckets.Length);
        foreach (var bucket in state.UsedKeyBuckets)
        {
            writer.Write(bucket);
        }
    }

    private static void WriteEventTables(BinaryWriter writer, IReadOnlyList<EventTableShard> tables)
    {
        // Tables are written in ascending ID order, so the same set of tables gives the same
        // bytes; the count comes from the unsorted list, which has the same number of items.
        writer.Write(tables.Count);
        foreach (var table in tables.OrderBy(t => t.Id.Value))
        {
            writer.Write(table.Id.Value);
            // BinaryWriter writes a string as a 7-bit encoded byte length followed by UTF-8 bytes,
            // which ReadString reads back.
            writer.Write(table.Schema.TableName);
            writer.Write(table.Schema.Fields.Length);
            foreach (var field in table.Schema.Fields)
            {
                writer.Write(field.Name);
                // The wire type takes 2 bytes and the index kind 1 byte; ReadEventTable casts them
                // back from the same widths.
                writer.Write((ushort)field.WireType);
                writer.Write((byte)field.IndexKind);
            }

            // Saved so that ReadEventTable can restore the counter through RestoreNextEventId.
            writer.Write(table.PeekNextEventId);
        }
    }

    private static void WriteSegments(BinaryWriter writer, IReadOnlyList<SegmentCatalogEntry> segments, bool locators)
    {
        writer.Write(segments.Count);
        foreach (var segment in segments.OrderBy(s => s.SegmentId))
        {
            writer.Write(segment.SegmentId);
            writer.Write(segment.Kind);
            writer.Write(segment.ScopeId);
            writer.Write(segment.TimeStartInclusive);
            writer.Write(segment.TimeEndExclusive);
            writer.Write(segment.RowCount);
            writer.Write(segment.FileName);
            writer.Write(segment.Crc32);
            if (locators)
            {
                // A null locator is written as an empty string, and ReadLocator turns an empty
                // string back into null, so null survives the round trip.
                writer.Write(segment.Locator ?? string.Empty);
            }
        }
    }

    private static Result<SeriesDirectoryHeader> ReadSeries(BinaryReader reader)
    {
        var seriesCount = reader.ReadInt32();
        // Each count and size is range-checked before it is used to size anything; the list of
        // used buckets may not be longer than the bucket count.
        if (seriesCount is < 0 or > 50_000_000)
        {
            return Result.Error<SeriesDirectoryHeader>(TimeErrors.Format("Invalid series count."));
        }

        var keysPerPage = reader.ReadInt32();
        if (keysPerPage is <= 0 or > 100_000)
        {
            return Result.Error<SeriesDirectoryHeader>(TimeErrors.Format("Invalid series key page size."));
        }

        var bucketCount = reader.ReadInt32();
        if (bucketCount is <= 0 or > 1_000_000)
        {
            return Result.Error<SeriesDirectoryHeader>(TimeErrors.Format("Invalid series key bucket count."));
        }

        var usedBucketCount = reader.ReadInt32();
        if (usedBucketCount < 0 || usedBucketCount > bucketCount)
        {
            return Result.Error<SeriesDirectoryHeader>(TimeErrors.Format("Invalid series key bucket list."));
        }

        var usedBuckets = new ushort[usedBucketCount];
        for (var i = 0; i < usedBucketCount; i++)
        {
            usedBuckets[i] = reader.ReadUInt16();
        }

        return Result.Success(new SeriesDirectoryHeader(seriesCount, keysPerPage, bucketCount, usedBuckets));
    }

    private static Result<List<EventTableShard>> ReadEventTables(BinaryReader reader)
    {
        var count = reader.ReadInt32();
        if (count is < 0 or > 1_000_000)
        {
            return Result.Error<List<EventTableShard>>(TimeErrors.Format("Invalid event table count."));
        }

        var tables = new List<EventTableShard>(count);
        for (var i = 0; i < count; i++)
        {
            var table = ReadEventTable(reader);
            if (!table.IsSuccess(out var row, out var error))
            {
                return Result.Error<List<EventTableShard>>(error);
            }

            tables.Add(row);
        }

        return Result.Success(tables);
    }

    private static Result<EventTableShard> ReadEventTable(BinaryReader reader)
    {
        var id = reader.ReadUInt64();
        var tableName = reader.ReadString();
        var fieldCount = reader.ReadInt32();
        // A table must have between 1 and 256 fields, so zero fields is also rejected.
        if (fieldCount is <= 0 or > 256)
        {
            return Result.Error<EventTableShard>(TimeErrors.Format("Invalid event field count."));
        }

        var fields = new List<EventFieldSpec>(fieldCount);
        for (var i = 0; i < fieldCount; i++)
        {
            var name = reader.ReadString();
            var wireType = (LorrovexWireType)reader.ReadUInt16();
            var indexKind = (EventFieldIndexKind)reader.ReadByte();
            fields.Add(new EventFieldSpec(name, wireType, indexKind));
        }

        // The shard is built from its ID and schema first, then its event ID counter is restored
        // from the last value in the row.
        var shard = new EventTableShard(new EventTableId(id), new EventTableSchema(tableName, fields));
        shard.RestoreNextEventId(reader.ReadUInt64());
        return Result.Success(shard);
    }

    private static Result<List<SegmentCatalogEntry>> ReadSegments(BinaryReader reader, bool locators)
    {
        var count = reader.ReadInt32();
        if (count is < 0 or > 10_000_000)
        {
            return Result.Error<List<SegmentCatalogEntry>>(TimeErrors.Format("Invalid segment count."));
        }

        var rows = new List<SegmentCatalogEntry>(count);
        for (var i = 0; i < count; i++)
        {
            // Object initializer members are evaluated in source order, so these reads follow the
            // byte order WriteSegments uses, with Locator last.
            var segment = new SegmentCatalogEntry
            {
                SegmentId = reader.ReadUInt64(),
                Kind = reader.ReadByte(),
                ScopeId = reader.ReadUInt64(),
                TimeStartInclusive = reader.ReadInt64(),
                TimeEndExclusive = reader.ReadInt64(),
                RowCount = reader.ReadInt32(),
                FileName = reader.ReadString(),
                Crc32 = reader.ReadUInt32(),
                Locator = ReadLocator(reader, locators)
            };
            rows.Add(segment);
        }

        return Result.Success(rows);
    }

    private static string? ReadLocator(BinaryReader reader, bool locators)
    {
        if (!locators)
        {
            return null;
        }

        var locator = reader.ReadString();
        return locator.Length == 0 ? null : locator;
    }

    /// <summary>
    /// Copies the body into a buffer four bytes longer and writes the IEEE CRC-32 of the body into
    /// the tail in little-endian order; for example, a 100-byte body yields 104 bytes with the
    /// checksum at offsets 100 to 103.
    /// </summary>
    private static byte[] WithCrc(byte[] body)
    {
        var payload = new byte[body.Length + CrcByteLength];
        body.CopyTo(payload, 0);
        var crc = LorrovexIeeeCrc32.Compute(body);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(body.Length, CrcByteLength), crc);
        return payload;
    }

    private readonly record struct SeriesDirectoryHeader(
        int SeriesCount,
        int KeysPerPage,
        int BucketCount,
        ushort[] UsedBuckets);
}
