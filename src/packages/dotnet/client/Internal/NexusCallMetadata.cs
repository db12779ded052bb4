/*
 * Builds per-call gRPC metadata carrying the target database name and, for a non-blank token, an
 * Authorization header.
 */
using Grpc.Core;

namespace Velreza.Nexus.Client;

internal static class NexusCallMetadata
{
    internal const string DatabaseKey = "x-nexus-database";

    internal static Metadata Build(string databaseName, string bearerToken)
    {
        var metadata = new Metadata { { DatabaseKey, databaseName } };

        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            const string bearerPrefix = "Bearer ";
            // The case-insensitive check stops the prefix from being doubled: 'abc' becomes
            // 'Bearer abc', and 'bearer abc' is sent as-is.
            var header = bearerToken.StartsWith(bearerPrefix, StringComparison.OrdinalIgnoreCase)
                ? bearerToken
                : bearerPrefix + bearerToken;
            metadata.Add("Authorization", header);
        }

        return metadata;
    }
}
