using LorrovexWire.Hashing;
using System.Text;

namespace SelroRo.Storage;

/// <summary>
/// The CRC-32 of a series key's canonical text form: the bucket directory's
/// hash, so lookups and writes agree on one value.
/// </summary>
internal static class SeriesKeyHash
{
    public static uint Of(SeriesKey key)
    {
        // Hashes the UTF-8 of ToString, so any change to that text form moves keys to other
        // buckets and orphans persisted refs.
        return LorrovexIeeeCrc32.Compute(Encoding.UTF8.GetBytes(key.ToString()));
    }

    public static ushort Bucket(SeriesKey key, int bucketCount)
    {
        // Must match the modulo TryFind uses, or writes and lookups land in different buckets.
        return (ushort)(Of(key) % (uint)bucketCount);
    }
}
