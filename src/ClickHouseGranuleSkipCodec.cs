/*
 * Reads and writes per-granule min/max statistics for a time segment so that queries can skip
 * granules whose values cannot match. Encode writes a fixed 38-byte header (magic, format version,
 * time range, row count, granule size, granule count, column count), then one kind byte per
 * column, then each granule with its statistics, and appends a CRC32. Decode checks that CRC, the
 * magic and the version before it parses anything, so corrupt input fails early as an error
 * result. The resulting GranuleSkipBlock answers the Rejects* probes, where true means the granule
 * is proven unable to match and may be skipped.
 */
using System.Buffers.Binary;
using LorrovexWire.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

/// <summary>
/// Holds decoded statistics indexed as Granules[granule].Columns[column]. The constructor keeps the
/// given arrays as they are, without copying. Every Rejects* method throws on an out-of-range
/// granule or column index, and it reads only the fields that belong to that column's kind.
/// </summary>
internal sealed class GranuleSkipBlock
{
    public GranuleSkipBlock(
        int rowCount,
        int granuleRows,
        Kind[] kinds,
        Granule[] granules)
    {
        RowCount = rowCount;
        GranuleRows = granuleRows;
        Kinds = kinds;
        Granules = granules;
    }

    public int RowCount { get; }

    public int GranuleRows { get; }

    public Kind[] Kinds { get; }

    public Granule[] Granules { get; }

    public int GranuleCount => Granules.Length;

    /// <summary>
    /// A granule with no statistics is always rejected. Otherwise the value must lie inside [UMin,
    /// UMax]. For example, with min 10 and max 20, the value 25 is rejected and the value 20 is
    /// kept.
    /// </summary>
    public bool RejectsUInt64(int granule, int column, ulong value)
    {
        Stat stat = Granules[granule].Columns[column];
        return !stat.Present || value < stat.UMin || value > stat.UMax;
    }

    /// <summary>
    /// The query range is half-open [from, to). For example, with min 10 and max 20, the range [21,
    /// 30) is rejected because 20 &lt; 21, while [20, 30) is kept because 20 is not below 20.
    /// </summary>
    public bool RejectsInt64Range(int granule, int column, long fromInclusive, long toExclusive)
    {
        Stat stat = Granules[granule].Columns[column];
        return !stat.Present || stat.IMax < fromInclusive || stat.IMin >= toExclusive;
    }

    /// <summary>
    /// A NaN bound makes both comparisons false, so the granule is kept unless it is marked not
    /// present.
    /// </summary>
    public bool RejectsFloat64Range(int granule, int column, double minInclusive, double maxExclusive)
    {
        Stat stat = Granules[granule].Columns[column];
        return !stat.Present || stat.FMax < minInclusive || stat.FMin >= maxExclusive;
    }

    /// <summary>
    /// An exact probe is rejected when it sorts ordinally outside [TextMin, TextMax]. A substring
    /// probe can be ruled out only when min equals max, because then every value is that single
    /// string. For example, when both are "abc", the probe "bd" is rejected.
    /// </summary>
    public bool RejectsUtf8(int granule, int column, string probe, bool substring)
    {
        Stat stat = Granules[granule].Columns[column];
        if (!stat.Present)
        {
            return true;
        }

        if (!substring)
        {
            return string.CompareOrdinal(probe, stat.TextMin) < 0
                || string.CompareOrdinal(probe, stat.TextMax) > 0;
        }

        return string.Equals(stat.TextMin, stat.TextMax, StringComparison.Ordinal)
            && !stat.TextMin.Contains(probe, StringComparison.Ordinal);
    }

    /// <summary>
    /// Decode rejects any stored kind byte above Utf8. Opaque columns carry only the presence flag.
    /// </summary>
    public enum Kind : byte
    {
        Opaque = 0,
        UInt64 = 1,
        Int64 = 2,
        Float64 = 3,
        Utf8 = 4,
    }

