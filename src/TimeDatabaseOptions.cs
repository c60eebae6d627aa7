namespace SelroRo.Storage;

/// <summary>
/// Settings for <see cref="TimeDatabase.Open"/>. The object store is an S3-compatible one when
/// <see cref="S3Endpoint"/> is set, else a GCS one when <see cref="GcsEndpoint"/> is set, else none.
/// </summary>
public sealed class TimeDatabaseOptions
{
    /// <summary>
    /// The most series resident at once; zero or less means no limit.
    /// </summary>
    public int MaxActiveSeries { get; init; }

    public int ActivePartitionBudgetBytes { get; init; } = TimeSegmentLimits.ActivePartitionBudgetBytes;

    public long ActivePartitionWindowNanos { get; init; } = TimeSegmentLimits.ActivePartitionWindowNanos;

    public int SeriesKeyCacheBudgetBytes { get; init; } = TimeSegmentLimits.SeriesKeyCacheBudgetBytes;

    public Uri? S3Endpoint { get; init; }

    public string S3Bucket { get; init; } = "";

    public string S3Region { get; init; } = "us-east-1";

    public string S3AccessKey { get; init; } = "";

    public string S3Secret { get; init; } = "";

    public Uri? GcsEndpoint { get; init; }

    public string GcsBucket { get; init; } = "";

    public string? GcsBearerToken { get; init; }

    /// <summary>
    /// Segments that ended longer ago than this move to the object store.
    /// </summary>
    public long HotWindowNanos { get; init; } = TimeSegmentLimits.LocalHotWindowNanos;
}

/// <summary>
/// The store's counters at one moment.
/// </summary>
public sealed record TimeDatabaseStats(
    long RegisteredSeriesCount,
    int ActiveSeriesCount,
    int ActiveEventTableCount,
    long ActiveSampleCount,
    long ActiveEventCount,
    long SealedSampleCount,
    long SealedEventCount,
    long ActivePartitionBytes,
    long ResidentPayloadBytes,
    ushort PrimaryFormatVersion);
