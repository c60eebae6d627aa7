// Stand-in for the outside library Robotico.Result, which no package registry serves: the
// success/error result types that SelroRo.Storage calls, written from those callers alone.
using System.Diagnostics.CodeAnalysis;
using Robotico.Result.Errors;

namespace Robotico.Result;

/// <summary>
/// The outcome of an operation that returns no value: success, or one error.
/// </summary>
public class Result
{
    private protected Result(IError? error) => Failure = error;

    private protected IError? Failure { get; }

    public static Result Success() => new(null);

    public static Result<T> Success<T>(T value) => new(value, null);

    public static Result Error(IError error) => new(error ?? throw new ArgumentNullException(nameof(error)));

    public static Result<T> Error<T>(IError error) => new(default, error ?? throw new ArgumentNullException(nameof(error)));

    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = Failure;
        return error is not null;
    }
}

/// <summary>
/// The outcome of an operation that returns a value on success.
/// </summary>
public sealed class Result<T> : Result
{
    private readonly T? _value;

    internal Result(T? value, IError? error)
        : base(error) => _value = value;

    public bool IsSuccess(out T value, [NotNullWhen(false)] out IError? error)
    {
        error = Failure;
        value = _value!;
        return error is null;
    }
}