    /// <summary>
    /// Each Stat carries slots for every kind, but only the pair that matches the column's kind is
    /// meaningful. ReadStat leaves the other slots at zero or "".
    /// </summary>
    public readonly record struct Stat(
        bool Present,
        ulong UMin,
        ulong UMax,
        long IMin,
        long IMax,
        double FMin,
        double FMax,
        string TextMin,
        string TextMax);

    public readonly record struct Granule(
        int RowCount,
        uint Crc32,
        Stat[] Columns);
}

/// <summary>
/// The header offsets that Decode hard-codes (version at 4, row count at 22, granule size at 26,
/// granule count at 30, column count at 34) must stay in step with the write order in Encode.
/// </summary>
internal static class GranuleSkipCodec
{
    private const int CrcByteLength = 4;
    /// <summary>
    /// Covers magic 4, version 2, two time values at 8 each, and four Int32 fields at 4 each, which
    /// sums to 38.
    /// </summary>
    private const int PrefixBytes = 38;
    /// <summary>
    /// These caps bound the array sizes allocated from untrusted header counts before any
    /// per-granule data is read.
    /// </summary>
    private const int MaxGranules = 1_000_000;
    private const int MaxColumns = 256;

    /// <summary>
    /// This is a cheap probe that checks only length, magic and version. Unlike Decode, it does not
    /// verify the CRC.
    /// </summary>
    public static bool IsVersion5(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < PrefixBytes + CrcByteLength)
        {
            return false;
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(bytes) != TimeSegmentLimits.SegmentMagic)
        {
            return false;
        }

