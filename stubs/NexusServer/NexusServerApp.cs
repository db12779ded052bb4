// Stands in for the Nexus server: builds its gRPC host from command-line arguments.
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;

namespace NexusServer;

/// <summary>
/// Builds the stand-in Nexus server; its Program and the tests both start it through here.
/// Settings: NEXUS_WIRE_BEARER (a token every call must carry) and NEXUS_TLS_CA_FILE (the CA that
/// client certificates must chain to on https endpoints, whose certificate comes from Kestrel's settings).
/// </summary>
public static class NexusServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var caFile = builder.Configuration["NEXUS_TLS_CA_FILE"];
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.ConfigureEndpointDefaults(endpoint => endpoint.Protocols = HttpProtocols.Http2);
            if (caFile is not null)
            {
                kestrel.ConfigureHttpsDefaults(https =>
                {
                    https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                    https.ClientCertificateValidation = (certificate, _, _) => ChainsTo(certificate, caFile);
                });
            }
        });
        builder.Services.AddGrpc(grpc => grpc.Interceptors.Add<BearerTokenInterceptor>());
        builder.Services.AddSingleton<TimeEngineService>();

        var app = builder.Build();
        app.MapGrpcService<TimeEngineService>();
        app.MapGrpcService<HealthService>();
        app.MapGrpcService<RelationalEngineService>();
        return app;
    }

    private static bool ChainsTo(X509Certificate2 certificate, string caFile)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.CustomTrustStore.Add(X509Certificate2.CreateFromPem(File.ReadAllText(caFile)));
        return chain.Build(certificate);
    }
}
