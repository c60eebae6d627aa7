using System.Buffers.Binary;
using LorrovexWire.Hashing;
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

/// <summary>
/// Owns the durable <see cref="SeriesKey"/> data of a store: fixed pages holding
/// id-ordered (id ↔ key) rows, and bucket files holding just the CRC↔id
/// refs. Keys are resolved with one page read and one bucket read after a small
/// CRC index is loaded lazily. A bounded LRU cache holds the page bytes
/// hot.
/// </summary>
internal sealed class SeriesKeyDirectory
{
    /// <summary>
    /// Ids 1..64 share page 0, ids 65..128 page 1; a catalog value of zero or less falls back to
    /// this.
    /// </summary>
    private const int DefaultKeysPerPage = TimeSegmentLimits.SeriesKeysPerPage;

    /// <summary>
    /// Bucket ids are a CRC modulo this count and are stored as ushort, so the count must stay at
    /// or under 65536.
    /// </summary>
    private const int DefaultBucketCount = TimeSegmentLimits.SeriesKeyBucketCount;

    /// <summary>
    /// Used when the constructor receives a budget of zero or less.
    /// </summary>
    private const int DefaultCacheBudgetBytes = TimeSegmentLimits.SeriesKeyCacheBudgetBytes;

    private readonly IFileAccessPort _files;
    private readonly string _primaryPath;
    private readonly Func<string, Result> _flush;
    private readonly int _cacheBudgetBytes;

    /// <summary>
    /// Every cached page has exactly one node in _lru, oldest at the front; _cachedBytes is the sum
    /// of the cached byte lengths.
    /// </summary>
    private readonly Dictionary<long, PageCacheEntry> _cache = new();
    private readonly LinkedList<long> _lru = new();
    /// <summary>
    /// Lets TryFind reject a key whose bucket never received a write without touching the disk.
    /// </summary>
    private readonly HashSet<ushort> _usedBuckets = new();
    private int _cachedBytes;

    private int _keysPerPage = DefaultKeysPerPage;
    private int _bucketCount = DefaultBucketCount;

    /// <summary>
    /// Series ids are dense and 1-based, so ids 1..DurableCount are persisted and the next fresh id
    /// is past it.
    /// </summary>
    private long _durableCount;

    // Loaded once from the bounded bucket files, then kept current after writes,
    // so most cold misses reject without reading bucket files.
    private HashSet<uint>? _knownCrcs;

    public SeriesKeyDirectory(IFileAccessPort files, string primaryPath, Func<string, Result> flush, int cacheBudgetBytes)
    {
        _files = files;
        _primaryPath = primaryPath;
        _flush = flush;
        // A budget of zero or less would evict every page at once, so it falls back to 32 MiB.
        _cacheBudgetBytes = cacheBudgetBytes > 0 ? cacheBudgetBytes : DefaultCacheBudgetBytes;
    }

    public long DurableCount => _durableCount;

    /// <summary>Bytes currently held by the page cache for this store.</summary>
    public int CachedBytes => _cachedBytes;

    /// <summary>Approximate bytes held by the lazily-loaded CRC index.</summary>
    public long KnownCrcBytes => _knownCrcs != null ? _knownCrcs.Count * 4L : 0L;
    public int KeysPerPage => _keysPerPage;
    public int BucketCount => _bucketCount;

    /// <summary>
    /// Ceiling division: 64 keys per page gives 1 page for 64 series and 2 for 65; zero series
    /// gives zero pages.
    /// </summary>
    public long PageCount => _durableCount > 0 ? (_durableCount - 1) / _keysPerPage + 1 : 0;

    /// <summary>The bucket ids with at least one persisted series, in ascending order.</summary>
    public ushort[] UsedBuckets => _usedBuckets.OrderBy(b => b).ToArray();

    /// <summary>
    /// Adopts the layout fields and key counts of an opened catalog. A catalog
    /// that is not columnar resolves to zero series.
    /// </summary>
    public void Bind(TimePrimaryState state)
    {
        // Cached pages, CRCs and buckets belong to the previous catalog and would resolve keys
        // against the wrong files.
        ClearCache();
        _knownCrcs = null;
        _usedBuckets.Clear();
        _keysPerPage = state.KeysPerPage > 0 ? state.KeysPerPage : DefaultKeysPerPage;
        _bucketCount = state.KeyBucketCount > 0 ? state.KeyBucketCount : DefaultBucketCount;
        // A catalog that is not columnar has no key files, so the layout is kept but every read
        // resolves to nothing.
        if (!TimeSegmentLimits.IsColumnarCatalog(state.FormatVersion))
        {
            _durableCount = 0;
            return;
        }

        _durableCount = state.RegisteredSeriesCount;
        foreach (var bucket in state.UsedKeyBuckets)
        {
            _usedBuckets.Add(bucket);
        }
    }

