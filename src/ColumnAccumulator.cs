namespace SelroRo.Storage;

/// <summary>
/// Gathers one granule column's minimum and maximum for its skip statistic.
/// </summary>
internal sealed class ColumnAccumulator
{
    private bool _present;
    private ulong _uMin = ulong.MaxValue, _uMax;
    private long _iMin = long.MaxValue, _iMax = long.MinValue;
    private double _fMin = double.PositiveInfinity, _fMax = double.NegativeInfinity;
    private string? _textMin, _textMax;

    public ColumnAccumulator(GranuleSkipBlock.Kind kind) => Kind = kind;

    public GranuleSkipBlock.Kind Kind { get; }

    public void AddPresent() => _present = true;

    public void AddUInt64(ulong value)
    {
        _present = true;
        _uMin = Math.Min(_uMin, value);
        _uMax = Math.Max(_uMax, value);
    }

    public void AddInt64(long value)
    {
        _present = true;
        _iMin = Math.Min(_iMin, value);
        _iMax = Math.Max(_iMax, value);
    }

    /// <summary>
    /// A NaN makes both bounds NaN, and a NaN bound never rules its granule out.
    /// </summary>
    public void AddFloat(double value)
    {
        _present = true;
        _fMin = Math.Min(_fMin, value);
        _fMax = Math.Max(_fMax, value);
    }

    /// <summary>
    /// Ordinal order, as the reader compares probes.
    /// </summary>
    public void AddText(string value)
    {
        _present = true;
        if (_textMin is null || string.CompareOrdinal(value, _textMin) < 0) _textMin = value;
        if (_textMax is null || string.CompareOrdinal(value, _textMax) > 0) _textMax = value;
    }

    /// <summary>
    /// A column with no values is not present; only the bounds of the column's kind are encoded.
    /// </summary>
    public GranuleSkipBlock.Stat ToStat() => _present
        ? new(true, _uMin, _uMax, _iMin, _iMax, _fMin, _fMax, _textMin ?? "", _textMax ?? "")
        : new(false, 0, 0, 0, 0, 0, 0, "", "");
}
