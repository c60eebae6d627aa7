namespace SelroRo.Model;

/// <summary>
/// A series' identity; ids are handed out from 1 in registration order.
/// </summary>
public readonly record struct SeriesId(ulong Value)
{
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// An event table's identity; ids are handed out from 1 in registration order.
/// </summary>
public readonly record struct EventTableId(ulong Value)
{
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// One metric sample: a Unix-nanosecond timestamp and its value.
/// </summary>
public readonly record struct SamplePoint(long TimestampUnixNanos, double Value);
