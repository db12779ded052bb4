/*
 * Checks that the client's bearer token and TLS material are honoured by a server started with the
 * matching settings, and that unreadable TLS files make Connect itself fail. Unlike the shared
 * fixture, each server test starts its own StandInServer with extra command-line settings and
 * disposes it in finally. The mTLS test builds a throwaway CA, an unrelated CA and a leaf signed
 * by the first, then writes them as PEM files. The server uses the leaf as its certificate and
 * requires client certificates that chain to the CA.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Velreza.Nexus.Client.Tests;

/// <summary>
/// Bearer token and mTLS against a stand-in server that checks them.
/// </summary>
public sealed class AuthTests
{
    [Fact]
    public async Task Bearer_token_from_options_is_accepted_and_a_call_without_it_refused()
    {
        // Port 0 lets the OS choose a free port, which StandInServer reads back after start. The
        // bearer setting becomes the configuration key that BearerTokenInterceptor checks on every
        // call.
        var server = await StandInServer.StartAsync("--urls=http://127.0.0.1:0", "--NEXUS_WIRE_BEARER=s3cret");
        try
        {
            using var withToken = server.Connect("telemetry", new NexusClientOptions { BearerToken = "s3cret" });
            // Same database and server, but this client sends no token, so only the authorization
            // header differs between the two.
            using var without = server.Connect("telemetry");
            Assert.True(withToken.CheckHealth().IsSuccess());
            Assert.True(without.CheckHealth().IsError(out var error));
            // The interceptor throws an RpcException with StatusCode.Unauthenticated, and the
            // client's error message carries that status name.
            Assert.Contains("Unauthenticated", error.Message);
        }
        finally
        {
            await server.DisposeAsync();
        }
    }

    [Fact]
    public async Task Mtls_material_reaches_the_tls_server_only_when_its_CA_signed_the_server()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Issue with no issuer returns a self-signed certificate that still holds its private key,
        // which is what lets it sign the leaf below.
        var ca = Write(dir, "ca", Issue("Nexus Test CA", null));
        // This CA never signs anything. It only serves as a trust root that did not issue the
        // server's leaf.
        Write(dir, "other-ca", Issue("Other CA", null));
        // One leaf, for 127.0.0.1, serves as the server's certificate and the client's.
        Write(dir, "leaf", Issue("127.0.0.1", ca));
        string File(string name) => Path.Combine(dir, name);
        // Kestrel takes its default https certificate from the leaf files. NEXUS_TLS_CA_FILE makes
        // the server require a client certificate and validate it against ca.pem.
        var server = await StandInServer.StartAsync("--urls=https://127.0.0.1:0",
            $"--Kestrel:Certificates:Default:Path={File("leaf.pem")}",
            $"--Kestrel:Certificates:Default:KeyPath={File("leaf.key")}",
            $"--NEXUS_TLS_CA_FILE={File("ca.pem")}");
        try
        {
            var pinned = new NexusTlsMaterial(File("ca.pem"), File("leaf.pem"), File("leaf.key"));
            // Same client certificate and key as pinned, but the client trusts a CA that did not
            // sign the server's leaf, so the server's certificate should be refused.
            var otherCa = new NexusTlsMaterial(File("other-ca.pem"), File("leaf.pem"), File("leaf.key"));
            using var trusted = server.Connect("telemetry", new NexusClientOptions { Tls = pinned });
            using var untrusted = server.Connect("telemetry", new NexusClientOptions { Tls = otherCa });
            Assert.True(trusted.CheckHealth().IsSuccess());
            // Only failure is asserted here, not which error code the rejected handshake gives.
            Assert.True(untrusted.CheckHealth().IsError(out _));
        }
        finally
        {
            await server.DisposeAsync();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Missing_tls_file_fails_Connect_with_NXS_TLS_REJECTED()
    {
        // None of these paths exist, and nothing needs to listen on 50051: the test expects
        // Connect to fail with TlsRejected before any call is made.
        var missing = new NexusTlsMaterial("missing/ca.pem", "missing/client.pem", "missing/client.key");
        Assert.True(NexusClient.Connect("nexus+time://127.0.0.1:50051", new NexusClientOptions { Tls = missing }).IsError(out var error));
        Assert.Equal(NexusErrors.TlsRejected, error.Code);
    }

    private static X509Certificate2 Issue(string name, X509Certificate2? issuer)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256);
        var from = DateTimeOffset.UtcNow.AddMinutes(-5);
        if (issuer is null)
        {
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            return request.CreateSelfSigned(from, from.AddDays(1));
        }
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        // Create returns a certificate without a private key, so CopyWithPrivateKey attaches it;
        // Write later needs that key to export it.
        return request.Create(issuer, from, from.AddHours(1), RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key);
    }

    /// <summary>
    /// Writes name.pem with the certificate and name.key with the PKCS#8 EC key. GetECDsaPrivateKey
    /// only succeeds because Issue always returns certificates that carry their key.
    /// </summary>
    private static X509Certificate2 Write(string dir, string name, X509Certificate2 certificate)
    {
        File.WriteAllText(Path.Combine(dir, name + ".pem"), certificate.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, name + ".key"), certificate.GetECDsaPrivateKey()!.ExportPkcs8PrivateKeyPem());
        return certificate;
    }
}
