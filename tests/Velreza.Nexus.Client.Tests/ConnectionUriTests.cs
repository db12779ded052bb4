/*
 * Tests how NexusClient.Connect reads its URI. Each scheme binds its own default database when the
 * path is empty or "/", and a path segment overrides that default. Unknown schemes and malformed
 * URIs are refused with error codes. No server runs at 50051, so these outcomes come from Connect
 * alone.
 */
namespace Velreza.Nexus.Client.Tests;

public sealed class ConnectionUriTests
{
    /// <summary>
    /// The first four cases give each scheme's default database. The last shows a path segment
    /// winning over the default.
    /// </summary>
    [Theory]
    [InlineData("nexus+time://127.0.0.1:50051", "telemetry")]
    [InlineData("nexus+graph://127.0.0.1:50051/", "pathways")]
    [InlineData("nexus+document://127.0.0.1:50051", "catalog")]
    [InlineData("nexus+relational://127.0.0.1:50051", "ledger")]
    [InlineData("nexus+time://127.0.0.1:50051/metrics", "metrics")]
    public void Connect_binds_the_scheme_default_or_the_explicit_database(string uri, string database)
    {
        Assert.True(NexusClient.Connect(uri).IsSuccess(out var client, out _));
        using (client)
        {
            // Database holds the database bound from the URI: the scheme's default, or the path
            // segment when one is present.
            Assert.Equal(database, client!.Database);
        }
    }

    /// <summary>
    /// Any scheme other than the four, including one that starts with nexus+, is UnsupportedScheme.
    /// A URI without a port, or an empty string, is UriInvalid.
    /// </summary>
    [Theory]
    [InlineData("nexus+sql://127.0.0.1:50051/db", NexusErrors.UnsupportedScheme)]
    [InlineData("redis://127.0.0.1:50051/db", NexusErrors.UnsupportedScheme)]
    [InlineData("nexus+time://127.0.0.1/db", NexusErrors.UriInvalid)]
    [InlineData("", NexusErrors.UriInvalid)]
    public void Connect_refuses_unsupported_or_invalid_uris(string uri, string code)
    {
        Assert.True(NexusClient.Connect(uri).IsError(out var error));
        Assert.Equal(code, error.Code);
    }
}
