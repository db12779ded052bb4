namespace Velreza.Results.Errors;

/// <summary>
/// Plain <see cref="IError"/> holding a message and a code.
/// </summary>
public sealed record SimpleError(string Message, string Code) : IError;
