using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

/// <summary>
/// The on-disk codec for one series key page: a CRC-framed, id-ordered list of
/// (series id ↔ key) rows. The CRC is only the whole-file integrity check; the
/// directory's bucket refs carry the hashed key lookup.
/// </summary>
internal static class SeriesKeyPageCodec
{
    public const uint Magic = 0x59_4B_53_4D; // "MSKY"

    /// <summary>
    /// Caps the allocation made from a decoded count, so a damaged page cannot request a huge
    /// array.
    /// </summary>
    private const int MaxRecords = 100000;

    /// <summary>
    /// Encodes records as one CRC-framed page, sorted by id (the page layout:
    /// a page holds a stable, id-ordered run of series).
    /// </summary>
    public static byte[] Encode(IReadOnlyList<SeriesKeyRecord> records)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(Magic);
            writer.Write(records.Count);
            // Sorted on write as well, so a page stays id-ordered even when callers pass rows in
            // any order.
            foreach (var record in records.OrderBy(row => row.Id))
            {
                WriteRecord(writer, record);
            }
        }

        return SeriesKeyFileCodec.WithCrc(stream.ToArray());
    }

    /// <summary>Decodes a page, rejecting any file whose magic or CRC is wrong.</summary>
    public static Result<SeriesKeyRecord[]> Decode(byte[] bytes)
    {
        if (!SeriesKeyFileCodec.TryUnwrap(bytes, Magic, out var body, out var frameError))
        {
            return Result.Error<SeriesKeyRecord[]>(frameError!);
        }

        try
        {
            return ReadRecords(body);
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ArgumentException or FormatException)
        {
            return Result.Error<SeriesKeyRecord[]>(TimeErrors.Format(ex.Message));
        }
    }

    private static void WriteRecord(BinaryWriter writer, SeriesKeyRecord record)
    {
        writer.Write(record.Id);
        writer.Write(record.Key.MetricName);
        writer.Write(record.Key.Labels.Count);
        foreach (var (name, value) in record.Key.Labels)
        {
            writer.Write(name);
            writer.Write(value);
        }
    }

    private static Result<SeriesKeyRecord[]> ReadRecords(byte[] body)
    {
        using var stream = new MemoryStream(body, writable: false);
        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: false);
        _ = reader.ReadUInt32(); // magic, already validated by the frame check
        var count = reader.ReadInt32();
        if (count < 0 || count > MaxRecords)
        {
            return Result.Error<SeriesKeyRecord[]>(TimeErrors.Format("Invalid series key page count."));
        }

        var records = new SeriesKeyRecord[count];
        for (var i = 0; i < count; i++)
        {
            var result = ReadRecord(reader);
            if (!result.IsSuccess(out var record, out var error))
            {
                return Result.Error<SeriesKeyRecord[]>(error);
            }

            records[i] = record;
        }

        return Result.Success(records);
    }

    private static Result<SeriesKeyRecord> ReadRecord(BinaryReader reader)
    {
        var id = reader.ReadUInt64();
        var metric = reader.ReadString();
        var count = reader.ReadInt32();
        // Bounds the dictionary preallocation against a damaged count.
        if (count < 0 || count > 10000)
        {
            return Result.Error<SeriesKeyRecord>(TimeErrors.Format("Invalid series key label count."));
        }

        var labels = new Dictionary<string, string>(count, StringComparer.Ordinal);
        for (var i = 0; i < count; i++)
        {
            // A repeated label name overwrites the earlier value instead of throwing.
            labels[reader.ReadString()] = reader.ReadString();
        }

        return Result.Success(new SeriesKeyRecord(id, new SeriesKey(metric, labels)));
    }
}
