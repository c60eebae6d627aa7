// Stand-in for the outside library LorrovexWire, which no package registry serves: the row-body
// codec that SelroRo.Storage calls, written from those callers alone.
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace LorrovexWire;

/// <summary>
/// The field types of a row, in field order.
/// </summary>
public sealed record LorrovexRowDescriptor(ImmutableArray<LorrovexWireType> FieldTypes);

/// <summary>
/// Row body: a null bitmap of one bit per field (set for a null cell), then each non-null cell in
/// field order: String and Json as an int32 byte length and UTF-8 bytes, Int64 and F64 as 8
/// little-endian bytes, U8 as one byte.
/// </summary>
public static class LorrovexSlabV2Codec
{
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static Result<byte[]> TryEncodeRowBody(LorrovexRowDescriptor descriptor, ImmutableArray<LorrovexCellValue> cells)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ImmutableArray<LorrovexWireType> types = descriptor.FieldTypes;
        if (cells.IsDefault || cells.Length != types.Length)
            return Fail<byte[]>($"Expected {types.Length} cells, got {(cells.IsDefault ? 0 : cells.Length)}.");

        using var body = new MemoryStream();
        using var writer = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true);
        var bitmap = new byte[(types.Length + 7) / 8];
        for (int index = 0; index < cells.Length; index++)
        {
            if (cells[index].IsNull) bitmap[index / 8] |= (byte)(1 << (index % 8));
            else if (cells[index].WireType != types[index])
                return Fail<byte[]>($"Cell {index} is {cells[index].WireType}, the field is {types[index]}.");
        }

        writer.Write(bitmap);
        for (int index = 0; index < cells.Length; index++)
        {
            LorrovexCellValue cell = cells[index];
            if (cell.IsNull) continue;
            switch (types[index])
            {
                case LorrovexWireType.String:
                case LorrovexWireType.Json:
                    byte[] text = Encoding.UTF8.GetBytes(types[index] == LorrovexWireType.Json ? cell.GetJsonUtf8String() : cell.GetUtf8String());
                    writer.Write(text.Length);
                    writer.Write(text);
                    break;
                case LorrovexWireType.Int64: writer.Write(cell.GetInt64()); break;
                case LorrovexWireType.U8: writer.Write(cell.GetByte()); break;
                case LorrovexWireType.F64: writer.Write(cell.GetDouble()); break;
                default: return Fail<byte[]>($"Field {index} has unknown wire type {(ushort)types[index]}.");
            }
        }

        return Result.Success(body.ToArray());
    }

    public static Result<ImmutableArray<LorrovexCellValue>> TryDecodeRowBody(LorrovexRowDescriptor descriptor, byte[] body)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(body);
        ImmutableArray<LorrovexWireType> types = descriptor.FieldTypes;
        int position = (types.Length + 7) / 8;
        if (body.Length < position) return Fail<ImmutableArray<LorrovexCellValue>>("Row body is shorter than its null bitmap.");
        var cells = ImmutableArray.CreateBuilder<LorrovexCellValue>(types.Length);
        for (int index = 0; index < types.Length; index++)
        {
            if ((body[index / 8] & (1 << (index % 8))) != 0)
            {
                cells.Add(LorrovexCellValue.Null);
                continue;
            }

            int width = types[index] switch
            {
                LorrovexWireType.String or LorrovexWireType.Json => 4,
                LorrovexWireType.Int64 or LorrovexWireType.F64 => 8,
                LorrovexWireType.U8 => 1,
                _ => -1,
            };
            if (width < 0) return Fail<ImmutableArray<LorrovexCellValue>>($"Field {index} has unknown wire type {(ushort)types[index]}.");
            if (body.Length - position < width) return Fail<ImmutableArray<LorrovexCellValue>>($"Row body ends inside field {index}.");
            ReadOnlySpan<byte> value = body.AsSpan(position, width);
            position += width;
            switch (types[index])
            {
                case LorrovexWireType.Int64: cells.Add(LorrovexCellValue.FromInt64(BinaryPrimitives.ReadInt64LittleEndian(value))); break;
                case LorrovexWireType.F64: cells.Add(LorrovexCellValue.FromDouble(BinaryPrimitives.ReadDoubleLittleEndian(value))); break;
                case LorrovexWireType.U8: cells.Add(LorrovexCellValue.FromByte(value[0])); break;
                default:
                    int length = BinaryPrimitives.ReadInt32LittleEndian(value);
                    if (length < 0 || body.Length - position < length) return Fail<ImmutableArray<LorrovexCellValue>>($"Row body ends inside field {index}.");
                    string text;
                    try { text = StrictUtf8.GetString(body, position, length); }
                    catch (DecoderFallbackException) { return Fail<ImmutableArray<LorrovexCellValue>>($"Field {index} is not valid UTF-8."); }
                    position += length;
                    cells.Add(types[index] == LorrovexWireType.Json ? LorrovexCellValue.FromJson(text) : LorrovexCellValue.FromString(text));
                    break;
            }
        }

        if (position != body.Length) return Fail<ImmutableArray<LorrovexCellValue>>("Row body has bytes past its last field.");
        return Result.Success(cells.MoveToImmutable());
    }

    private static Result<T> Fail<T>(string message) => Result.Error<T>(new BasicError("LORROVEX_SLAB", message));
}
