/*
 * Keeps at most one segment fetched from the object store as local header and granule files, so
 * repeated reads of the same object key skip the download. Materialize fetches, decodes and writes
 * the files and returns the header path. FinishRead, Invalidate and Release delete them, and a new
 * key first releases the previous one.
 */
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

internal sealed class SegmentBodyCache
{
    private readonly IFileAccessPort _files;
    private readonly ITimeSegmentStore _objects;
    private readonly string _primaryPath;
    private string? _key;
    private string? _headerPath;
    private int _granules;
    private bool _releaseAfterRead;

    public SegmentBodyCache(IFileAccessPort files, ITimeSegmentStore objects, string primaryPath)
    {
        _files = files;
        _objects = objects;
        _primaryPath = primaryPath;
    }

    public int ResidentBytes { get; private set; }

    public Result<string> Materialize(string objectKey, string fileName)
    {
        // A hit needs the key recorded by a retained load and a header path that Release has not
        // cleared.
        if (_key == objectKey && _headerPath != null)
        {
            return Result.Success(_headerPath);
        }

        // Releasing before the fetch means a failed Get or Decode leaves nothing cached.
        Release();
        Result<byte[]> objectResult = _objects.Get(objectKey);
        if (!objectResult.IsSuccess(out byte[]? bytes, out IError? error))
        {
            return Result.Error<string>(error!);
        }

        Result<SegmentImage> decoded = SegmentObjectCodec.Decode(bytes!);
        if (!decoded.IsSuccess(out SegmentImage? image, out error))
        {
            return Result.Error<string>(error!);
        }

        string headerPath = TimeSegmentPaths.CacheFile(_primaryPath, fileName);
        SegmentFileSet.Write(_files, headerPath, image!);
        _headerPath = headerPath;
        // The granule count is kept because Release needs it to delete the granule files.
        _granules = image!.Granules.Length;

        // Oversized selections are readable but deliberately not retained.
        if (bytes!.Length > TimeSegmentLimits.SegmentBodyCacheBytes)
        {
            // The key stays null here, so the next Materialize fetches again and FinishRead
            // deletes the files; ResidentBytes stays zero.
            _releaseAfterRead = true;
            return Result.Success(headerPath);
        }

        _key = objectKey;
        ResidentBytes = bytes.Length;
        return Result.Success(headerPath);
    }

    public void FinishRead()
    {
        if (!_releaseAfterRead)
        {
            return;
        }

        _releaseAfterRead = false;
        Release();
    }

    public void Invalidate(string objectKey)
    {
        if (_key == objectKey)
        {
            Release();
        }
    }

    public void Release()
    {
        if (_headerPath != null)
        {
            SegmentFileSet.Delete(_files, _headerPath, _granules);
        }

        _headerPath = null;
        _key = null;
        _granules = 0;
        ResidentBytes = 0;
    }
}
