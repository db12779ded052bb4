// Stands in for the Nexus server's health service.
using Grpc.Core;
using Lorrovex.Nexus.Wire.V1;

namespace NexusServer;

/// <summary>
/// Answers health checks: a running stand-in is ready.
/// </summary>
public sealed class HealthService : NexusHealthService.NexusHealthServiceBase
{
    public override Task<HealthCheckResponse> Check(HealthCheckRequest request, ServerCallContext context) =>
        Task.FromResult(new HealthCheckResponse { Ready = true });
}
