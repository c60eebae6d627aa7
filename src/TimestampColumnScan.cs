/*
 * Finds which indexes of an ascending timestamp column fall in [from, to). Both ends are lower
 * bounds, meaning the first index whose value is at least the probe, found by binary search or,
 * when vectors are supported and the span fills one, by a block scan.
 */
using System;
using System.Numerics;

namespace SelroRo.Storage;

/// <summary>Sorted timestamp column [from,to) via vectorized lower-bound probes.</summary>
internal static class TimestampColumnScan
{
    public static (int Start, int End) FindRange(
        ReadOnlySpan<long> timestamps,
        long fromInclusive,
        long toExclusive)
    {
        // Example: [10, 20, 30] with from 15 and to 30 gives (1, 2).
        if (timestamps.Length == 0 || fromInclusive >= toExclusive)
            return (0, 0);

        var start = LowerBound(timestamps, fromInclusive);
        var end = LowerBound(timestamps, toExclusive);
        return (start, end);
    }

    public static int LowerBound(ReadOnlySpan<long> timestamps, long probe)
    {
        if (Vector<long>.IsSupported && timestamps.Length >= Vector<long>.Count)
            return LowerBoundVector(timestamps, probe);

        return LowerBoundScalar(timestamps, probe);
    }

    public static int LowerBoundScalar(ReadOnlySpan<long> timestamps, long probe)
    {
        var lo = 0;
        var hi = timestamps.Length;
        while (lo < hi)
        {
            var mid = lo + ((hi - lo) / 2);
            if (timestamps[mid] < probe)
                lo = mid + 1;
            else
                hi = mid;
        }

        return lo;
    }

    /// <summary>
    /// Blocks wholly below the probe are skipped and a block wholly at or above it stops the walk.
    /// A mixed block, or a tail shorter than one vector, is finished with the binary search.
    /// </summary>
    private static int LowerBoundVector(ReadOnlySpan<long> timestamps, long probe)
    {
        var stride = Vector<long>.Count;
        var last = timestamps.Length - stride;
        var offset = 0;
        var probeVector = new Vector<long>(probe);
        while (offset <= last)
        {
            var block = new Vector<long>(timestamps.Slice(offset, stride));
            if (Vector.GreaterThanOrEqual(block, probeVector) == Vector<long>.AllBitsSet)
                break;

            if (Vector.LessThan(block, probeVector) == Vector<long>.AllBitsSet)
            {
                offset += stride;
                continue;
            }

            return offset + LowerBoundScalar(timestamps.Slice(offset, stride), probe);
        }

        return offset + LowerBoundScalar(timestamps[offset..], probe);
    }
}
