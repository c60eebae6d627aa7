/*
 * Builds paths beside a primary catalog by joining strings with forward slashes. Segment files sit
 * under primary + ".d", and key pages and buckets sit in its keys folder. Cache files go under
 * primary + ".cache", backups under a root's segments or keys folder, and granule files next to
 * their segment.
 */
using System.Globalization;

namespace SelroRo.Storage;

internal static class TimeSegmentPaths
{
    public static string Directory(string primaryPath) => primaryPath + ".d";

    public static string File(string primaryPath, string fileName) =>
        Directory(primaryPath) + "/" + fileName;

    /// <summary>Read-optimized hot-window segment bytes (body only, no per-read CRC).</summary>
    public static string CacheFile(string primaryPath, string fileName) =>
        primaryPath + ".cache/" + fileName;

    /// <summary>
    /// Trailing slashes or backslashes are trimmed, so "root/" and "root" give the same path.
    /// </summary>
    public static string BackupFile(string backupRoot, string fileName) =>
        backupRoot.TrimEnd('/', '\\') + "/segments/" + fileName;

    public static string KeyPageFileName(long pageIndex) =>
        $"i{pageIndex:x8}.mtkey";

    public static string KeyBucketFileName(ushort bucket) =>
        $"b{bucket:x4}.mtkey";

    public static string KeyPage(string primaryPath, long pageIndex) =>
        Directory(primaryPath) + "/keys/" + KeyPageFileName(pageIndex);

    public static string KeyBucket(string primaryPath, ushort bucket) =>
        Directory(primaryPath) + "/keys/" + KeyBucketFileName(bucket);

    public static string KeyBackupFile(string backupRoot, string fileName) =>
        backupRoot.TrimEnd('/', '\\') + "/keys/" + fileName;

    /// <summary>
    /// Example: ("seg.mtseg", 10) gives "seg.g000a.mtgrn". A name without a dot, or whose only dot
    /// is at index 0, keeps the whole name as its stem.
    /// </summary>
    public static string GranuleFileName(string segmentFileName, int granuleIndex)
    {
        var dot = segmentFileName.LastIndexOf('.');
        var stem = dot > 0 ? segmentFileName[..dot] : segmentFileName;
        return stem + ".g" + granuleIndex.ToString("x4", CultureInfo.InvariantCulture) + ".mtgrn";
    }

    public static string Beside(string segmentPath, string fileName)
    {
        var slash = segmentPath.LastIndexOf('/');
        return slash >= 0 ? segmentPath[..slash] + "/" + fileName : fileName;
    }

    public static string GranulePath(string segmentPath, int granuleIndex)
    {
        var slash = segmentPath.LastIndexOf('/');
        var segmentFile = slash >= 0 ? segmentPath[(slash + 1)..] : segmentPath;
        return Beside(segmentPath, GranuleFileName(segmentFile, granuleIndex));
    }
}
