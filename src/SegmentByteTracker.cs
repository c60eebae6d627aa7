/*
 * Counts the bytes of file contents held by leases that have not been disposed. Read loads a file
 * and atomically adds its length, and disposing the lease subtracts it.
 */
using System.Threading;
using LorrovexWire.IO;

namespace SelroRo.Storage;

internal sealed class SegmentByteTracker
{
    private long _bytes;

    public long Bytes => Interlocked.Read(ref _bytes);

    public Lease Read(IFileAccessPort files, string path)
    {
        return new Lease(this, files.ReadAllBytes(path));
    }

    internal sealed class Lease : IDisposable
    {
        private readonly SegmentByteTracker _tracker;
        private readonly int _length;
        private int _disposed;

        public Lease(SegmentByteTracker tracker, byte[] bytes)
        {
            _tracker = tracker;
            Bytes = bytes;
            _length = bytes.Length;
            Interlocked.Add(ref tracker._bytes, _length);
        }

        public byte[] Bytes { get; }

        public void Dispose()
        {
            // The exchange lets only the first Dispose subtract, so a second Dispose cannot take
            // the length off twice.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                Interlocked.Add(ref _tracker._bytes, -_length);
            }
        }
    }
}