    /// <summary>
    /// Durably writes the newly registered series: each touched page is
    /// rewritten whole and flushed, then each touched bucket (merged with its
    /// persisted refs) is rewritten and flushed, so a bucket is the commit
    /// point for its series. Only <paramref name="shards"/> whose ids lie past
    /// <see cref="DurableCount"/> are written.
    /// </summary>
    public Result Persist(IReadOnlyList<SeriesShard> shards)
    {
        // Shards already at or below DurableCount are skipped, so a retried batch does not rewrite
        // committed rows.
        var fresh = Fresh(shards);
        if (fresh.Count == 0)
        {
            return Result.Success();
        }

        // Pages go first: a bucket ref must never point at an id whose page row is not yet
        // flushed.
        var pagesResult = WritePages(fresh);
        if (pagesResult.IsError(out var pagesError))
        {
            return Result.Error(pagesError);
        }

        var bucketsResult = WriteBuckets(fresh);
        if (bucketsResult.IsError(out var bucketsError))
        {
            return Result.Error(bucketsError);
        }

        // Advanced only after every page and bucket is flushed; on an error the count stays put
        // and the batch can be replayed.
        _durableCount = (long)MaxId(fresh, _durableCount);
        return Result.Success();
    }

    /// <summary>
    /// Resolves a series id to its key, or null when the id is out of range;
    /// an error when its page row is missing.
    /// </summary>
    public Result<SeriesKey?> TryRead(SeriesId id)
    {
        // Zero, and ids past DurableCount, are unregistered rather than damaged, so they yield
        // null instead of an error.
        if (id.Value < 1 || id.Value > (ulong)_durableCount)
        {
            return Result.Success<SeriesKey?>(null);
        }

        // Id 65 with 64 keys per page: (65 - 1) / 64 = page 1.
        var pageIndex = (long)((id.Value - 1) / (ulong)_keysPerPage);
        var pageResult = ReadPage(pageIndex);
        if (!pageResult.IsSuccess(out var records, out var error))
        {
            return Result.Error<SeriesKey?>(error);
        }

        foreach (var record in records)
        {
            if (record.Id == id.Value)
            {
                return Result.Success<SeriesKey?>(record.Key);
            }
        }

        // An in-range id whose page lacks its row means the page and catalog disagree, so this is
        // reported as an error.
        return Result.Error<SeriesKey?>(TimeErrors.Format(
            $"Series {id.Value} is missing from its key page."));
    }

    /// <summary>
    /// Finds the id registered under an exactly-equal key, or null. CRC-32 is
    /// only a directory prefilter; candidates are confirmed by a page read.
    /// </summary>
    public Result<SeriesId?> TryFind(SeriesKey key)
    {
        var crc = SeriesKeyHash.Of(key);
        var bucket = (ushort)(crc % (uint)_bucketCount);
        // Cheapest rejection first: the used-bucket set, then the CRC index, then the bucket file.
        if (!_usedBuckets.Contains(bucket))
        {
            return Result.Success<SeriesId?>(null);
        }

        var known = EnsureKnownCrcs();
        if (!known.IsSuccess(out var crcs, out var knownError))
        {
            return Result.Error<SeriesId?>(knownError);
        }

        // Only an exact CRC match is worth a bucket read; a match may still be a collision, which
        // Match resolves.
        if (!crcs.Contains(crc))
        {
            return Result.Success<SeriesId?>(null);
        }

        var path = TimeSegmentPaths.KeyBucket(_primaryPath, bucket);
        if (!_files.FileExists(path))
        {
            // A used bucket whose file is absent is treated as a miss, not an error.
            return Result.Success<SeriesId?>(null);
        }

        var bucketResult = SeriesKeyBucketCodec.Decode(_files.ReadAllBytes(path));
        if (!bucketResult.IsSuccess(out var refs, out var bucketError))
        {
            return Result.Error<SeriesId?>(bucketError);
        }

        return Match(key, crc, refs);
    }

