// Stands in for the Nexus server's relational engine: only Ping, the one rpc the client calls.
using Grpc.Core;
using Lorrovex.Nexus.Wire.V1;

namespace NexusServer;

/// <summary>
/// Answers relational pings with an OK status envelope.
/// </summary>
public sealed class RelationalEngineService : NexusRelationalEngineService.NexusRelationalEngineServiceBase
{
    public override Task<RelationalPingResponse> Ping(RelationalPingRequest request, ServerCallContext context) =>
        Task.FromResult(new RelationalPingResponse { Status = new NexusStatus { Code = "OK" } });
}
