using System.IO;
using Robotico.Result;

namespace SelroRo.Storage;

internal static partial class EventSegmentAccess
{
    /// <summary>
    /// Reads one text-field entry: ordinal, index kind, term and text counts, then the terms and
    /// texts. Only the searched field's entry is loaded into a backend; the others are read past.
    /// </summary>
    private static Result<bool> ReadTextField(BinaryReader reader, EventTableSchema schema, ushort ordinal, int rowCount, ref IFullTextSearchBackend? backend, ref EventFieldIndexKind kind)
    {
        ushort field = reader.ReadUInt16();
        var fieldKind = (EventFieldIndexKind)reader.ReadByte();
        int terms = reader.ReadInt32();
        int texts = reader.ReadInt32();
        if (terms is < 0 or > MaxItems || texts is < 0 or > MaxItems)
            return Result.Error<bool>(TimeErrors.Format("Event posting length is invalid."));
        var target = field == ordinal ? CreateBackend(fieldKind) : null;
        if (ImportTerms(reader, target, terms, rowCount).IsError(out var error)) return Result.Error<bool>(error);
        if (ImportTexts(reader, target, texts).IsError(out error)) return Result.Error<bool>(error);
        if (target is null) return Result.Success(false);
        backend = target;
        kind = fieldKind;
        return Result.Success(true);
    }
}
