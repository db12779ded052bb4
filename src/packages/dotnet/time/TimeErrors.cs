using Velreza.Results.Errors;

namespace Velreza.Time;

/// <summary>
/// Builds the errors of the time domain.
/// </summary>
public static class TimeErrors
{
    public static SimpleError Error(string message, string code) => new(message, code);
}
