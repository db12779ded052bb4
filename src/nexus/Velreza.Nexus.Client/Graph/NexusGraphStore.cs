using Grpc.Net.Client;
using Velreza.Graph;

namespace Velreza.Nexus.Client.Graph;

/// <summary>
/// Graph store handle on a Nexus connection.
/// </summary>
public sealed class NexusGraphStore : IGraphStore
{
    internal NexusGraphStore(GrpcChannel channel, string bearerToken, string databaseName)
    {
    }
}
