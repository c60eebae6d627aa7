// Stand-in for the outside library LorrovexWire, which no package registry serves: the CRC-32
// that SelroRo.Storage calls, written from those callers alone.
namespace LorrovexWire.Hashing;

/// <summary>
/// The standard reflected CRC-32 (polynomial 0xEDB88320), as zlib computes it.
/// </summary>
public static class LorrovexIeeeCrc32
{
    private static readonly uint[] Table = BuildTable();

    public static uint Compute(ReadOnlySpan<byte> data) => Accumulate(uint.MaxValue, data) ^ uint.MaxValue;

    /// <summary>
    /// The raw table step over <paramref name="data"/>: no initial or final inversion.
    /// </summary>
    public static uint Accumulate(uint state, ReadOnlySpan<byte> data)
    {
        foreach (byte value in data)
        {
            state = Table[(state ^ value) & 0xFF] ^ (state >> 8);
        }

        return state;
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint index = 0; index < 256; index++)
        {
            uint entry = index;
            for (int bit = 0; bit < 8; bit++)
            {
                entry = (entry & 1) != 0 ? 0xEDB88320u ^ (entry >> 1) : entry >> 1;
            }

            table[index] = entry;
        }

        return table;
    }
}
