using Grpc.Core;
using Grpc.Net.Client;
using Lorrovex.Nexus.Wire.V1;
using Velreza.Results;

namespace Velreza.Nexus.Client.Relational;

/// <summary>
/// Client for the Nexus relational engine service.
/// </summary>
public sealed class NexusRelationalClient
{
    private readonly NexusRelationalEngineService.NexusRelationalEngineServiceClient _client;
    private readonly string _databaseName;
    private readonly string _bearerToken;

    internal NexusRelationalClient(GrpcChannel channel, string databaseName, string bearerToken)
    {
        _client = new NexusRelationalEngineService.NexusRelationalEngineServiceClient(channel);
        _databaseName = databaseName;
        _bearerToken = bearerToken;
    }

    /// <summary>
    /// Sends a minimal request to verify the relational service is reachable and the bearer token is accepted.
    /// </summary>
    public Result CheckHealth()
    {
        try
        {
            // Every call carries the database name and bearer token as metadata, so an unknown
            // database or a rejected token shows up here.
            var ping = _client.Ping(new RelationalPingRequest(), Metadata());
            // A reply that arrives can still carry a failure status, so reaching the service alone
            // is not success.
            return NexusWireStatus.ToResult(ping.Status);
        }
        catch (RpcException ex)
        {
            // Only RPC failures become an error result; other exceptions still propagate.
            return Result.Error(NexusWireStatus.FromException(ex));
        }
    }

    private Metadata Metadata() => NexusCallMetadata.Build(_databaseName, _bearerToken);
}
