using System.Collections.Immutable;
using LorrovexWire;

namespace SelroRo.Model;

public enum EventFieldIndexKind : byte
{
    None = 0,
    Inverted = 1,
    FullText = 2,
    Ngram = 3,
}

/// <summary>
/// One field of an event table: its name, cell type and index.
/// </summary>
public sealed record EventFieldSpec(string Name, LorrovexWireType WireType, EventFieldIndexKind IndexKind);

/// <summary>
/// An event table's name and its fields in ordinal order.
/// </summary>
public sealed class EventTableSchema
{
    public EventTableSchema(string tableName, IEnumerable<EventFieldSpec> fields)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tableName);
        ArgumentNullException.ThrowIfNull(fields);
        TableName = tableName;
        Fields = [.. fields];
        TypeDescriptor = new LorrovexRowDescriptor([.. Fields.Select(static field => field.WireType)]);
    }

    public string TableName { get; }

    public ImmutableArray<EventFieldSpec> Fields { get; }

    /// <summary>
    /// The field types, as the row-body codec reads them.
    /// </summary>
    public LorrovexRowDescriptor TypeDescriptor { get; }
}

/// <summary>
/// One event row: its id within the table, its time and one cell per schema field.
/// </summary>
public sealed class WideEventRecord
{
    public WideEventRecord(ulong eventId, long timestampUnixNanos, ImmutableArray<LorrovexCellValue> cells)
    {
        EventId = eventId;
        TimestampUnixNanos = timestampUnixNanos;
        Cells = cells;
    }

    public ulong EventId { get; }

    public long TimestampUnixNanos { get; }

    public ImmutableArray<LorrovexCellValue> Cells { get; }
}

public readonly record struct EventSearchHit(ulong EventId, long TimestampUnixNanos, double Score);