    /// <summary>
    /// Reads one page, serving it from the cache when hot: a miss reads the
    /// file, verifies it, and caches it under the LRU budget.
    /// </summary>
    public Result<SeriesKeyRecord[]> ReadPage(long pageIndex)
    {
        var cached = Cached(pageIndex);
        if (cached != null)
        {
            // Cached bytes were verified once on entry but are decoded again, so every caller
            // receives its own record array.
            return SeriesKeyPageCodec.Decode(cached);
        }

        var path = TimeSegmentPaths.KeyPage(_primaryPath, pageIndex);
        if (!_files.FileExists(path))
        {
            return Result.Error<SeriesKeyRecord[]>(TimeErrors.Format(
                $"Series key page {pageIndex} is missing."));
        }

        var bytes = _files.ReadAllBytes(path);
        var decoded = SeriesKeyPageCodec.Decode(bytes);
        if (!decoded.IsSuccess(out var records, out var error))
        {
            return Result.Error<SeriesKeyRecord[]>(error);
        }

        // Only bytes that decoded cleanly are cached, so a damaged file is reread and reported on
        // every call.
        Remember(pageIndex, bytes);
        return Result.Success(records);
    }

    /// <summary>
    /// Copies every present key page and bucket file (named in the store's
    /// layout) under the backup root.
    /// </summary>
    public void CopyToBackup(string backupRoot)
    {
        for (var page = 0L; page < PageCount; page++)
        {
            CopyNamed(_files, TimeSegmentPaths.KeyPage(_primaryPath, page),
                TimeSegmentPaths.KeyBackupFile(backupRoot, TimeSegmentPaths.KeyPageFileName(page)));
        }

        // Only buckets that received a write have files; the rest are never copied.
        foreach (var bucket in UsedBuckets)
        {
            CopyNamed(_files, TimeSegmentPaths.KeyBucket(_primaryPath, bucket),
                TimeSegmentPaths.KeyBackupFile(backupRoot, TimeSegmentPaths.KeyBucketFileName(bucket)));
        }
    }

    /// <summary>
    /// Copies the store's key files from a backup directory into the store,
    /// driven by the primary's catalog.
    /// </summary>
    public static void CopyFromBackup(IFileAccessPort files, string backupRoot, string primaryPath, TimePrimaryState catalog)
    {
        if (!TimeSegmentLimits.IsColumnarCatalog(catalog.FormatVersion) || catalog.RegisteredSeriesCount <= 0)
        {
            return;
        }

        var keysPerPage = catalog.KeysPerPage > 0 ? catalog.KeysPerPage : DefaultKeysPerPage;
        // Recomputes PageCount from the catalog alone, because this runs before any directory is
        // bound to the store.
        var pages = (catalog.RegisteredSeriesCount - 1) / keysPerPage + 1;
        for (var page = 0L; page < pages; page++)
        {
            CopyNamed(files, TimeSegmentPaths.KeyBackupFile(backupRoot, TimeSegmentPaths.KeyPageFileName(page)),
                TimeSegmentPaths.KeyPage(primaryPath, page));
        }

        foreach (var bucket in catalog.UsedKeyBuckets)
        {
            CopyNamed(files, TimeSegmentPaths.KeyBackupFile(backupRoot, TimeSegmentPaths.KeyBucketFileName(bucket)),
                TimeSegmentPaths.KeyBucket(primaryPath, bucket));
        }
    }

    private Result<SeriesId?> Match(SeriesKey key, uint crc, SeriesKeyRef[] refs)
    {
        foreach (var row in refs)
        {
            // Refs for ids past DurableCount may come from a batch whose pages flushed but whose
            // count never advanced; they are skipped.
            if (row.Crc != crc || row.SeriesId < 1 || row.SeriesId > (ulong)_durableCount)
            {
                continue;
            }

            var resolved = TryRead(new SeriesId(row.SeriesId));
            if (!resolved.IsSuccess(out var candidate, out var error))
            {
                return Result.Error<SeriesId?>(error);
            }

            // A colliding refs row may list a series with a different key;
            // keep checking further refs instead of declaring a miss.
            if (candidate != null && candidate.Equals(key))
            {
                return Result.Success<SeriesId?>(new SeriesId(row.SeriesId));
            }
        }

        return Result.Success<SeriesId?>(null);
    }

    private List<SeriesShard> Fresh(IReadOnlyList<SeriesShard> shards)
    {
        var fresh = new List<SeriesShard>();
        foreach (var shard in shards)
        {
            if (shard.Id.Value > (ulong)_durableCount)
            {
                fresh.Add(shard);
            }
        }

        return fresh;
    }

    private Result WritePages(List<SeriesShard> fresh)
    {
        foreach (var (pageIndex, records) in GroupPages(fresh))
        {
            var result = RewritePage(pageIndex, records);
            if (result.IsError(out var error))
            {
                return Result.Error(error);
            }
        }

        return Result.Success();
    }

