/*
 * Serializes series key references as a magic word, a count and fixed-size CRC and series id
 * pairs, wraps the result with a checksum, and parses such blobs back, turning framing or
 * truncation problems into format errors instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Robotico.Result;

namespace SelroRo.Storage;

internal static class SeriesKeyBucketCodec
{
    public const uint Magic = 0x424B_544D;

    /// <summary>
    /// Bounds the stored count so a corrupt header cannot request a huge array.
    /// </summary>
    private const int MaxRefs = 10_000_000;

    public static byte[] Encode(IReadOnlyList<SeriesKeyRef> refs)
    {
        using var memory = new MemoryStream();
        using (var output = new BinaryWriter(
            memory, Encoding.UTF8, leaveOpen: true))
        {
            output.Write(Magic);
            output.Write(refs.Count);
            // Sorting by series id makes the same set encode to the same bytes whatever order it
            // arrives in.
            foreach (var entry in refs.OrderBy(row => row.SeriesId))
            {
                output.Write(entry.Crc);
                output.Write(entry.SeriesId);
            }
        }

        return SeriesKeyFileCodec.WithCrc(memory.ToArray());
    }

    public static Result<SeriesKeyRef[]> Decode(byte[] bytes)
    {
        if (!SeriesKeyFileCodec.TryUnwrap(bytes, Magic, out var body, out var error))
            return Result.Error<SeriesKeyRef[]>(error);
        // A truncated body throws EndOfStreamException during reading, which is returned as a
        // format error.
        try
        {
            return ReadRefs(body);
        }
        catch (Exception exception)
            when (exception is EndOfStreamException
                       or IOException
                       or ArgumentException)
        {
            return Result.Error<SeriesKeyRef[]>(
                TimeErrors.Format(exception.Message));
        }
    }

    private static Result<SeriesKeyRef[]> ReadRefs(byte[] body)
    {
        using var memory = new MemoryStream(body, writable: false);
        using var input = new BinaryReader(
            memory, Encoding.UTF8, leaveOpen: false);
        // The unwrapped body still begins with the magic word, which is read and discarded.
        _ = input.ReadUInt32();
        var count = input.ReadInt32();
        if (count < 0 || count > MaxRefs)
            return Result.Error<SeriesKeyRef[]>(
                TimeErrors.Format("Invalid series key bucket count."));
        var refs = new SeriesKeyRef[count];
        for (var index = 0; index < count; index++)
            refs[index] = new SeriesKeyRef(input.ReadUInt32(), input.ReadUInt64());
        return Result.Success(refs);
    }
}
