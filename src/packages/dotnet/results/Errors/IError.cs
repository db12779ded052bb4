namespace Velreza.Results.Errors;

/// <summary>
/// An error carried by a failed <see cref="Result"/>: a message and a machine-readable code.
/// </summary>
public interface IError
{
    string Message { get; }

    string Code { get; }
}
