namespace SelroRo.Model;

/// <summary>
/// A registered series with its count of resident samples.
/// </summary>
public sealed record SeriesCatalogEntry(SeriesId SeriesId, SeriesKey Key, int ResidentSampleCount);

public sealed record MetricCardinality(string MetricName, long SeriesCount);

/// <summary>
/// The registered series count, the resident sample count, and the metrics with most series.
/// </summary>
public sealed record CardinalitySnapshot(long RegisteredSeriesCount, long ActiveSampleCount, IReadOnlyList<MetricCardinality> TopMetrics);
