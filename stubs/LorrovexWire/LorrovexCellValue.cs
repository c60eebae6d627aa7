// Stand-in for the outside library LorrovexWire, which no package registry serves: the typed
// cell values that SelroRo.Storage calls, written from those callers alone.
namespace LorrovexWire;

public enum LorrovexWireType : ushort
{
    String = 1,
    Json = 2,
    Int64 = 3,
    U8 = 4,
    F64 = 5,
}

/// <summary>
/// One typed cell of a row, or a null cell. The default value is a null cell.
/// </summary>
public readonly record struct LorrovexCellValue
{
    private readonly string? _text;
    private readonly long _integer;
    private readonly double _real;

    private LorrovexCellValue(LorrovexWireType wireType, string? text, long integer, double real)
    {
        WireType = wireType;
        _text = text;
        _integer = integer;
        _real = real;
    }

    public static LorrovexCellValue Null => default;

    /// <summary>
    /// Zero for a null cell.
    /// </summary>
    public LorrovexWireType WireType { get; }

    public bool IsNull => WireType == 0;

    public static LorrovexCellValue FromString(string value) =>
        new(LorrovexWireType.String, value ?? throw new ArgumentNullException(nameof(value)), 0, 0);

    public static LorrovexCellValue FromJson(string json) =>
        new(LorrovexWireType.Json, json ?? throw new ArgumentNullException(nameof(json)), 0, 0);

    public static LorrovexCellValue FromInt64(long value) => new(LorrovexWireType.Int64, null, value, 0);

    public static LorrovexCellValue FromByte(byte value) => new(LorrovexWireType.U8, null, value, 0);

    public static LorrovexCellValue FromDouble(double value) => new(LorrovexWireType.F64, null, 0, value);

    public string GetUtf8String() => Expect(LorrovexWireType.String)._text!;

    public string GetJsonUtf8String() => Expect(LorrovexWireType.Json)._text!;

    public long GetInt64() => Expect(LorrovexWireType.Int64)._integer;

    public byte GetByte() => (byte)Expect(LorrovexWireType.U8)._integer;

    public double GetDouble() => Expect(LorrovexWireType.F64)._real;

    public override string ToString() => IsNull ? "null" : WireType switch
    {
        LorrovexWireType.String or LorrovexWireType.Json => _text!,
        LorrovexWireType.F64 => _real.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => _integer.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    private LorrovexCellValue Expect(LorrovexWireType wireType) => WireType == wireType
        ? this
        : throw new InvalidOperationException($"Cell holds {(IsNull ? "null" : WireType)}, not {wireType}.");
}
