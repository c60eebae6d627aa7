// Stand-in for the outside library LorrovexWire, which no package registry serves: the file
// port that SelroRo.Storage calls, with one local-disk implementation, written from its callers.
namespace LorrovexWire.IO;

public interface IFileAccessPort
{
    bool FileExists(string path);

    long GetFileLengthBytes(string path);

    byte[] ReadAllBytes(string path);

    /// <summary>
    /// Replaces the file as a whole: a crash leaves either the old bytes or the new ones.
    /// </summary>
    void WriteAllBytesAtomic(string path, byte[] bytes);

    void AppendAllBytes(string path, byte[] bytes);

    void DeleteFileIfExists(string path);
}

/// <summary>
/// The local disk. Atomic writes go to a temporary file beside the target, are flushed, then
/// renamed over it.
/// </summary>
public sealed class LocalDiskFileAccessPort : IFileAccessPort
{
    public bool FileExists(string path) => File.Exists(path);

    public long GetFileLengthBytes(string path) => new FileInfo(path).Length;

    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

    public void WriteAllBytesAtomic(string path, byte[] bytes)
    {
        CreateParent(path);
        string temporary = path + ".tmp" + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            LorrovexOsFileSync.FlushDataDurable(stream);
        }

        File.Move(temporary, path, overwrite: true);
    }

    public void AppendAllBytes(string path, byte[] bytes)
    {
        CreateParent(path);
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        stream.Write(bytes);
    }

    public void DeleteFileIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static void CreateParent(string path)
    {
        string? parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }
    }
}

public static class LorrovexOsFileSync
{
    /// <summary>
    /// Flushes the stream's buffers and the operating system's cache for the file to the device.
    /// </summary>
    public static void FlushDataDurable(FileStream stream) => stream.Flush(flushToDisk: true);
}