        return BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(4, 2)) == TimeSegmentLimits.SegmentFormatVersion;
    }

    /// <summary>
    /// Each granule's Columns must hold at least kinds.Length entries, because WriteGranule indexes
    /// them by column. Granule size is taken from TimeSegmentLimits and not from the caller, and
    /// Decode rejects any other value.
    /// </summary>
    public static byte[] Encode(
        int rowCount,
        GranuleSkipBlock.Kind[] kinds,
        GranuleSkipBlock.Granule[] granules,
        long timeStart,
        long timeEnd)
    {
        ArgumentNullException.ThrowIfNull(kinds);
        ArgumentNullException.ThrowIfNull(granules);

        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
        {
            writer.Write(TimeSegmentLimits.SegmentMagic);
            writer.Write(TimeSegmentLimits.SegmentFormatVersion);
            writer.Write(timeStart);
            writer.Write(timeEnd);
            writer.Write(rowCount);
            writer.Write(TimeSegmentLimits.GranuleRowCount);
            writer.Write(granules.Length);
            writer.Write(kinds.Length);

            for (var column = 0; column < kinds.Length; column++)
            {
                writer.Write((byte)kinds[column]);
            }

            for (var granule = 0; granule < granules.Length; granule++)
            {
                WriteGranule(writer, kinds, granules[granule]);
            }

            return WithCrc(stream.ToArray());
        }
    }

    public static Result<GranuleSkipBlock> Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < PrefixBytes + CrcByteLength)
        {
            return Result.Error<GranuleSkipBlock>(TimeErrors.Format("Skip block is too short."));
        }

        // The CRC covers every byte except the trailing four, which matches what WithCrc appends.
        ReadOnlySpan<byte> body = bytes[..^CrcByteLength];
        uint stored = BinaryPrimitives.ReadUInt32LittleEndian(bytes[^CrcByteLength..]);
        if (LorrovexIeeeCrc32.Compute(body) != stored)
        {
            return Result.Error<GranuleSkipBlock>(TimeErrors.Format("Skip block CRC mismatch."));
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(body) != TimeSegmentLimits.SegmentMagic)
        {
            return Result.Error<GranuleSkipBlock>(TimeErrors.Format("Skip block magic mismatch."));
        }

        if (BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(4, 2)) != TimeSegmentLimits.SegmentFormatVersion)
        {
            return Result.Error<GranuleSkipBlock>(TimeErrors.Format("Skip block version is not 5."));
        }

        var rowCount = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(22, 4));
        var granuleRows = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(26, 4));
        var granuleCount = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(30, 4));
        var columnCount = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(34, 4));
        // A granule size that differs from the current limit is treated as a format error rather
        // than adapted to.
        if (rowCount < 0 || granuleRows != TimeSegmentLimits.GranuleRowCount)
        {
            return Result.Error<GranuleSkipBlock>(TimeErrors.Format("Skip block granule size is invalid."));
        }

        if (granuleCount < 0 || granuleCount > MaxGranules
            || columnCount < 0 || columnCount > MaxColumns)
        {
            return Result.Error<GranuleSkipBlock>(TimeErrors.Format("Skip block shape is invalid."));
        }

        // Truncated or malformed payloads surface from BinaryReader as exceptions, for example
        // EndOfStreamException. They are turned into error results here so that callers see one
        // failure path.
        try
        {
            return Read(body, rowCount, granuleRows, granuleCount, columnCount);
        }
        catch (Exception caught)
            when (caught is EndOfStreamException or IOException or ArgumentException or FormatException)
        {
            return Result.Error<GranuleSkipBlock>(TimeErrors.Format(caught.Message));
        }
    }

    private static void WriteGranule(
        BinaryWriter writer,
        GranuleSkipBlock.Kind[] kinds,
        GranuleSkipBlock.Granule granule)
    {
        writer.Write(granule.RowCount);
        writer.Write(granule.Crc32);
        for (var column = 0; column < kinds.Length; column++)
        {
            WriteStat(writer, kinds[column], granule.Columns[column]);
        }
    }

    /// <summary>
    /// The presence flag is written for every kind, and the min/max payload is written even when
    /// Present is false. ReadStat depends on this, because it always reads the payload after the
    /// flag.
    /// </summary>
    private static void WriteStat(
        BinaryWriter writer,
        GranuleSkipBlock.Kind kind,
        GranuleSkipBlock.Stat stat)
    {
        writer.Write(stat.Present);
        if (kind == GranuleSkipBlock.Kind.UInt64)
        {
            WritePair(writer, stat.UMin, stat.UMax);
            return;
        }

        if (kind == GranuleSkipBlock.Kind.Int64)
        {
            WritePair(writer, stat.IMin, stat.IMax);
            return;
        }

        if (kind == GranuleSkipBlock.Kind.Float64)
        {
            WritePair(writer, stat.FMin, stat.FMax);
            return;
        }

        if (kind == GranuleSkipBlock.Kind.Utf8)
        {
            // BinaryWriter writes strings as a length prefix followed by UTF-8 bytes, which
            // ReadString reverses.
            writer.Write(stat.TextMin);
            writer.Write(stat.TextMax);
        }
    }

    private static void WritePair(BinaryWriter writer, ulong min, ulong max)
    {
        writer.Write(min);
        writer.Write(max);
    }

    private static void WritePair(BinaryWriter writer, long min, long max)
    {
        writer.Write(min);
        writer.Write(max);
    }

    private static void WritePair(BinaryWriter writer, double min, double max)
    {
        writer.Write(min);
        writer.Write(max);
    }

    private static Result<GranuleSkipBlock> Read(
        ReadOnlySpan<byte> body,
        int rowCount,
        int granuleRows,
        int granuleCount,
        int columnCount)
    {
        // The body is copied into an array because a span cannot back a MemoryStream. Reading
        // starts after the fixed header that Decode has already parsed.
        using var stream = new MemoryStream(body.ToArray());
        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
        reader.BaseStream.Position = PrefixBytes;
        GranuleSkipBlock.Kind[] kinds = new GranuleSkipBlock.Kind[columnCount];
        for (var column = 0; column < columnCount; column++)
        {
            byte raw = reader.ReadByte();
            if (raw > (byte)GranuleSkipBlock.Kind.Utf8)
            {
                return Result.Error<GranuleSkipBlock>(
                    TimeErrors.Format("Skip block column kind is invalid."));
            }

            kinds[column] = (GranuleSkipBlock.Kind)raw;
        }

        GranuleSkipBlock.Granule[] granules =
            new GranuleSkipBlock.Granule[granuleCount];
        for (var granule = 0; granule < granuleCount; granule++)
        {
            // The first failing granule aborts the whole decode with that granule's error.
            Result<GranuleSkipBlock.Granule> read = ReadGranule(reader, kinds);
            if (!read.IsSuccess(out GranuleSkipBlock.Granule decoded, out IError? error))
            {
                return Result.Error<GranuleSkipBlock>(error);
            }

            granules[granule] = decoded;
        }

        return Result.Success(new GranuleSkipBlock(rowCount, granuleRows, kinds, granules));
    }

    private static Result<GranuleSkipBlock.Granule> ReadGranule(
        BinaryReader reader,
        GranuleSkipBlock.Kind[] kinds)
    {
        var rowCount = reader.ReadInt32();
        // The per-granule CRC is carried through into the Granule but is not checked here.
        var crc = reader.ReadUInt32();
        // A granule may hold fewer rows than the limit, for example the last, partly filled
        // granule, but never more.
        if (rowCount < 0 || rowCount > TimeSegmentLimits.GranuleRowCount)
        {
            return Result.Error<GranuleSkipBlock.Granule>(
                TimeErrors.Format("Skip block granule row count is invalid."));
        }

        GranuleSkipBlock.Stat[] columns = new GranuleSkipBlock.Stat[kinds.Length];
        for (var column = 0; column < kinds.Length; column++)
        {
            columns[column] = ReadStat(reader, kinds[column]);
        }

        return Result.Success(new GranuleSkipBlock.Granule(rowCount, crc, columns));
    }

    private static GranuleSkipBlock.Stat ReadStat(
        BinaryReader reader,
        GranuleSkipBlock.Kind kind)
    {
        // Fields must be read in exactly the order WriteStat wrote them. Any mismatch shifts every
        // later granule.
        bool present = reader.ReadBoolean();
        if (kind == GranuleSkipBlock.Kind.UInt64)
        {
            return new GranuleSkipBlock.Stat(
                present,
                reader.ReadUInt64(),
                reader.ReadUInt64(),
                0,
                0,
                0,
                0,
                "",
                "");
        }

        if (kind == GranuleSkipBlock.Kind.Int64)
        {
            long min = reader.ReadInt64();
            long max = reader.ReadInt64();
            return new GranuleSkipBlock.Stat(
                present,
                0,
                0,
                min,
                max,
                0,
                0,
                "",
                "");
        }

        if (kind == GranuleSkipBlock.Kind.Float64)
        {
            double min = reader.ReadDouble();
            double max = reader.ReadDouble();
            return new GranuleSkipBlock.Stat(
                present,
                0,
                0,
                0,
                0,
                min,
                max,
                "",
                "");
        }

        if (kind == GranuleSkipBlock.Kind.Utf8)
        {
            return new GranuleSkipBlock.Stat(
                present,
                0,
                0,
                0,
                0,
                0,
                0,
                reader.ReadString(),
                reader.ReadString());
        }

        // Opaque columns have no payload beyond the presence flag.
        return new GranuleSkipBlock.Stat(present, 0, 0, 0, 0, 0, 0, "", "");
    }

    /// <summary>
    /// Produces body followed by its little-endian CRC32, so the output is four bytes longer than
    /// the input.
    /// </summary>
    private static byte[] WithCrc(byte[] body)
    {
        var full = new byte[body.Length + CrcByteLength];
        body.CopyTo(full, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(
            full.AsSpan(body.Length, CrcByteLength),
            LorrovexIeeeCrc32.Compute(body));
        return full;
    }
}
