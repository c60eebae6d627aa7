using System.Text;

namespace SelroRo.Model;

/// <summary>
/// A metric name and its labels, kept in ordinal label-name order; two keys are equal when both
/// are equal.
/// </summary>
public sealed class SeriesKey : IEquatable<SeriesKey>
{
    private readonly string _text;

    public SeriesKey(string metricName, IEnumerable<KeyValuePair<string, string>>? labels = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(metricName);
        MetricName = metricName;
        var sorted = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach ((string name, string value) in labels ?? [])
        {
            ArgumentNullException.ThrowIfNull(name);
            ArgumentNullException.ThrowIfNull(value);
            sorted[name] = value;
        }

        Labels = sorted;
        _text = Canonical(metricName, sorted);
    }

    public string MetricName { get; }

    public IReadOnlyDictionary<string, string> Labels { get; }

    public bool Equals(SeriesKey? other) => other is not null && string.Equals(_text, other._text, StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as SeriesKey);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(_text);

    /// <summary>
    /// The canonical text, e.g. <c>cpu{host="a",region="eu"}</c>; a key without labels is its
    /// metric name alone. Quotes and backslashes in values are escaped.
    /// </summary>
    public override string ToString() => _text;

    private static string Canonical(string metricName, SortedDictionary<string, string> labels)
    {
        if (labels.Count == 0) return metricName;
        var text = new StringBuilder(metricName).Append('{');
        foreach ((string name, string value) in labels)
        {
            if (text[^1] != '{') text.Append(',');
            text.Append(name).Append("=\"").Append(value.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
        }

        return text.Append('}').ToString();
    }
}
