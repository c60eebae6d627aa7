/*
 * Packs a segment header and its granules into a single length-prefixed, CRC-checked byte object,
 * unpacks it again, and names the object key for a segment ID. The layout is little-endian
 * throughout. It holds a 32-bit magic, a 16-bit version, a 32-bit header length and the header
 * bytes, then a 32-bit granule count. Each granule follows as a 32-bit length and its bytes, and a
 * 4-byte CRC-32 of everything before it comes last.
 */
using System.Buffers.Binary;
using System.IO;
using LorrovexWire.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

/// <summary>
/// Segment body held as one object: the header and its granules.
/// </summary>
internal sealed record SegmentImage(byte[] Header, byte[][] Granules);

internal static class SegmentObjectCodec
{
    public const uint Magic = 0x4F53544D; // MTSO
    public const ushort Version = 1;

    public static byte[] Encode(SegmentImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        using var body = new MemoryStream();
        using (var writer = new BinaryWriter(body))
        {
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(image.Header.Length);
            writer.Write(image.Header);
            writer.Write(image.Granules.Length);
            foreach (byte[] granule in image.Granules)
            {
                writer.Write(granule.Length);
                writer.Write(granule);
            }
        }

        byte[] bytes = body.ToArray();
        // The CRC trailer is appended after the BinaryWriter is closed, so it covers the full
        // written body.
        var result = new byte[bytes.Length + 4];
        bytes.CopyTo(result, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(bytes.Length, 4), LorrovexIeeeCrc32.Compute(bytes));
        return result;
    }

    public static Result<SegmentImage> Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 16)
        {
            return Result.Error<SegmentImage>(TimeErrors.Format("Segment object is too short."));
        }

        // The CRC is checked before any field is parsed, so corrupted bytes fail here instead of
        // yielding odd lengths.
        uint expectedCrc = BinaryPrimitives.ReadUInt32LittleEndian(bytes[^4..]);
        ReadOnlySpan<byte> body = bytes[..^4];
        if (expectedCrc != LorrovexIeeeCrc32.Compute(body))
        {
            return Result.Error<SegmentImage>(TimeErrors.Format("Segment object CRC mismatch."));
        }

        try
        {
            // On truncated input, span slicing or reads throw ArgumentOutOfRangeException, which
            // is an ArgumentException, so the catch turns it into a format error.
            return Read(body);
        }
        catch (Exception exception) when (exception is EndOfStreamException or IOException or ArgumentException)
        {
            return Result.Error<SegmentImage>(TimeErrors.Format(exception.Message));
        }
    }

    /// <summary>
    /// The ID is written as 16 lowercase hex digits, e.g. 255 gives segments/00000000000000ff.
    /// </summary>
    public static string ObjectKey(ulong segmentId) => "segments/" + segmentId.ToString("x16");

    private static Result<SegmentImage> Read(ReadOnlySpan<byte> body)
    {
        if (BinaryPrimitives.ReadUInt32LittleEndian(body) != Magic)
        {
            return Result.Error<SegmentImage>(TimeErrors.Format("Segment object magic mismatch."));
        }

        if (BinaryPrimitives.ReadUInt16LittleEndian(body[4..]) != Version)
        {
            return Result.Error<SegmentImage>(TimeErrors.Format("Segment object version is not 1."));
        }

        int headerLength = BinaryPrimitives.ReadInt32LittleEndian(body[6..]);
        // The header starts at offset 10, after the magic, version and length. For example,
        // headerLength 20 places the header at 10 through 29 and the granule count at 30.
        if (headerLength < 0 || 10 + headerLength > body.Length)
        {
            return Result.Error<SegmentImage>(TimeErrors.Format("Segment object header length is invalid."));
        }

        byte[] header = body.Slice(10, headerLength).ToArray();
        int position = 10 + headerLength;
        int granuleCount = BinaryPrimitives.ReadInt32LittleEndian(body[position..]);
        // The count is capped before the granule array is allocated, which bounds the allocation
        // made from a value read off the input.
        if (granuleCount < 0 || granuleCount > 1_000_000)
        {
            return Result.Error<SegmentImage>(TimeErrors.Format("Segment object granule count is invalid."));
        }

        position += 4;
        var granules = new byte[granuleCount][];
        for (int index = 0; index < granuleCount; index++)
        {
            int length = BinaryPrimitives.ReadInt32LittleEndian(body[position..]);
            position += 4;
            if (length < 0 || position + length > body.Length)
            {
                return Result.Error<SegmentImage>(TimeErrors.Format("Segment object granule length is invalid."));
            }

            granules[index] = body.Slice(position, length).ToArray();
            position += length;
        }

        return Result.Success(new SegmentImage(header, granules));
    }
}
