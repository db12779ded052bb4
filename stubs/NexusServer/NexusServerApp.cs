// Stands in for the Nexus server: builds its gRPC host from command-line arguments.
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace NexusServer;

/// <summary>
/// Builds the stand-in Nexus server; its Program and the tests both start it through here.
/// </summary>
public static class NexusServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.ConfigureEndpointDefaults(endpoint => endpoint.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        builder.Services.AddSingleton<TimeEngineService>();

        var app = builder.Build();
        app.MapGrpcService<TimeEngineService>();
        app.MapGrpcService<HealthService>();
        app.MapGrpcService<RelationalEngineService>();
        return app;
    }
}
