/*
 * Catalogue of NXS_* error codes, plus factories that wrap a message and a code in a SimpleError.
 * The one-argument overload tags the error with the generic NXS_NEXUS code.
 */
using Velreza.Results.Errors;

namespace Velreza.Nexus.Client;

public static class NexusErrors
{
    public const string Code = "NXS_NEXUS";
    public const string UriInvalid = "NXS_URI_INVALID";
    public const string UnsupportedScheme = "NXS_URI_UNSUPPORTED_SCHEME";
    public const string ConnectFailed = "NXS_CONNECT_FAILED";
    public const string TlsRejected = "NXS_TLS_REJECTED";
    public const string AlreadyExists = "NXS_ALREADY_EXISTS";
    public const string NotFound = "NXS_NOT_FOUND";
    public const string InvalidArgument = "NXS_INVALID_ARGUMENT";
    public const string Disposed = "NXS_DISPOSED";
    /// <summary>
    /// Also used for a not-ready health check and for cancelled, timed-out or resource-exhausted
    /// gRPC calls.
    /// </summary>
    public const string Unavailable = "NXS_UNAVAILABLE";
    public const string WireFailed = "NXS_WIRE_FAILED";

    public static SimpleError Error(string message) => new(message, Code);

    public static SimpleError Error(string message, string code) => new(message, code);
}
