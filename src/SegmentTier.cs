/*
 * Moves segment bodies from local files into an object store once their time range ended at least
 * a hot window ago, and brings them back on demand. Commit uploads an image, records its object
 * key on the catalog entry, publishes through the callback, and only then deletes the local files.
 * TierOutstanding runs the same step over a catalog, while Locate and RestoreLocal serve a body
 * locally or from the store. Without an object store nothing is tiered.
 */
using LorrovexWire.IO;
using Robotico.Result;

namespace SelroRo.Storage;

internal sealed class SegmentTier : IDisposable
{
    private const long DefaultHotWindow = TimeSegmentLimits.LocalHotWindowNanos;

    private readonly IFileAccessPort _files;
    private readonly string _primaryPath;
    private readonly ITimeSegmentStore _objects;
    private readonly SegmentBodyCache _cache;
    private readonly Func<Result> _publish;
    private readonly Func<long> _now;
    private readonly long _hotWindowNanos;

    private bool _disposed;

    public SegmentTier(
        IFileAccessPort files,
        string primaryPath,
        ITimeSegmentStore objects,
        long hotWindowNanos,
        Func<long> now,
        Func<Result> publish)
    {
        _files = files;
        _primaryPath = primaryPath;
        _objects = objects;
        _publish = publish;
        _now = now ?? UtcNowNanos;
        // A window of zero or less falls back to the default, so the window used is always
        // positive.
        _hotWindowNanos = hotWindowNanos > 0L ? hotWindowNanos : DefaultHotWindow;
        if (objects is not null)
            _cache = new SegmentBodyCache(files, objects, primaryPath);
    }

    public int ResidentBytes => _cache?.ResidentBytes ?? 0;

    public Result Commit(SegmentCatalogEntry entry, SegmentImage image)
    {
        // Due is false when there is no object store, so the calls below never reach a null
        // _objects.
        if (!Due(entry))
            return Result.Success();
        var key = SegmentObjectCodec.ObjectKey(entry.SegmentId);
        _cache?.Invalidate(key);
        var put = _objects.Put(key, SegmentObjectCodec.Encode(image));
        // A failed upload leaves the entry without a locator and the local file in place, so the
        // entry stays due and a later pass tries it again.
        if (put.IsError(out _))
            return Result.Success();
        entry.Locator = key;
        var published = _publish();
        // Clearing the locator keeps the entry matching the last published catalog, and the local
        // file is kept because no durable record points at the object.
        if (published.IsError(out _))
        {
            entry.Locator = null;
            return Result.Error(
                TimeErrors.Io("Object locator was not made durable."));
        }

        // Deletion comes last, after the locator is durable, so the only copy is never in the
        // store without a published key.
        SegmentFileSet.Delete(
            _files,
            TimeSegmentPaths.File(_primaryPath, entry.FileName),
            image.Granules.Length);
        return Result.Success();
    }

    public Result TierOutstanding(
        IReadOnlyList<SegmentCatalogEntry> segments)
    {
        if (_objects is null)
            return Result.Success();
        foreach (var entry in segments)
        {
            if (!Due(entry))
                continue;
            var path = TimeSegmentPaths.File(_primaryPath, entry.FileName);
            var read = SegmentFileSet.Read(_files, path);
            // Unreadable local files are skipped instead of failing the pass, but the first Commit
            // error ends it.
            if (!read.IsSuccess(out var image, out _))
                continue;
            var commit = Commit(entry, image);
            if (commit.IsError(out var error))
                return Result.Error(error);
        }

        return Result.Success();
    }

    public Result<string> Locate(SegmentCatalogEntry entry)
    {
        var path = TimeSegmentPaths.File(_primaryPath, entry.FileName);
        if (_files.FileExists(path))
            return Result.Success(path);
        if (string.IsNullOrEmpty(entry.Locator) || _cache is null)
            return Result.Error<string>(
                TimeErrors.NotFound("Segment body is not local."));
        return _cache.Materialize(entry.Locator, entry.FileName);
    }

    public Result RestoreLocal(SegmentCatalogEntry entry)
    {
        var path = TimeSegmentPaths.File(_primaryPath, entry.FileName);
        if (_files.FileExists(path))
            return Result.Success();
        if (string.IsNullOrEmpty(entry.Locator) || _objects is null)
            return Result.Error(
                TimeErrors.NotFound("Segment body is not local."));
        var read = _objects.Get(entry.Locator);
        if (!read.IsSuccess(out var bytes, out var error))
            return Result.Error(error);
        var decoded = SegmentObjectCodec.Decode(bytes);
        if (!decoded.IsSuccess(out var image, out error))
            return Result.Error(error);
        // The entry keeps its locator, so Due stays false and the restored file is not uploaded
        // again.
        SegmentFileSet.Write(_files, path, image);
        return Result.Success();
    }

    public void FinishRead() => _cache?.FinishRead();

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        (_objects as IDisposable)?.Dispose();
    }

    private bool Due(SegmentCatalogEntry entry)
    {
        if (_objects is null || !string.IsNullOrEmpty(entry.Locator))
            return false;
        var now = _now();
        // Example: with a 10 ns window and TimeEndExclusive 100, now 105 is not due and now 110
        // is.
        return now >= entry.TimeEndExclusive &&
            now - entry.TimeEndExclusive >= _hotWindowNanos;
    }

    /// <summary>
    /// The clock has millisecond resolution, so values move in steps of 1_000_000 ns.
    /// </summary>
    private static long UtcNowNanos() =>
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000L;
}
