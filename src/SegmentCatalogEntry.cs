/*
 * Describes one stored segment: the identity fields are init-only, while the time range, row count
 * and CRC can be updated in place; Locator is optional.
 */
namespace SelroRo.Storage;

internal sealed class SegmentCatalogEntry
{
    public required ulong SegmentId { get; init; }
    public required byte Kind { get; init; }
    public required ulong ScopeId { get; init; }
    public required long TimeStartInclusive { get; set; }
    public required long TimeEndExclusive { get; set; }
    public required int RowCount { get; set; }
    public required string FileName { get; init; }
    public required uint Crc32 { get; set; }
    public string? Locator { get; set; }
}
