/*
 * Validates a connection URI and splits it into scheme, host, port and an optional database path,
 * returning each rejection as an NXS_URI_* error result. The checks run in order: presence,
 * absolute-URI syntax, scheme, explicit port, then host. DefaultDatabase supplies the name when
 * the path is empty.
 */
using Velreza.Results;

namespace Velreza.Nexus.Client;

public static class NexusConnectionUri
{
    public static Result<NexusConnectionUriParts> TryParse(string? connectionUri)
    {
        if (string.IsNullOrWhiteSpace(connectionUri))
        {
            return Result.Error<NexusConnectionUriParts>(
                NexusErrors.Error("Connection URI is required.", NexusErrors.UriInvalid));
        }

        if (!Uri.TryCreate(connectionUri, UriKind.Absolute, out var uri))
        {
            return Result.Error<NexusConnectionUriParts>(
                NexusErrors.Error(
                    $"Malformed connection URI '{connectionUri}'.",
                    NexusErrors.UriInvalid));
        }

        var scheme = uri.Scheme;

        // Tested before the general scheme check so that this scheme gets its own targeted message
        // instead of the generic unsupported-scheme error.
        if (string.Equals(scheme, "nexus+sql", StringComparison.Ordinal))
        {
            return Result.Error<NexusConnectionUriParts>(
                NexusErrors.Error(
                    "Scheme 'nexus+sql' is not supported by Velreza.Nexus.Client — use Lorrovex.Nexus.Sql directly.",
                    NexusErrors.UnsupportedScheme));
        }

        var supported = scheme is "nexus+graph" or "nexus+time" or "nexus+document" or "nexus+relational";

        if (!supported)
        {
            return Result.Error<NexusConnectionUriParts>(
                NexusErrors.Error(
                    $"Unsupported connection scheme '{scheme}'.",
                    NexusErrors.UnsupportedScheme));
        }

        // Rejects URIs that omit the port, because the channel address is built directly from Host
        // and Port; port 0 is refused too.
        if (uri.IsDefaultPort || uri.Port == 0)
        {
            return Result.Error<NexusConnectionUriParts>(
                NexusErrors.Error(
                    "Connection URI must include an explicit port (e.g. nexus+graph://host:50051/pathways).",
                    NexusErrors.UriInvalid));
        }

        if (string.IsNullOrWhiteSpace(uri.Host))
        {
            return Result.Error<NexusConnectionUriParts>(
                NexusErrors.Error("Connection URI host is required.", NexusErrors.UriInvalid));
        }

        // The leading slash is stripped, so '/pathways' yields 'pathways', '/a/b' yields 'a/b',
        // and an empty or bare '/' path yields null, which triggers the default.
        string? database = uri.AbsolutePath is "" or "/" ? null : uri.AbsolutePath.TrimStart('/');

        return Result.Success(new NexusConnectionUriParts(scheme, uri.Host, uri.Port, database));
    }

    /// <summary>
    /// Unrecognised schemes map to 'primary', although TryParse only admits the four schemes listed
    /// here.
    /// </summary>
    public static string DefaultDatabase(string scheme) =>
        scheme switch
        {
            "nexus+graph" => "pathways",
            "nexus+time" => "telemetry",
            "nexus+document" => "catalog",
            "nexus+relational" => "ledger",
            _ => "primary"
        };
}

public sealed record NexusConnectionUriParts(
    string Scheme,
    string Host,
    int Port,
    string? Database);
