namespace Velreza.Nexus.Client;

/// <summary>
/// Client-side mTLS material for consumers who talk to Nexus as a plain gRPC
/// client without depending on the engine's <c>NexusTlsMaterial</c> record.
/// Holds three PEM file paths: CA certificate, client certificate and client key.
/// </summary>
public sealed class NexusTlsMaterial
{
    /// <summary>
    /// Throws ArgumentException for a null or whitespace path. Paths are trimmed and made absolute
    /// against the current directory at construction, so a later directory change does not move
    /// them.
    /// </summary>
    public NexusTlsMaterial(
        string caCertificateFile,
        string clientCertificateFile,
        string clientKeyFile,
        bool useHttps = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(caCertificateFile);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientCertificateFile);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientKeyFile);

        CaCertificateFile = Path.GetFullPath(caCertificateFile.Trim());
        ClientCertificateFile = Path.GetFullPath(clientCertificateFile.Trim());
        ClientKeyFile = Path.GetFullPath(clientKeyFile.Trim());
        UseHttps = useHttps;
    }

    public string CaCertificateFile { get; }

    public string ClientCertificateFile { get; }

    public string ClientKeyFile { get; }

    /// <summary>
    /// When true, the channel uses the <c>https</c> scheme.
    /// </summary>
    public bool UseHttps { get; }

    /// <summary>
    /// Reads client TLS material from environment variables shared with the Nexus
    /// server (<c>NEXUS_TLS_*</c>). Returns <c>null</c> when any of the CA, client
    /// certificate or client key variables is unset or its file is missing.
    /// </summary>
    public static NexusTlsMaterial? TryFromEnvironment()
    {
        var ca = Environment.GetEnvironmentVariable("NEXUS_TLS_CA_FILE");
        var cert = Environment.GetEnvironmentVariable("NEXUS_TLS_CLIENT_CERT_FILE");
        var key = Environment.GetEnvironmentVariable("NEXUS_TLS_CLIENT_KEY_FILE");
        var tlsMode = Environment.GetEnvironmentVariable("NEXUS_TLS_MODE")
            ?? string.Empty;

        var useHttps = string.IsNullOrWhiteSpace(tlsMode)
            || string.Equals(tlsMode, "https", StringComparison.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(ca)
            || string.IsNullOrWhiteSpace(cert)
            || string.IsNullOrWhiteSpace(key)
            || !File.Exists(ca)
            || !File.Exists(cert)
            || !File.Exists(key))
        {
            return null;
        }

        return new NexusTlsMaterial(ca, cert, key, useHttps);
    }

    /// <summary>
    /// Files are checked in the order CA, certificate, key, and only the first missing one is
    /// reported.
    /// </summary>
    public void EnsureFilesExist()
    {
        if (!File.Exists(CaCertificateFile))
        {
            throw new InvalidOperationException($"CA file not found: {CaCertificateFile}");
        }

        if (!File.Exists(ClientCertificateFile))
        {
            throw new InvalidOperationException($"Client cert not found: {ClientCertificateFile}");
        }

        if (!File.Exists(ClientKeyFile))
        {
            throw new InvalidOperationException($"Client key not found: {ClientKeyFile}");
        }
    }
}
