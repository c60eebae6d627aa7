using System.Buffers.Binary;
using LorrovexWire.Hashing;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

/// <summary>
/// Shared <c>[magic u32][body][CRC-32 of everything before it]</c> framing for
/// the series key files (pages and buckets).
/// </summary>
internal static class SeriesKeyFileCodec
{
    /// <summary>Frames a body with its self-CRC.</summary>
    public static byte[] WithCrc(byte[] body)
    {
        var framed = new byte[body.Length + 4];
        body.CopyTo(framed, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(framed.AsSpan(body.Length, 4), LorrovexIeeeCrc32.Compute(body));
        return framed;
    }

    /// <summary>
    /// Verifies the CRC and magic, returning the body (magic included) as
    /// <paramref name="body"/>. False with an error for a truncated, wrong, or
    /// damaged file.
    /// </summary>
    public static bool TryUnwrap(byte[] bytes, uint magic, out byte[] body, out IError? error)
    {
        body = [];
        // At least a 4-byte magic, a 4-byte count and a 4-byte CRC.
        if (bytes.Length < 4 + 8)
        {
            error = TimeErrors.Format("Series key file is truncated.");
            return false;
        }

        var bodyLength = bytes.Length - 4;
        var stored = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(bodyLength, 4));
        var actual = LorrovexIeeeCrc32.Compute(bytes.AsSpan(0, bodyLength));
        // The CRC is checked before the magic, so a damaged file reports a CRC mismatch even when
        // its magic bytes are also hit.
        if (stored != actual)
        {
            error = TimeErrors.Format("Series key file CRC mismatch.");
            return false;
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(bytes) != magic)
        {
            error = TimeErrors.Format("Series key file magic is not valid.");
            return false;
        }

        // The trailing CRC is dropped; the magic stays at offset 0 for the record reader to skip.
        body = bytes[..bodyLength];
        error = null;
        return true;
    }
}
