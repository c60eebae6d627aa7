/*
 * Keeps one series' samples in memory in ascending timestamp order with one sample per timestamp,
 * alongside small records that pair series IDs with keys. Append keeps that order on each call.
 * After BeginBulk, Append adds samples without ordering, and Seal then sorts and deduplicates them
 * once through LoadSamples. QueryRange relies on the order to find its start by binary search.
 */
namespace SelroRo.Storage;

internal readonly record struct SeriesKeyRecord(ulong Id, SeriesKey Key);

internal readonly record struct SeriesKeyRef(uint Crc, ulong SeriesId);

internal sealed class SeriesShard
{
    private readonly List<SamplePoint> _samples = [];
    private bool _bulk;

    public SeriesShard(SeriesId id, SeriesKey key)
    {
        Id = id;
        Key = key;
    }

    public SeriesId Id { get; }
    public SeriesKey Key { get; }
    public int Count => _samples.Count;
    /// <summary>
    /// Both need Count &gt; 0, since the indexer throws on an empty list, and they give the
    /// earliest and latest only while the list is sorted.
    /// </summary>
    public long EarliestTimestamp => _samples[0].TimestampUnixNanos;
    public long LatestTimestamp => _samples[^1].TimestampUnixNanos;

    public void BeginBulk() => _bulk = true;

    public void Seal()
    {
        if (!_bulk)
        {
            return;
        }

        _bulk = false;
        if (_samples.Count <= 1)
        {
            return;
        }

        // The list is copied first because LoadSamples clears _samples before it enumerates its
        // input.
        var ordered = _samples.ToArray();
        LoadSamples(ordered);
    }

    /// <summary>
    /// Returns true when a new timestamp is added and false when an existing one is overwritten.
    /// With samples at 10 and 30, a sample at 40 is added at the end, one at 30 replaces the last
    /// sample, one at 20 is inserted at index 1, the complement of BinarySearch's result, and one
    /// at 10 overwrites index 0.
    /// </summary>
    public bool Append(long timestampUnixNanos, double value)
    {
        var sample = new SamplePoint(timestampUnixNanos, value);
        if (_bulk || _samples.Count == 0 || timestampUnixNanos > _samples[^1].TimestampUnixNanos)
        {
            _samples.Add(sample);
            return true;
        }

        if (timestampUnixNanos == _samples[^1].TimestampUnixNanos)
        {
            _samples[^1] = sample;
            return false;
        }

        var index = _samples.BinarySearch(sample, SampleComparer.Instance);
        if (index >= 0)
        {
            _samples[index] = sample;
            return false;
        }

        _samples.Insert(~index, sample);
        return true;
    }

    public SamplePoint? LastOrNull() => _samples.Count == 0 ? null : _samples[^1];

    /// <summary>
    /// For samples at 10, 20 and 30, a range from 15 to 30 with limit 5 gives a LowerBound of 1,
    /// takes 20 and stops at 30.
    /// </summary>
    public IReadOnlyList<SamplePoint> QueryRange(long fromInclusive, long toExclusive, int limit)
    {
        if (limit <= 0 || _samples.Count == 0 || fromInclusive >= toExclusive)
        {
            return Array.Empty<SamplePoint>();
        }

        var start = LowerBound(fromInclusive);
        if (start >= _samples.Count)
        {
            return Array.Empty<SamplePoint>();
        }

        var capacity = Math.Min(limit, _samples.Count - start);
        var result = new List<SamplePoint>(capacity);

        for (var i = start; i < _samples.Count; i++)
        {
            var sample = _samples[i];
            if (sample.TimestampUnixNanos >= toExclusive)
            {
                break;
            }

            result.Add(sample);
            if (result.Count >= limit)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the index of the first sample at or after the timestamp, or Count if there is none;
    /// lo + (hi - lo) / 2 keeps mid from overflowing.
    /// </summary>
    private int LowerBound(long timestampUnixNanos)
    {
        var lo = 0;
        var hi = _samples.Count;
        while (lo < hi)
        {
            var mid = lo + ((hi - lo) / 2);
            if (_samples[mid].TimestampUnixNanos < timestampUnixNanos)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }

    public int DeleteRange(long fromInclusive, long toExclusive)
    {
        if (_samples.Count == 0 || fromInclusive >= toExclusive)
        {
            return 0;
        }

        return _samples.RemoveAll(s => s.TimestampUnixNanos >= fromInclusive && s.TimestampUnixNanos < toExclusive);
    }

    public bool RemoveTimestamp(long timestampUnixNanos) =>
        _samples.RemoveAll(s => s.TimestampUnixNanos == timestampUnixNanos) > 0;

    public void ClearSamples()
    {
        _samples.Clear();
        _samples.TrimExcess();
    }

    /// <summary>
    /// Returns the number of samples dropped; a sample exactly at retainAfterExclusive is kept.
    /// </summary>
    public int ApplyRetention(long retainAfterExclusive)
    {
        if (_samples.Count == 0)
        {
            return 0;
        }

        return _samples.RemoveAll(s => s.TimestampUnixNanos < retainAfterExclusive);
    }

    public bool HasSampleBefore(long retainAfterExclusive)
    {
        foreach (var s in _samples)
        {
            if (s.TimestampUnixNanos < retainAfterExclusive)
            {
                return true;
            }
        }

        return false;
    }

    public IReadOnlyList<SamplePoint> SnapshotSamples() => _samples.ToArray();

    /// <summary>
    /// OrderBy is stable, so when samples share a timestamp, the one later in the input replaces
    /// the earlier.
    /// </summary>
    public void LoadSamples(IEnumerable<SamplePoint> samples)
    {
        _samples.Clear();
        foreach (var sample in samples.OrderBy(s => s.TimestampUnixNanos))
        {
            if (_samples.Count != 0 && _samples[^1].TimestampUnixNanos == sample.TimestampUnixNanos)
            {
                _samples[^1] = sample;
                continue;
            }

            _samples.Add(sample);
        }
    }

    private sealed class SampleComparer : IComparer<SamplePoint>
    {
        public static readonly SampleComparer Instance = new();

        /// <summary>
        /// Compares only timestamps, so BinarySearch matches an existing sample whatever its value.
        /// </summary>
        public int Compare(SamplePoint x, SamplePoint y) => x.TimestampUnixNanos.CompareTo(y.TimestampUnixNanos);
    }
}
