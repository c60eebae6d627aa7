/*
 * Forces a file's data to durable storage. A missing file counts as success, and only I/O or
 * access errors become an error result.
 */
using System;
using System.IO;
using LorrovexWire.IO;
using Robotico.Result;
using static Robotico.Result.Result;

namespace SelroRo.Storage;

internal static class TimeDurableIo
{
    public static Result TryFlushDataDurable(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            if (!File.Exists(path))
                return Success();

            using var handle = new FileStream(
                path,
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.ReadWrite);
            LorrovexOsFileSync.FlushDataDurable(handle);
            return Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Error(TimeErrors.Io(ex.Message));
        }
    }
}
