/*
 * Manages a segment on disk as a header file plus numbered granule files, whose paths come from
 * TimeSegmentPaths.GranulePath. Write and Read convert between these files and a SegmentImage, and
 * Unchanged compares them byte for byte. Delete and DeleteExtra remove them, and CopyGranules
 * copies granules to another segment path. Read gets the granule count by decoding the header, so
 * only headers that GranuleSkipCodec reports as version 5 yield granules.
 */
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;
using System;

namespace SelroRo.Storage;

internal static class SegmentFileSet
{
    public static void Write(IFileAccessPort files, string segmentPath, SegmentImage image)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(image);
        for (int index = 0; index < image.Granules.Length; index++)
        {
            files.WriteAllBytesAtomic(TimeSegmentPaths.GranulePath(segmentPath, index), image.Granules[index]);
        }

        // The header is written after all the granules, so a header on disk comes after the
        // granules written with it; Read looks for the header first.
        files.WriteAllBytesAtomic(segmentPath, image.Header);
    }

    public static bool Unchanged(IFileAccessPort files, string segmentPath, SegmentImage image)
    {
        // Any missing or differing file, header or granule, makes the result false; granule files
        // beyond the image's count are not checked.
        if (!files.FileExists(segmentPath) || !files.ReadAllBytes(segmentPath).AsSpan().SequenceEqual(image.Header))
        {
            return false;
        }

        for (int index = 0; index < image.Granules.Length; index++)
        {
            string path = TimeSegmentPaths.GranulePath(segmentPath, index);
            if (!files.FileExists(path) || !files.ReadAllBytes(path).AsSpan().SequenceEqual(image.Granules[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The caller supplies the granule count because deleting does not read the header;
    /// SegmentBodyCache passes the count it recorded when writing.
    /// </summary>
    public static void Delete(IFileAccessPort files, string segmentPath, int granuleCount)
    {
        files.DeleteFileIfExists(segmentPath);
        for (int index = 0; index < granuleCount; index++)
        {
            files.DeleteFileIfExists(TimeSegmentPaths.GranulePath(segmentPath, index));
        }
    }

    public static void DeleteExtra(IFileAccessPort files, string segmentPath, int fromInclusive, int toExclusive)
    {
        // Deletes granules in the half-open range, e.g. from 3 to 5 removes granules 3 and 4.
        for (int index = fromInclusive; index < toExclusive; index++)
        {
            files.DeleteFileIfExists(TimeSegmentPaths.GranulePath(segmentPath, index));
        }
    }

    public static Result<SegmentImage> Read(IFileAccessPort files, string segmentPath)
    {
        if (!files.FileExists(segmentPath))
        {
            return Result.Error<SegmentImage>(TimeErrors.NotFound("Segment body is missing."));
        }

        byte[] header = files.ReadAllBytes(segmentPath);
        if (!GranuleSkipCodec.IsVersion5(header))
        {
            // A header of any other version is returned with an empty granule array.
            return Result.Success(new SegmentImage(header, []));
        }

        Result<GranuleSkipBlock> block = GranuleSkipCodec.Decode(header);
        if (!block.IsSuccess(out GranuleSkipBlock? value, out IError? error))
        {
            return Result.Error<SegmentImage>(error!);
        }

        var granules = new byte[value!.GranuleCount][];
        for (int index = 0; index < value.GranuleCount; index++)
        {
            string path = TimeSegmentPaths.GranulePath(segmentPath, index);
            if (!files.FileExists(path))
            {
                // A single absent granule fails the whole read instead of returning a partial
                // image.
                return Result.Error<SegmentImage>(TimeErrors.NotFound("Segment granule is missing."));
            }

            granules[index] = files.ReadAllBytes(path);
        }

        return Result.Success(new SegmentImage(header, granules));
    }

    public static void CopyGranules(IFileAccessPort files, string sourceSegment, string destSegment)
    {
        // Only granules are copied; the destination header is not written here.
        byte[] header = files.ReadAllBytes(sourceSegment);
        if (!GranuleSkipCodec.IsVersion5(header))
        {
            return;
        }

        // Best-effort; missing source granules are skipped.
        if (!GranuleSkipCodec.Decode(header).IsSuccess(out GranuleSkipBlock? block, out _))
        {
            return;
        }

        for (int index = 0; index < block!.GranuleCount; index++)
        {
            string path = TimeSegmentPaths.GranulePath(sourceSegment, index);
            if (files.FileExists(path))
            {
                files.WriteAllBytesAtomic(TimeSegmentPaths.GranulePath(destSegment, index), files.ReadAllBytes(path));
            }
        }
    }
}
