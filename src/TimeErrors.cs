/*
 * Builds the storage layer's errors. Each factory wraps the caller's message in a BasicError under
 * its own fixed code, so callers and tests tell failures apart by code alone, as the tests do with
 * MTM_ARGUMENT, MTM_NOT_FOUND, MTM_CARDINALITY, MTM_FORMAT and MTM_WAL_CRC.
 */
using Robotico.Result.Errors;

namespace SelroRo.Storage;

/// <summary>
/// The storage layer's errors, each with a stable code.
/// </summary>
internal static class TimeErrors
{
    public static IError NotFound(string message) => new BasicError("MTM_NOT_FOUND", message);

    public static IError Argument(string message) => new BasicError("MTM_ARGUMENT", message);

    public static IError Cardinality(string message) => new BasicError("MTM_CARDINALITY", message);

    public static IError Format(string message) => new BasicError("MTM_FORMAT", message);

    public static IError Io(string message) => new BasicError("MTM_IO", message);

    /// <summary>
    /// The MTM_WAL_ codes keep log failures apart from MTM_IO and MTM_FORMAT; a damaged log frame
    /// surfaces from Open as MTM_WAL_CRC.
    /// </summary>
    public static IError WalIo(string message) => new BasicError("MTM_WAL_IO", message);

    public static IError WalFrame(string message) => new BasicError("MTM_WAL_FRAME", message);

    public static IError WalMagic(string message) => new BasicError("MTM_WAL_MAGIC", message);

    public static IError WalCrc(string message) => new BasicError("MTM_WAL_CRC", message);

    public static IError WalVersion(string message) => new BasicError("MTM_WAL_VERSION", message);
}
