// Stand-in for the outside library Robotico.Result (namespace Robotico.Result.Errors): the error
// contract that results carry, and one plain implementation of it.
namespace Robotico.Result.Errors;

public interface IError
{
    string Code { get; }

    string Message { get; }
}

/// <summary>
/// An error made of a stable code and a readable message.
/// </summary>
public sealed record BasicError(string Code, string Message) : IError;
