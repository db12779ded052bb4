using Grpc.Net.Client;

namespace Velreza.Nexus.Client.Document;

/// <summary>
/// Client for the Nexus document engine service.
/// </summary>
public sealed class NexusDocumentClient
{
    internal NexusDocumentClient(GrpcChannel channel, string databaseName, string bearerToken)
    {
    }
}
