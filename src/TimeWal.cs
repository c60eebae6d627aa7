/*
 * Keeps an append-only log of storage operations as checksummed frames after a four-byte header,
 * and holds the binary codecs for the frame payloads. OpenAppend writes a fresh header or checks
 * the existing one before any Append. Each Append encodes one frame, appends it and asks for a
 * durable flush, and the instance lock serializes these appends. Replay and Rewrite are static,
 * read the whole file and walk the frames from the end of the header through TryReadFrame. Replay
 * hands each op and payload to a callback, and Rewrite copies the kept frames byte for byte. A
 * corrupt frame stops either walk with an error.
 */
using System.Buffers.Binary;
using LorrovexWire.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

using LorrovexWire.IO;

/// <summary>
/// Each value is stored as a frame's op byte, so renumbering a member makes existing logs replay
/// those frames as a different op.
/// </summary>
internal enum TimeWalOp : byte
{
    RegisterSeries = 1,
    Append = 2,
    DeleteRange = 3,
    Retention = 4,
    AppendBatch = 5,
    RegisterEventTable = 6,
    AppendEvent = 7,
    AppendEventBatch = 8,
}

/// <summary>
/// Append-only WAL file. Each frame: magic, op, payload_len, payload, crc32;
/// the file itself carries a 4-byte magic/version header.
/// </summary>
internal sealed class TimeWal
{
    private const int HeaderByteLength = 4; // MTW magic (3) + version.
    private const int FrameHeadByteLength = 6; // frame_magic + op + payload_len.
    /// <summary>
    /// Frame size example: a 24-byte Append payload takes 6 + 24 + 4 = 34 bytes on disk.
    /// </summary>
    private const int CrcByteLength = 4;
    /// <summary>
    /// TryReadFrame treats a length field above 64 MiB as corruption before allocating anything,
    /// and the cap also keeps the checked int conversion of the length in range.
    /// </summary>
    private const uint MaxPayloadBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Bounding the AppendBatch count first keeps 12 + count * 16 within int range, at most
    /// 160,000,012, so the length comparison after it cannot wrap.
    /// </summary>
    private const int MaxBatchSamples = 10_000_000;
    /// <summary>
    /// The three header magic bytes; the fourth header byte holds the format version, as written by
    /// CreateHeader and checked by ValidateHeader.
    /// </summary>
    private const byte HeaderMagicByte0 = (byte)'M';
    private const byte HeaderMagicByte1 = (byte)'T';
    private const byte HeaderMagicByte2 = (byte)'W';

    private readonly IFileAccessPort _files;
    private readonly string _path;
    /// <summary>
    /// Serializes Append on this instance only; other instances for the same path and the static
    /// Truncate, Rewrite and Replay do not take it.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// Reached only through OpenAppend, once the file exists with a header that was just written or
    /// validated.
    /// </summary>
    private TimeWal(IFileAccessPort files, string path)
    {
        _files = files;
        _path = path;
    }

