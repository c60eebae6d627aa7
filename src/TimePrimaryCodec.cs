/*
 * Encodes the primary catalog as a body (magic, format version, series section, event section)
 * written with BinaryWriter, so numbers are little-endian and strings length-prefixed UTF-8,
 * followed by an IEEE CRC32 of that body. Decode checks length, CRC and magic over the whole image
 * before parsing, then branches on the version. Columnar catalog versions go to
 * TimeCatalogV4Codec, and the legacy version is parsed here section by section. Each stored count
 * is bounded before a list is sized for it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LorrovexWire;
using LorrovexWire.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;
using static Robotico.Result.Result;

namespace SelroRo.Storage;

internal static class TimePrimaryCodec
{
    private const int CrcByteLength = 4;

    private const int MagicByteLength = 4;

    /// <summary>
    /// Magic (4) + version (2) + next series id (8) + series count (4) = 18, the shortest prefix
    /// that reaches a count. With the CRC, an image needs at least 22 bytes to be parsed at all.
    /// </summary>
    private const int MinimumBodyBytes = 18;

    private const uint CatalogMagic = TimeFormatConstants.PrimaryMagic;

    private const ushort LegacyFormatVersion = TimeFormatConstants.PrimaryFormatVersion;

    /// <summary>
    /// These caps bound stored counts and lengths before anything is allocated from them. A value
    /// beyond a cap is a format error, not a clamp.
    /// </summary>
    private const int MaximumSeriesCount = 50_000_000;

    private const int MaximumEventTableCount = 1_000_000;

    private const int MaximumSeriesLabelCount = 10_000;

    private const int MaximumEventFieldCountPerTable = 256;

    private const int MaximumEventPayloadBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Series and event table ids both start at 1. The result is a 30-byte body (4+2+8+4+8+4) plus
    /// the 4-byte CRC, 34 bytes in all.
    /// </summary>
    public static byte[] EncodeEmpty()
    {
        return Encode(
            nextSeriesId: 1,
            shards: [],
            nextEventTableId: 1,
            eventTables: []);
    }

    public static byte[] Encode(
        ulong nextSeriesId,
        IReadOnlyList<SeriesShard> shards,
        ulong nextEventTableId,
        IReadOnlyList<EventTableShard> eventTables)
    {
        ArgumentNullException.ThrowIfNull(shards);
        ArgumentNullException.ThrowIfNull(eventTables);

        using var bodyStream = new MemoryStream();
        // leaveOpen keeps bodyStream usable after the writer is disposed. Closing this block
        // before ToArray makes sure everything written has been flushed into the stream.
        using (var writer = new BinaryWriter(bodyStream, Encoding.UTF8, leaveOpen: true))
        {
            Span<byte> magicBytes = stackalloc byte[MagicByteLength];
            BinaryPrimitives.WriteUInt32LittleEndian(magicBytes, CatalogMagic);
            writer.Write(magicBytes);
            // Always writes the legacy version, so images from this encoder take the legacy path
            // in ReadBody.
            writer.Write(LegacyFormatVersion);
            writer.Write(nextSeriesId);
            writer.Write(shards.Count);
            foreach (var shard in shards)
                WriteSeriesShard(writer, shard);
            writer.Write(nextEventTableId);
            writer.Write(eventTables.Count);
            foreach (var table in eventTables)
                WriteEventTable(writer, table);
        }

        var body = bodyStream.ToArray();
        // The envelope is the body followed by its CRC32 in little-endian order; the CRC covers
        // magic through the last event table but not itself.
        var envelope = new byte[body.Length + CrcByteLength];
        body.CopyTo(envelope, 0);
        var crc = LorrovexIeeeCrc32.Compute(body);
        BinaryPrimitives.WriteUInt32LittleEndian(envelope.AsSpan(body.Length, CrcByteLength), crc);
        return envelope;
    }

    /// <summary>
    /// Envelope failures and reader exceptions of the caught kinds both come back as error results;
    /// an exception of any other type still propagates.
    /// </summary>
    public static Result<TimePrimaryState> Decode(ReadOnlySpan<byte> bytes)
    {
        var validate = TryValidateEnvelope(bytes);
        if (!validate.IsSuccess(out var body, out var error))
            return Error<TimePrimaryState>(error);

        try
        {
            // The shard readers compare counts against BaseStream.Length minus Position, so this
            // stream must hold exactly the body without the CRC.
            using var stream = new MemoryStream(body.ToArray());
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
            return ReadBody(reader);
        }
        catch (Exception ex) when (ex is EndOfStreamException or ArgumentException or IOException or FormatException)
        {
            return Error<TimePrimaryState>(TimeErrors.Format(ex.Message));
        }
    }

    private static Result<ReadOnlyMemory<byte>> TryValidateEnvelope(ReadOnlySpan<byte> bytes)
    {
        // Example: a 21-byte input is refused here. From 22 bytes up, the CRC is checked before
        // the magic, so a mismatched checksum is reported even when the magic is also wrong.
        var minimumBytes = CrcByteLength + MinimumBodyBytes;
        if (bytes.Length < minimumBytes)
            return Error<ReadOnlyMemory<byte>>(TimeErrors.Format("Primary image too short."));

        var body = bytes[..^CrcByteLength];
        var stored = BinaryPrimitives.ReadUInt32LittleEndian(bytes[^CrcByteLength..]);
        var actual = LorrovexIeeeCrc32.Compute(body);
        if (actual != stored)
            return Error<ReadOnlyMemory<byte>>(TimeErrors.Format("Primary IEEE CRC mismatch — refuse silent corruption."));

        var magic = BinaryPrimitives.ReadUInt32LittleEndian(body[..MagicByteLength]);
        if (magic != CatalogMagic)
            return Error<ReadOnlyMemory<byte>>(TimeErrors.Format("Primary magic mismatch (expected MTIM)."));

        return Success<ReadOnlyMemory<byte>>(body.ToArray());
    }

    private static Result<TimePrimaryState> ReadBody(BinaryReader r)
    {
        _ = r.ReadUInt32();
        var formatVersion = r.ReadUInt16();
        // Columnar catalogs (versions 4 and 5) are parsed by the other codec, which continues from
        // the reader's position right after the version.
        if (TimeSegmentLimits.IsColumnarCatalog(formatVersion))
            return TimeCatalogV4Codec.ReadAfterVersion(r, formatVersion);

        if (formatVersion != LegacyFormatVersion)
        {
            return Error<TimePrimaryState>(TimeErrors.Format(
                $"Unsupported primary format version {formatVersion}."));
        }

        var seriesResult = ReadSeriesSection(r);
        if (!seriesResult.IsSuccess(out var seriesState, out var error))
            return Error<TimePrimaryState>(error);

        var eventResult = ReadEventSection(r);
        if (!eventResult.IsSuccess(out var eventState, out error))
            return Error<TimePrimaryState>(error);

        // Only the legacy fields are filled; segment-related properties keep their defaults from
        // TimePrimaryState.
        return Success(new TimePrimaryState
        {
            FormatVersion = LegacyFormatVersion,
            NextSeriesId = seriesState.NextSeriesId,
            SeriesShards = seriesState.Shards,
            NextEventTableId = eventState.NextEventTableId,
            EventTables = eventState.EventTables
        });
    }

    /// <summary>
    /// Reads the next series id and a count in 0..50,000,000, then that many shards. One bad shard
    /// fails the whole section.
    /// </summary>
    private static Result<SeriesSectionState> ReadSeriesSection(BinaryReader r)
    {
        var nextId = r.ReadUInt64();
        var seriesCount = r.ReadInt32();
        if (seriesCount is < 0 or > MaximumSeriesCount)
            return Error<SeriesSectionState>(TimeErrors.Format("Invalid series count."));

        var shards = new List<SeriesShard>(seriesCount);
        for (var i = 0; i < seriesCount; i++)
        {
            var shardResult = ReadSeriesShard(r);
            if (!shardResult.IsSuccess(out var shard, out var error))
                return Error<SeriesSectionState>(error);
            shards.Add(shard);
        }

        return Success(new SeriesSectionState(nextId, shards));
    }

    private static Result<EventSectionState> ReadEventSection(BinaryReader r)
    {
        var nextId = r.ReadUInt64();
        var tableCount = r.ReadInt32();
        if (tableCount is < 0 or > MaximumEventTableCount)
            return Error<EventSectionState>(TimeErrors.Format("Invalid event table count."));

        var tables = new List<EventTableShard>(tableCount);
        for (var i = 0; i < tableCount; i++)
        {
            var tableResult = ReadEventTable(r);
            if (!tableResult.IsSuccess(out var table, out var error))
                return Error<EventSectionState>(error);
            tables.Add(table);
        }

        return Success(new EventSectionState(nextId, tables));
    }

    /// <summary>
    /// Layout: id, metric name, label count, key/value pairs, sample count, then 16 bytes per
    /// sample (timestamp and the value's raw 64-bit pattern), matching what ReadSeriesShard
    /// expects.
    /// </summary>
    private static void WriteSeriesShard(BinaryWriter w, SeriesShard shard)
    {
        w.Write(shard.Id.Value);
        w.Write(shard.Key.MetricName);
        w.Write(shard.Key.Labels.Count);
        foreach (var (k, v) in shard.Key.Labels)
        {
            w.Write(k);
            w.Write(v);
        }

        var samples = shard.SnapshotSamples();
        w.Write(samples.Count);
        foreach (var sample in samples)
        {
            w.Write(sample.TimestampUnixNanos);
            w.Write(BitConverter.DoubleToInt64Bits(sample.Value));
        }
    }

    private static Result<SeriesShard> ReadSeriesShard(BinaryReader r)
    {
        var id = new SeriesId(r.ReadUInt64());
        var metricName = r.ReadString();
        var labelCount = r.ReadInt32();
        if (labelCount is < 0 or > MaximumSeriesLabelCount)
            return Error<SeriesShard>(TimeErrors.Format("Invalid label count."));

        // Keys compare ordinally. The key is read before its value because the indexer expression
        // is evaluated first, and a repeated key keeps its last value without an error.
        var labels = new Dictionary<string, string>(labelCount, StringComparer.Ordinal);
        for (var i = 0; i < labelCount; i++)
            labels[r.ReadString()] = r.ReadString();

        var key = new SeriesKey(metricName, labels);
        var shard = new SeriesShard(id, key);
        // Example: with 100 bytes left after this count, 100 / 16 = 6, so any count above 6 is
        // refused.
        var sampleCount = r.ReadInt32();
        // A sample takes 16 bytes, so a count the rest of the body cannot hold is refused before
        // the list is allocated.
        if (sampleCount < 0 || sampleCount > (r.BaseStream.Length - r.BaseStream.Position) / 16)
            return Error<SeriesShard>(TimeErrors.Format("Invalid sample count."));

        var samples = new List<SamplePoint>(sampleCount);
        for (var i = 0; i < sampleCount; i++)
        {
            var ts = r.ReadInt64();
            var value = BitConverter.Int64BitsToDouble(r.ReadInt64());
            samples.Add(new SamplePoint(ts, value));
        }

        shard.LoadSamples(samples);
        return Success(shard);
    }

    /// <summary>
    /// Each event is written as id, timestamp, slab length and slab bytes, giving 20 fixed bytes
    /// before the slab. A row body that cannot be encoded throws InvalidOperationException out of
    /// Encode instead of returning an error.
    /// </summary>
    private static void WriteEventTable(BinaryWriter w, EventTableShard table)
    {
        w.Write(table.Id.Value);
        w.Write(table.Schema.TableName);
        w.Write(table.Schema.Fields.Length);
        foreach (var field in table.Schema.Fields)
        {
            w.Write(field.Name);
            w.Write((ushort)field.WireType);
            w.Write((byte)field.IndexKind);
        }

        var events = table.SnapshotEvents();
        w.Write(events.Count);
        foreach (var evt in events)
        {
            w.Write(evt.EventId);
            w.Write(evt.TimestampUnixNanos);
            var body = LorrovexSlabV2Codec.TryEncodeRowBody(
                table.Schema.TypeDescriptor,
                evt.Cells);
            if (!body.IsSuccess(out var bytes, out var error))
                throw new InvalidOperationException("Failed to encode event row body for primary.");
            w.Write(bytes.Length);
            w.Write(bytes);
        }
    }

    /// <summary>
    /// Unlike labels and samples, a table must have at least one field and at most 256. Wire type
    /// and index kind are cast directly from their stored numbers.
    /// </summary>
    private static Result<EventTableShard> ReadEventTable(BinaryReader r)
    {
        var id = new EventTableId(r.ReadUInt64());
        var tableName = r.ReadString();
        var fieldCount = r.ReadInt32();
        if (fieldCount <= 0 || fieldCount > MaximumEventFieldCountPerTable)
            return Error<EventTableShard>(TimeErrors.Format("Invalid event field count."));

        var fields = new List<EventFieldSpec>(fieldCount);
        for (var i = 0; i < fieldCount; i++)
        {
            var name = r.ReadString();
            var wireType = (LorrovexWireType)r.ReadUInt16();
            var indexKind = (EventFieldIndexKind)r.ReadByte();
            fields.Add(new EventFieldSpec(name, wireType, indexKind));
        }

        var schema = new EventTableSchema(tableName, fields);
        var shard = new EventTableShard(id, schema);
        // Example: 100 bytes left allows at most 100 / 20 = 5 events.
        var eventCount = r.ReadInt32();
        // An event takes at least 20 bytes: id, timestamp and slab length.
        if (eventCount < 0 || eventCount > (r.BaseStream.Length - r.BaseStream.Position) / 20)
            return Error<EventTableShard>(TimeErrors.Format("Invalid event count."));

        var events = new List<WideEventRecord>(eventCount);
        for (var i = 0; i < eventCount; i++)
        {
            var eventId = r.ReadUInt64();
            var timestamp = r.ReadInt64();
            var bodyLength = r.ReadInt32();
            // Each slab is capped at 64 MiB. ReadBytes returns fewer bytes instead of throwing if
            // the stream ends early, so the row decoder gets whatever remains.
            if (bodyLength is < 0 or > MaximumEventPayloadBytes)
                return Error<EventTableShard>(TimeErrors.Format("Invalid event slab length."));
            var body = r.ReadBytes(bodyLength);

            var cellsResult = LorrovexSlabV2Codec.TryDecodeRowBody(
                schema.TypeDescriptor,
                body);
            // A row decode error is passed on as returned, not wrapped in a format error.
            if (!cellsResult.IsSuccess(out var cells, out var error))
                return Error<EventTableShard>(error);

            events.Add(new WideEventRecord(eventId, timestamp, cells));
        }

        shard.LoadEvents(events);
        return Success(shard);
    }

    private readonly record struct SeriesSectionState(ulong NextSeriesId, List<SeriesShard> Shards);

    private readonly record struct EventSectionState(ulong NextEventTableId, List<EventTableShard> EventTables);
}