    private Result WriteBuckets(List<SeriesShard> fresh)
    {
        foreach (var (bucket, refs) in GroupBuckets(fresh))
        {
            var result = RewriteBucket(bucket, refs);
            if (result.IsError(out var error))
            {
                return Result.Error(error);
            }
        }

        return Result.Success();
    }

    /// <summary>Merges the fresh records into a page's existing rows (a page can receive several batches) and flushes.</summary>
    private Result RewritePage(long page, List<SeriesKeyRecord> added)
    {
        var path = TimeSegmentPaths.KeyPage(_primaryPath, page);
        var merged = MergePage(path, added);
        if (!merged.IsSuccess(out var records, out var error))
        {
            return Result.Error(error);
        }

        var bytes = SeriesKeyPageCodec.Encode(records);
        // The page is replaced atomically, so a crash leaves either the old or the new page, never
        // a torn one.
        _files.WriteAllBytesAtomic(path, bytes);
        var flush = _flush(path);
        if (flush.IsError(out var flushError))
        {
            return Result.Error(flushError);
        }

        // The write replaced this page under the cache; keep it hot.
        Remember(page, bytes);
        return Result.Success();
    }

    /// <summary>Merges the fresh refs into a bucket's existing refs and flushes.</summary>
    private Result RewriteBucket(ushort bucket, List<SeriesKeyRef> added)
    {
        var path = TimeSegmentPaths.KeyBucket(_primaryPath, bucket);
        var merged = MergeBucket(path, added);
        if (!merged.IsSuccess(out var refs, out var error))
        {
            return Result.Error(error);
        }

        _files.WriteAllBytesAtomic(path, SeriesKeyBucketCodec.Encode(refs));
        var flush = _flush(path);
        if (flush.IsError(out var flushError))
        {
            return Result.Error(flushError);
        }

        // Marked used only after the flush succeeds, so TryFind never probes a bucket whose write
        // failed.
        _usedBuckets.Add(bucket);
        // A no-op until the CRC index has loaded; once loaded, it must keep up or newly registered
        // keys would be rejected.
        RememberCrcs(refs);
        return Result.Success();
    }

    private Result<SeriesKeyRecord[]> MergePage(string path, List<SeriesKeyRecord> added)
    {
        var byId = new Dictionary<ulong, SeriesKeyRecord>();
        if (_files.FileExists(path))
        {
            var existing = SeriesKeyPageCodec.Decode(_files.ReadAllBytes(path));
            if (!existing.IsSuccess(out var rows, out var error))
            {
                return Result.Error<SeriesKeyRecord[]>(error);
            }

            foreach (var row in rows)
            {
                // Keyed by id, so a replayed row overwrites its old copy instead of duplicating
                // it.
                byId[row.Id] = row;
            }
        }

        foreach (var row in added)
        {
            byId[row.Id] = row;
        }

        return Result.Success(byId.Values.OrderBy(r => r.Id).ToArray());
    }

    private Result<SeriesKeyRef[]> MergeBucket(string path, List<SeriesKeyRef> added)
    {
        var byId = new Dictionary<ulong, SeriesKeyRef>();
        if (_files.FileExists(path))
        {
            var existing = SeriesKeyBucketCodec.Decode(_files.ReadAllBytes(path));
            if (!existing.IsSuccess(out var rows, out var error))
            {
                return Result.Error<SeriesKeyRef[]>(error);
            }

            foreach (var row in rows)
            {
                byId[row.SeriesId] = row;
            }
        }

        foreach (var row in added)
        {
            byId[row.SeriesId] = row;
        }

        // Sorted by id so the same refs always encode to the same bytes.
        return Result.Success(byId.Values.OrderBy(r => r.SeriesId).ToArray());
    }

    private List<(long Page, List<SeriesKeyRecord> Records)> GroupPages(List<SeriesShard> fresh)
    {
        var pages = new Dictionary<long, List<SeriesKeyRecord>>();
        foreach (var shard in fresh)
        {
            var page = (long)((shard.Id.Value - 1) / (ulong)_keysPerPage);
            if (!pages.TryGetValue(page, out var records))
            {
                records = new List<SeriesKeyRecord>();
                pages[page] = records;
            }

            records.Add(new SeriesKeyRecord(shard.Id.Value, shard.Key));
        }

        return pages.Select(pair => (pair.Key, pair.Value)).ToList();
    }

