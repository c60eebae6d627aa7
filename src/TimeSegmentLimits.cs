namespace SelroRo.Storage;

/// <summary>Named physical caps for segment wire images and segment file sets.</summary>
internal static class TimeSegmentLimits
{
    /// <summary>
    /// Versions 4 and 5 are both read by the columnar catalog reader.
    /// </summary>
    public const ushort CatalogFormatVersion = 4;

    public const ushort CatalogLocatorFormatVersion = 5;

    public const int ActivePartitionBudgetBytes = 32 * 1024 * 1024;

    /// <summary>
    /// One hour in nanoseconds.
    /// </summary>
    public const long ActivePartitionWindowNanos = 3_600_000_000_000L;

    /// <summary>
    /// Metric row is timestamp 8 + value 8 + series id 8 bytes.
    /// </summary>
    public const int MetricRowBytes = 24;

    public static bool IsColumnarCatalog(ushort version) =>
        version is CatalogFormatVersion or CatalogLocatorFormatVersion;
    /// <summary>
    /// Magic values are compared as little-endian uint32 reads of the first four bytes.
    /// </summary>
    public const uint SegmentMagic = 0x4753544D;

    public const uint GranuleMagic = 0x5247544D;

    public const ushort SegmentFormatVersion = 5;

    public const ushort LegacySegmentFormatVersion = 1;

    /// <summary>
    /// Rows per granule; granule indexes are written as four hex digits in file names.
    /// </summary>
    public const int GranuleRowCount = 8192;

    public const int SeriesKeysPerPage = 64;

    public const int SeriesKeyBucketCount = 256;

    public const int SeriesKeyCacheBudgetBytes = 32 * 1024 * 1024;

    /// <summary>Rows newer than now−1d stay in active partitions only (never segment files).</summary>
    public const long LocalHotWindowNanos = 86_400_000_000_000L;

    /// <summary>Bounded per-store cache for lazy columnar segment bodies.</summary>
    public const int SegmentBodyCacheBytes = 32 * 1024 * 1024;

    public const byte MetricKind = 1;

    public const byte EventKind = 2;
}
