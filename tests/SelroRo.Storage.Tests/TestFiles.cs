/*
 * Gives each test a temporary folder that is deleted on Dispose, plus shared helpers. These are a
 * four-field event schema with one index kind per field, a row builder that matches that field
 * order, and unwrappers that turn a Result into a value or an error code, failing the assertion
 * with the error's message.
 */
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage.Tests;

/// <summary>
/// A temporary folder removed after the test, and the values the tests share.
/// </summary>
internal sealed class TestFiles : IDisposable
{
    public TestFiles() => Directory.CreateDirectory(Root);

    /// <summary>
    /// This initializer runs before the constructor body, so Root is already set when the
    /// constructor creates the folder.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "selroro-" + Guid.NewGuid().ToString("N"));

    public string File(string name) => Path.Combine(Root, name);

    /// <summary>
    /// Tests refer to fields by position, so this order (host 0, message 1, path 2, code 3) must
    /// stay as it is.
    /// </summary>
    public static EventTableSchema Schema(string name = "logs") => new(name,
    [
        new EventFieldSpec("host", LorrovexWireType.String, EventFieldIndexKind.Inverted),
        new EventFieldSpec("message", LorrovexWireType.String, EventFieldIndexKind.FullText),
        new EventFieldSpec("path", LorrovexWireType.Json, EventFieldIndexKind.Ngram),
        new EventFieldSpec("code", LorrovexWireType.Int64, EventFieldIndexKind.None),
    ]);

    public static System.Collections.Immutable.ImmutableArray<LorrovexCellValue> Cells(string host, string message, string? path, long code) =>
    [
        LorrovexCellValue.FromString(host),
        LorrovexCellValue.FromString(message),
        path is null ? LorrovexCellValue.Null : LorrovexCellValue.FromJson(path),
        LorrovexCellValue.FromInt64(code),
    ];

    public static T Ok<T>(Result<T> result)
    {
        // On failure, the error's message becomes the assertion text.
        Assert.True(result.IsSuccess(out T value, out IError? error), error?.Message);
        return value;
    }

    public static void Ok(Result result) => Assert.False(result.IsError(out IError? error), error?.Message);

    /// <summary>
    /// The code of a result that must be an error.
    /// </summary>
    public static string Code(Result result)
    {
        Assert.True(result.IsError(out IError? error));
        // This line is reached only after the assertion has confirmed an error, so error is set
        // here.
        return error.Code;
    }

    public void Dispose()
    {
        // An IOException is ignored so cleanup never fails a test.
        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
    }
}