    private List<(ushort Bucket, List<SeriesKeyRef> Refs)> GroupBuckets(List<SeriesShard> fresh)
    {
        var buckets = new Dictionary<ushort, List<SeriesKeyRef>>();
        foreach (var shard in fresh)
        {
            var bucket = SeriesKeyHash.Bucket(shard.Key, _bucketCount);
            if (!buckets.TryGetValue(bucket, out var refs))
            {
                refs = new List<SeriesKeyRef>();
                buckets[bucket] = refs;
            }

            refs.Add(new SeriesKeyRef(SeriesKeyHash.Of(shard.Key), shard.Id.Value));
        }

        return buckets.Select(pair => (pair.Key, pair.Value)).ToList();
    }

    private static ulong MaxId(List<SeriesShard> fresh, long durable)
    {
        // A negative durable count is clamped to zero so the cast to ulong cannot wrap.
        var max = (ulong)(durable > 0 ? durable : 0);
        foreach (var shard in fresh)
        {
            if (shard.Id.Value > max)
            {
                max = shard.Id.Value;
            }
        }

        return max;
    }

    /// <summary>Copies a present source file to a destination (no-op when absent).</summary>
    private static void CopyNamed(IFileAccessPort files, string source, string dest)
    {
        if (!files.FileExists(source))
        {
            return;
        }

        files.WriteAllBytesAtomic(dest, files.ReadAllBytes(source));
    }

    // Bounded LRU cache of verified page bytes, keyed by page index.

    private sealed class PageCacheEntry
    {
        public required byte[] Bytes { get; init; }

        public required LinkedListNode<long> Node { get; set; }
    }

    private byte[]? Cached(long pageIndex)
    {
        if (!_cache.TryGetValue(pageIndex, out var entry))
        {
            return null;
        }

        _lru.Remove(entry.Node);
        entry.Node = _lru.AddLast(pageIndex);
        return entry.Bytes;
    }

    private void Remember(long pageIndex, byte[] bytes)
    {
        if (_cache.Remove(pageIndex, out var previous))
        {
            _cachedBytes -= previous.Bytes.Length;
            _lru.Remove(previous.Node);
        }

        // Evicts from the oldest until the new page fits; a page larger than the whole budget
        // empties the cache and is still stored.
        while (_cache.Count > 0 && _cachedBytes + bytes.Length > _cacheBudgetBytes)
        {
            var oldest = _lru.First!.Value;
            var evicted = _cache[oldest];
            _cachedBytes -= evicted.Bytes.Length;
            _cache.Remove(oldest);
            _lru.RemoveFirst();
        }

        _cache[pageIndex] = new PageCacheEntry { Bytes = bytes, Node = _lru.AddLast(pageIndex) };
        _cachedBytes += bytes.Length;
    }

    private Result<HashSet<uint>> EnsureKnownCrcs()
    {
        if (_knownCrcs != null)
        {
            return Result.Success(_knownCrcs);
        }

        var crcs = new HashSet<uint>();
        var complete = true;
        foreach (var bucket in _usedBuckets)
        {
            var readResult = AddBucketCrcs(bucket, crcs);
            if (!readResult.IsSuccess(out var found, out var error))
            {
                return Result.Error<HashSet<uint>>(error);
            }

            // A missing bucket file makes the set partial; it is returned for this call but not
            // kept, so the next lookup rebuilds it.
            complete &= found;
        }

        if (complete)
        {
            _knownCrcs = crcs;
        }

        return Result.Success(crcs);
    }

    private Result<bool> AddBucketCrcs(ushort bucket, HashSet<uint> crcs)
    {
        var path = TimeSegmentPaths.KeyBucket(_primaryPath, bucket);
        if (!_files.FileExists(path))
        {
            return Result.Success(false);
        }

        var decoded = SeriesKeyBucketCodec.Decode(_files.ReadAllBytes(path));
        if (!decoded.IsSuccess(out var refs, out var error))
        {
            return Result.Error<bool>(error);
        }

        RememberCrcs(refs, crcs);
        return Result.Success(true);
    }

    private void RememberCrcs(SeriesKeyRef[] refs) => RememberCrcs(refs, _knownCrcs);

    private static void RememberCrcs(SeriesKeyRef[] refs, HashSet<uint>? crcs)
    {
        if (crcs == null)
        {
            return;
        }

        foreach (var row in refs)
        {
            crcs.Add(row.Crc);
        }
    }

    private void ClearCache()
    {
        _cache.Clear();
        _lru.Clear();
        _cachedBytes = 0;
    }
}
