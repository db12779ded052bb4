using System.Diagnostics.CodeAnalysis;
using Velreza.Results.Errors;

namespace Velreza.Results;

/// <summary>
/// Outcome of an operation that returns no value: success, or the error that stopped it.
/// </summary>
public sealed class Result
{
    private static readonly Result Succeeded = new(null);

    private readonly IError? _error;

    private Result(IError? error) => _error = error;

    public static Result Success() => Succeeded;

    public static Result<T> Success<T>(T value) => new(value, null);

    public static Result Error(IError error) => new(error);

    public static Result<T> Error<T>(IError error) => new(default, error);

    public bool IsSuccess() => _error is null;

    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = _error;
        return error is not null;
    }
}

/// <summary>
/// Outcome of an operation that returns a value: the value on success, else the error.
/// </summary>
public sealed class Result<T>
{
    private readonly IError? _error;

    internal Result(T? value, IError? error)
    {
        Value = value;
        _error = error;
    }

    public T? Value { get; }

    public bool IsSuccess(out T? value, [NotNullWhen(false)] out IError? error)
    {
        value = Value;
        error = _error;
        return error is null;
    }

    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = _error;
        return error is not null;
    }
}
