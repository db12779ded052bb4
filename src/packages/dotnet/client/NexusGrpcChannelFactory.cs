/*
 * Creates the gRPC channel for a parsed URI using a tuned socket handler. When TLS material is
 * supplied, it also configures mutual TLS with the client certificate and custom CA trust.
 * Failures while loading the material become NXS_TLS_REJECTED, and failures while building the
 * channel become NXS_CONNECT_FAILED, both returned as results rather than exceptions.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Grpc.Net.Client;
using Lorrovex.Nexus.Wire.V1;
using Velreza.Results;

namespace Velreza.Nexus.Client;

internal static class NexusGrpcChannelFactory
{
    internal static string ResolveAddress(NexusConnectionUriParts parsed, bool useHttps)
    {
        var scheme = useHttps ? "https" : "http";

        return $"{scheme}://{parsed.Host}:{parsed.Port}";
    }

    internal static Result<GrpcChannel> CreateChannel(
        NexusConnectionUriParts parsed,
        NexusTlsMaterial? material,
        bool useHttps)
    {
        var handler = CreateTunedSocketsHandler();

        if (material is not null)
        {
            try
            {
                // Runs first so that a missing file raises InvalidOperationException naming the
                // path, which the catch below reports as a TLS rejection.
                material.EnsureFilesExist();

                // Loads the PEM certificate together with its private key; this is the identity
                // presented to the server.
                var clientCert = X509Certificate2.CreateFromPemFile(
                    material.ClientCertificateFile,
                    material.ClientKeyFile);

                handler.SslOptions.ClientCertificates =
                [
                    clientCert
                ];

                var caPem = File.ReadAllText(material.CaCertificateFile);
                var caCert = X509Certificate2.CreateFromPem(caPem);

                // Pin federation trust to the single CA the caller passed. The default
                // .NET policy would also accept any cert chaining to any OS root,
                // which defeats private-CA pinning.
                var policy = new X509ChainPolicy
                {
                    TrustMode = X509ChainTrustMode.CustomRootTrust,
                    RevocationMode = X509RevocationMode.NoCheck,
                    VerificationFlags = X509VerificationFlags.IgnoreInvalidName
                };
                policy.CustomTrustStore.Add(caCert);

                handler.SslOptions.CertificateChainPolicy = policy;
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or IOException or System.Security.Cryptography.CryptographicException)
            {
                return Result.Error<GrpcChannel>(
                    NexusErrors.Error(
                        $"Failed to load TLS material: {exception.Message}",
                        NexusErrors.TlsRejected));
            }
        }
        else if (!useHttps)
        {
            // Plain-text HTTP/2 needs this process-wide switch. It is set only when there is no
            // TLS material and https is off, and it stays set for the rest of the process.
            AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2UnencryptedSupport", true);
        }

        var address = ResolveAddress(parsed, useHttps);

        try
        {
            var channel = GrpcChannel.ForAddress(
                address,
                new GrpcChannelOptions { HttpHandler = handler });

            return Result.Success(channel);
        }
        catch (Exception exception) when (
            exception is UriFormatException or ArgumentException or InvalidOperationException)
        {
            return Result.Error<GrpcChannel>(
                NexusErrors.Error(
                    $"Failed to create channel for '{address}': {exception.Message}",
                    NexusErrors.ConnectFailed));
        }
    }

    /// <summary>
    /// Multiple HTTP/2 connections let concurrent calls go past a single connection's stream limit.
    /// Pooled connections never idle out, a keep-alive ping is sent after 60 s and must be answered
    /// within 30 s, and connecting gives up after 5 s.
    /// </summary>
    private static SocketsHttpHandler CreateTunedSocketsHandler() =>
        new()
        {
            EnableMultipleHttp2Connections = true,
            PooledConnectionIdleTimeout = Timeout.InfiniteTimeSpan,
            KeepAlivePingDelay = TimeSpan.FromSeconds(60),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(30),
            ConnectTimeout = TimeSpan.FromSeconds(5)
        };
}
