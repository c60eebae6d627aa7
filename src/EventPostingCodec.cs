using System.Buffers.Binary;
using Robotico.Result;

namespace SelroRo.Storage;

/// <summary>
/// The postings block that follows the rows of an event segment body: the timestamp column
/// (int64 per row), the row offset column (int32 per row), the inverted block, the text block,
/// and last the int32 position where the block starts, just before the body's CRC.
/// </summary>
internal static class EventPostingCodec
{
    /// <summary>
    /// Body prefix: magic 4, version 2, two time bounds 8 + 8, then the row count.
    /// </summary>
    private const int RowCountOffset = 22;
    private const int RowsStart = 26;
    private const int CrcByteLength = 4;

    /// <summary>
    /// The segment file with the row positions and times read from its postings block.
    /// </summary>
    public sealed record EventColumn(byte[] File, int[] Offsets, long[] Timestamps, int InvertedAt);

    /// <summary>
    /// Writes the block for <paramref name="rows"/>, already in segment order, whose bodies start
    /// at <paramref name="offsets"/>. The indexes are those the live table builds for the same rows.
    /// </summary>
    public static void Write(BinaryWriter writer, EventTableSchema schema, IReadOnlyList<WideEventRecord> rows, long[] timestamps, int[] offsets)
    {
        var start = checked((int)writer.BaseStream.Position);
        foreach (var timestamp in timestamps) writer.Write(timestamp);
        foreach (var offset in offsets) writer.Write(offset);
        var table = new EventTableShard(new EventTableId(0), schema);
        table.LoadEvents(rows);

        List<(ushort Field, int Terms)> invertedFields = [];
        List<(string Term, int[] Rows)> terms = [];
        table.CopyInverted(invertedFields, terms);
        writer.Write(invertedFields.Count);
        var next = 0;
        foreach (var (field, count) in invertedFields)
        {
            writer.Write(field);
            writer.Write(count);
            next = WriteTerms(writer, terms, next, count);
        }

        List<(ushort Field, byte Kind, int Terms, int Texts)> textFields = [];
        List<(int Row, string Text)> texts = [];
        terms.Clear();
        table.CopyText(textFields, terms, texts);
        writer.Write(textFields.Count);
        int nextTerm = 0, nextText = 0;
        foreach (var (field, kind, termCount, textCount) in textFields)
        {
            writer.Write(field);
            writer.Write(kind);
            writer.Write(termCount);
            writer.Write(textCount);
            nextTerm = WriteTerms(writer, terms, nextTerm, termCount);
            for (var index = nextText; index < nextText + textCount; index++)
            {
                writer.Write(texts[index].Row);
                writer.Write(texts[index].Text);
            }

            nextText += textCount;
        }

        writer.Write(start);
    }

    /// <summary>
    /// Reads the timestamp and offset columns; a truncated block or an offset outside the rows is
    /// a format error. The CRC is not checked again: the readers compare it with the granule's or
    /// the catalog's before the bytes reach here.
    /// </summary>
    public static Result<EventColumn> TryReadColumn(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length < RowsStart + 4 + CrcByteLength) return Result.Error<EventColumn>(TimeErrors.Format("Event segment is too short."));
        var body = bytes.AsSpan(0, bytes.Length - CrcByteLength);

        var count = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(RowCountOffset, 4));
        var start = BinaryPrimitives.ReadInt32LittleEndian(body[^4..]);
        // Subtractions keep the bounds checks free of overflow for any stored count or position.
        if (count < 0 || start < RowsStart || count > (body.Length - 4 - start) / 12)
            return Result.Error<EventColumn>(TimeErrors.Format("Event segment postings are truncated."));

        var timestamps = new long[count];
        var offsets = new int[count];
        for (var row = 0; row < count; row++)
        {
            timestamps[row] = BinaryPrimitives.ReadInt64LittleEndian(body.Slice(start + row * 8, 8));
            offsets[row] = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(start + count * 8 + row * 4, 4));
            // A row's id, time and slab length must lie inside the row section.
            if (offsets[row] < RowsStart || offsets[row] > start - 20)
                return Result.Error<EventColumn>(TimeErrors.Format("Event segment row offset is outside the rows."));
        }

        return Result.Success(new EventColumn(bytes, offsets, timestamps, start + count * 12));
    }

    private static int WriteTerms(BinaryWriter writer, List<(string Term, int[] Rows)> terms, int first, int count)
    {
        for (var index = first; index < first + count; index++)
        {
            writer.Write(terms[index].Term);
            writer.Write(terms[index].Rows.Length);
            foreach (var row in terms[index].Rows) writer.Write(row);
        }

        return first + count;
    }
}