    /// <summary>
    /// Resets the log to a bare header by atomically replacing the whole file, which discards every
    /// frame; IO and access failures become WalIo errors, while other exceptions propagate.
    /// </summary>
    public static Result Truncate(IFileAccessPort files, string path)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        try
        {
            files.WriteAllBytesAtomic(path, CreateHeader());
            return Result.Success();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Result.Error(TimeErrors.WalIo(exception.Message));
        }
    }

    public static Result<TimeWal> OpenAppend(IFileAccessPort files, string path)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        try
        {
            // A missing or zero-length file counts as new and gets a header; any other file must
            // already carry a valid header, or the open fails and the file is left untouched.
            if (!files.FileExists(path) || files.GetFileLengthBytes(path) == 0)
            {
                files.WriteAllBytesAtomic(path, CreateHeader());
            }
            else
            {
                // Only the first four bytes are checked here; the frames are not parsed until
                // Replay or Rewrite walks them.
                Result header = ValidateHeader(files.ReadAllBytes(path));
                if (header.IsError(out IError? headerError))
                {
                    return Result.Error<TimeWal>(headerError);
                }
            }

            return Result.Success<TimeWal>(new TimeWal(files, path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Result.Error<TimeWal>(TimeErrors.WalIo(exception.Message));
        }
    }

    public Result Append(TimeWalOp op, ReadOnlySpan<byte> payload)
    {
        using Lock.Scope scope = _gate.EnterScope();

        try
        {
            byte[] frame = EncodeFrame(op, payload);
            // The whole frame goes out in one call; a frame cut short by a crash later surfaces in
            // TryReadFrame as truncation or a CRC mismatch.
            _files.AppendAllBytes(_path, frame);
            // The flush result becomes the Append result, so a failed flush is reported even
            // though the frame bytes were already appended.
            return TimeDurableIo.TryFlushDataDurable(_path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Result.Error(TimeErrors.WalIo(exception.Message));
        }
    }

    /// <summary>
    /// Rewrites WAL keeping only frames for which <paramref name="keep"/> returns true, preserving the WAL header.
    /// </summary>
    public static Result Rewrite(IFileAccessPort files, string path, Func<TimeWalOp, byte[], bool> keep)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(keep);

        // A missing or empty log has nothing to rewrite; success is returned and no file is
        // created.
        if (!files.FileExists(path) || files.GetFileLengthBytes(path) == 0)
        {
            return Result.Success();
        }

        try
        {
            byte[] bytes = files.ReadAllBytes(path);
            // Rebuild parses and validates every frame before anything is written, so any parse
            // error leaves the file on disk unchanged.
            Result<byte[]> rebuilt = Rebuild(bytes, keep);
            if (!rebuilt.IsSuccess(out byte[]? outBytes, out IError? rebuildError))
            {
                return Result.Error(rebuildError);
            }

            // The filtered image replaces the file atomically rather than being written in place.
            files.WriteAllBytesAtomic(path, outBytes);
            return Result.Success();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Result.Error(TimeErrors.WalIo(exception.Message));
        }
    }

    /// <summary>
    /// Validates header, applies every frame via <paramref name="apply"/>; stops at the first invalid frame or failed apply and returns its error.
    /// </summary>
    public static Result Replay(IFileAccessPort files, string path, Func<TimeWalOp, byte[], Result> apply)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(apply);

        // As in Rewrite, a missing or empty log replays as success with no callbacks.
        if (!files.FileExists(path) || files.GetFileLengthBytes(path) == 0)
        {
            return Result.Success();
        }

        try
        {
            byte[] bytes = files.ReadAllBytes(path);
            Result header = ValidateHeader(bytes);
            if (header.IsError(out IError? headerError))
            {
                return Result.Error(headerError);
            }

            // Each iteration moves offset to the byte after the previous frame's CRC, so the loop
            // ends exactly at end of file or fails on a trailing partial frame.
            int offset = HeaderByteLength;
            while (offset < bytes.Length)
            {
                Result<int> consumed = TryConsumeFrame(bytes, offset, apply);
                if (!consumed.IsSuccess(out int next, out IError? frameError))
                {
                    return Result.Error(frameError);
                }

                offset = next;
            }

            return Result.Success();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Result.Error(TimeErrors.WalIo(exception.Message));
        }
    }

    private static Result<byte[]> Rebuild(byte[] bytes, Func<TimeWalOp, byte[], bool> keep)
    {
        Result header = ValidateHeader(bytes);
        if (header.IsError(out IError? headerError))
        {
            return Result.Error<byte[]>(headerError);
        }

        using MemoryStream ms = new();
        // The source header is copied verbatim, so the output keeps the version byte it was
        // validated with.
        ms.Write(bytes, 0, HeaderByteLength);

        int offset = HeaderByteLength;
        while (offset < bytes.Length)
        {
            Result<(int next, TimeWalOp op, byte[] payload)> frame = TryReadFrame(bytes, offset);
            if (!frame.IsSuccess(out (int next, TimeWalOp op, byte[] payload) parsed, out IError? parseError))
            {
                return Result.Error<byte[]>(parseError);
            }

            // Kept frames are copied as raw bytes, including head and CRC, so nothing is
            // re-encoded; if keep rejects every frame, only the header remains.
            if (keep(parsed.op, parsed.payload))
            {
                ms.Write(bytes, offset, parsed.next - offset);
            }

            offset = parsed.next;
        }

        return Result.Success(ms.ToArray());
    }

    /// <summary>
    /// Parses one frame, then runs apply; returns the offset of the following frame, or the first
    /// parse or apply error.
    /// </summary>
    private static Result<int> TryConsumeFrame(
        byte[] bytes,
        int offset,
        Func<TimeWalOp, byte[], Result> apply)
    {
        Result<(int next, TimeWalOp op, byte[] payload)> frame = TryReadFrame(bytes, offset);
        if (!frame.IsSuccess(out (int next, TimeWalOp op, byte[] payload) parsed, out IError? parseError))
        {
            return Result.Error<int>(parseError);
        }

        Result applied = apply(parsed.op, parsed.payload);
        return applied.IsError(out IError? applyError)
            ? Result.Error<int>(applyError)
            : Result.Success(parsed.next);
    }

    private static Result<(int next, TimeWalOp op, byte[] payload)> TryReadFrame(byte[] bytes, int offset)
    {
        // The magic, op and length bytes are needed before anything else can be read.
        if (offset + FrameHeadByteLength > bytes.Length)
        {
            return Result.Error<(int, TimeWalOp, byte[])>(TimeErrors.WalFrame("WAL truncated at frame header."));
        }

        byte frameMagic = bytes[offset];
        if (frameMagic != TimeFormatConstants.WalFrameMagic)
        {
            return Result.Error<(int, TimeWalOp, byte[])>(TimeErrors.WalMagic("WAL frame magic mismatch."));
        }

        // The op byte is cast without a range check, so the callback sees whatever value was
        // stored.
        TimeWalOp op = (TimeWalOp)bytes[offset + 1];
        uint payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 2, sizeof(uint)));
        if (payloadLength > MaxPayloadBytes)
        {
            return Result.Error<(int, TimeWalOp, byte[])>(TimeErrors.WalFrame("WAL payload length unreasonable."));
        }

        int payloadOffset = offset + FrameHeadByteLength;
        // Example: a frame at offset 4 with a 24-byte payload has its payload at 10, its CRC at
        // 34, and the next frame at 38.
        int crcOffset = payloadOffset + checked((int)payloadLength);
        if (crcOffset + CrcByteLength > bytes.Length)
        {
            return Result.Error<(int, TimeWalOp, byte[])>(TimeErrors.WalFrame("WAL truncated at payload/CRC."));
        }

        // The payload is copied into its own array so the caller's result does not alias the file
        // buffer.
        byte[] payload = bytes.AsSpan(payloadOffset, checked((int)payloadLength)).ToArray();
        uint expectedCrc = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(crcOffset, CrcByteLength));
        // The CRC covers only the op byte and payload; the magic and length are guarded by the
        // magic test and the bounds checks above.
        if (ComputeCrc(op, payload) != expectedCrc)
        {
            return Result.Error<(int, TimeWalOp, byte[])>(TimeErrors.WalCrc("WAL CRC mismatch — refuse silent corruption."));
        }

        // The returned offset points just past the CRC, where the next frame or end of file must
        // begin.
        return Result.Success<(int, TimeWalOp, byte[])>((crcOffset + CrcByteLength, op, payload));
    }

    /// <summary>
    /// Encodes RegisterSeries payload: u64 seriesId, len-prefixed metric name, i32 label count, then the label pairs.
    /// </summary>
    public static byte[] EncodeRegister(SeriesId id, SeriesKey key)
    {
        using MemoryStream ms = new();
        using BinaryWriter writer = new(ms, System.Text.Encoding.UTF8, leaveOpen: true);
        // BinaryWriter stores each string as a 7-bit-encoded length prefix plus UTF-8 bytes, and
        // DecodeRegister reads the same sequence, so the two methods must change together.
        writer.Write(id.Value);
        writer.Write(key.MetricName);
        // Label pairs follow in the enumeration order of key.Labels, preceded by their four-byte
        // count.
        writer.Write(key.Labels.Count);
        foreach ((string name, string value) in key.Labels)
        {
            writer.Write(name);
            writer.Write(value);
        }

        return ms.ToArray();
    }

    public static Result<(SeriesId id, SeriesKey key)> DecodeRegister(ReadOnlySpan<byte> payload)
    {
        try
        {
            using MemoryStream ms = new(payload.ToArray(), writable: false);
            using BinaryReader reader = new(ms, System.Text.Encoding.UTF8, leaveOpen: true);
            ulong rawId = reader.ReadUInt64();
            string metric = reader.ReadString();
            int labelCount = reader.ReadInt32();
            // A negative count, or one above 10,000, is rejected before it is used to size the
            // dictionary.
            if (labelCount < 0 || labelCount > 10_000)
            {
                return Result.Error<(SeriesId, SeriesKey)>(TimeErrors.WalFrame("Invalid label count in RegisterSeries."));
            }

            var labels = new Dictionary<string, string>(labelCount, StringComparer.Ordinal);
            for (int i = 0; i < labelCount; i++)
            {
                string name = reader.ReadString();
                string value = reader.ReadString();
                // Indexer assignment means a repeated label name keeps its last value instead of
                // throwing.
                labels[name] = value;
            }

            return Result.Success<(SeriesId, SeriesKey)>((new SeriesId(rawId), new SeriesKey(metric, labels)));
        }
        catch (Exception exception) when (exception is EndOfStreamException or ArgumentException or IOException or FormatException)
        {
            // Reading past the payload end or hitting a malformed length prefix becomes a WalFrame
            // error rather than an exception.
            return Result.Error<(SeriesId, SeriesKey)>(TimeErrors.WalFrame(exception.Message));
        }
    }

    /// <summary>
    /// Encodes Append payload: u64 seriesId + i64 timestampUnixNanos + f64 value.
    /// </summary>
    public static byte[] EncodeAppend(SeriesId id, long ts, double value)
    {
        // Fixed 24 bytes: id at 0, timestamp at 8 and value at 16, all little-endian; the double
        // is stored as its raw bits, so NaN payloads and negative zero round-trip exactly.
        byte[] buffer = new byte[24];
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(0, sizeof(ulong)), id.Value);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(sizeof(ulong), sizeof(long)), ts);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(16, sizeof(long)), BitConverter.DoubleToInt64Bits(value));
        return buffer;
    }

    public static Result<(SeriesId id, long ts, double value)> DecodeAppend(ReadOnlySpan<byte> payload)
    {
        // Exact-length check, so truncated and oversized payloads are both rejected.
        if (payload.Length != 24)
        {
            return Result.Error<(SeriesId, long, double)>(TimeErrors.WalFrame("Append payload length must be 24."));
        }

        ulong rawId = BinaryPrimitives.ReadUInt64LittleEndian(payload[..sizeof(ulong)]);
        long ts = BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(sizeof(ulong), sizeof(long)));
        double value = BitConverter.Int64BitsToDouble(
            BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(16, sizeof(long))));
        return Result.Success<(SeriesId, long, double)>((new SeriesId(rawId), ts, value));
    }

    public static byte[] EncodeDeleteRange(SeriesId id, long from, long to)
    {
        byte[] buffer = new byte[24];
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(0, sizeof(ulong)), id.Value);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(sizeof(ulong), sizeof(long)), from);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(16, sizeof(long)), to);
        return buffer;
    }

    public static Result<(SeriesId id, long from, long to)> DecodeDeleteRange(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 24)
        {
            return Result.Error<(SeriesId, long, long)>(TimeErrors.WalFrame("DeleteRange payload length must be 24."));
        }

        // The bounds are returned as stored; this decoder does not check their order.
        ulong id = BinaryPrimitives.ReadUInt64LittleEndian(payload[..sizeof(ulong)]);
        long from = BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(sizeof(ulong), sizeof(long)));
        long to = BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(16, sizeof(long)));
        return Result.Success<(SeriesId, long, long)>((new SeriesId(id), from, to));
    }

    public static byte[] EncodeRetention(long retainAfterExclusive)
    {
        // The payload is only the eight little-endian bytes of the value, which DecodeRetention
        // requires at exactly that length.
        byte[] buffer = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(buffer, retainAfterExclusive);
        return buffer;
    }

    public static Result<long> DecodeRetention(ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 8)
        {
            return Result.Error<long>(TimeErrors.WalFrame("Retention payload length must be 8."));
        }

        return Result.Success(BinaryPrimitives.ReadInt64LittleEndian(payload));
    }

    /// <summary>
    /// Encodes AppendBatch payload: u64 seriesId, i32 count, then count x16 bytes (i64 timestamp + f64 value LE).
    /// </summary>
    public static byte[] EncodeAppendBatch(SeriesId id, ReadOnlySpan<SamplePoint> samples)
    {
        // Size is a 12-byte head (id plus count) and 16 bytes per sample; for example, 3 samples
        // take 12 + 48 = 60 bytes.
        byte[] buffer = new byte[12 + (samples.Length * 16)];
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(0, sizeof(ulong)), id.Value);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(8, sizeof(int)), samples.Length);
        int offset = 12;
        foreach (SamplePoint sample in samples)
        {
            BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(offset, sizeof(long)), sample.TimestampUnixNanos);
            BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(offset + sizeof(long), sizeof(long)),
                BitConverter.DoubleToInt64Bits(sample.Value));
            offset += 16;
        }

        return buffer;
    }

    public static Result<(SeriesId id, SamplePoint[] samples)> DecodeAppendBatch(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 12)
        {
            return Result.Error<(SeriesId, SamplePoint[])>(TimeErrors.WalFrame("AppendBatch payload too short."));
        }

        ulong rawId = BinaryPrimitives.ReadUInt64LittleEndian(payload[..sizeof(ulong)]);
        int count = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(8, sizeof(int)));
        // The length must equal 12 + count * 16 exactly, so trailing bytes and short bodies both
        // fail; for example, count 3 needs exactly 60 bytes.
        if (count < 0 || count > MaxBatchSamples || payload.Length != 12 + (count * 16))
        {
            return Result.Error<(SeriesId, SamplePoint[])>(TimeErrors.WalFrame("AppendBatch length/count mismatch."));
        }

        SamplePoint[] samples = new SamplePoint[count];
        int offset = 12;
        for (int index = 0; index < count; index++)
        {
            long ts = BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(offset, sizeof(long)));
            long valueBits = BinaryPrimitives.ReadInt64LittleEndian(payload.Slice(offset + sizeof(long), sizeof(long)));
            samples[index] = new SamplePoint(ts, BitConverter.Int64BitsToDouble(valueBits));
            offset += 16;
        }

        return Result.Success<(SeriesId, SamplePoint[])>((new SeriesId(rawId), samples));
    }

    /// <summary>
    /// The fourth byte is PrimaryFormatVersion cast to a byte, the same cast ValidateHeader
    /// compares against.
    /// </summary>
    private static byte[] CreateHeader()
    {
        return
        [
            HeaderMagicByte0,
            HeaderMagicByte1,
            HeaderMagicByte2,
            (byte)TimeFormatConstants.PrimaryFormatVersion,
        ];
    }

    private static Result ValidateHeader(ReadOnlySpan<byte> bytes)
    {
        // Length, magic and version are checked in that order, and each failure yields its own
        // error kind.
        if (bytes.Length < HeaderByteLength)
        {
            return Result.Error(TimeErrors.WalFrame("WAL truncated at header."));
        }

        if (bytes[0] != HeaderMagicByte0
            || bytes[1] != HeaderMagicByte1
            || bytes[2] != HeaderMagicByte2)
        {
            return Result.Error(TimeErrors.WalMagic("WAL magic mismatch."));
        }

        if (bytes[3] != (byte)TimeFormatConstants.PrimaryFormatVersion)
        {
            return Result.Error(TimeErrors.WalVersion(
                $"Unsupported WAL version {bytes[3]}; expected {TimeFormatConstants.PrimaryFormatVersion}."));
        }

        return Result.Success();
    }

    private static byte[] EncodeFrame(TimeWalOp op, ReadOnlySpan<byte> payload)
    {
        // Builds the layout TryReadFrame parses: magic at 0, op at 1, length at 2 to 5, payload
        // from 6, and the CRC last.
        byte[] buffer = new byte[FrameHeadByteLength + payload.Length + CrcByteLength];
        buffer[0] = TimeFormatConstants.WalFrameMagic;
        buffer[1] = (byte)op;
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(2, sizeof(uint)), (uint)payload.Length);
        payload.CopyTo(buffer.AsSpan(FrameHeadByteLength));
        uint crc = ComputeCrc(op, payload);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(FrameHeadByteLength + payload.Length, sizeof(uint)), crc);
        return buffer;
    }

    private static uint ComputeCrc(TimeWalOp op, ReadOnlySpan<byte> payload)
    {
        // The accumulator is seeded with all ones, fed the op byte and then the payload, and
        // inverted at the end, so op and payload are checksummed as one sequence without being
        // copied together.
        Span<byte> opByte = stackalloc byte[1];
        opByte[0] = (byte)op;
        uint acc = LorrovexIeeeCrc32.Accumulate(uint.MaxValue, opByte);
        acc = LorrovexIeeeCrc32.Accumulate(acc, payload);
        return acc ^ uint.MaxValue;
    }
}
