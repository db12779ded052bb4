namespace Velreza.Nexus.Client;

public sealed class NexusClientOptions
{
    /// <summary>
    /// Optional mTLS material. When null, falls back to environment variables (<c>NEXUS_TLS_*</c>).
    /// </summary>
    public NexusTlsMaterial? Tls { get; init; }

    /// <summary>
    /// Selects the channel scheme when no TLS material is resolved; otherwise the material's
    /// <c>UseHttps</c> wins. When null, inferred from <c>NEXUS_TLS_MODE</c> env (<c>http</c> | <c>https</c>).
    /// </summary>
    public bool? UseHttps { get; init; }

    /// <summary>
    /// Optional bearer token for workspace auth propagation. When null, falls back to
    /// <c>NEXUS_WIRE_BEARER</c> then <c>NEXUS_WIRE_DEFAULT_BEARER</c>.
    /// </summary>
    public string? BearerToken { get; init; }

    /// <summary>
    /// An explicit Tls value wins. The environment is used only when all three files are set and
    /// exist.
    /// </summary>
    internal NexusTlsMaterial? ResolveTls() => Tls ?? NexusTlsMaterial.TryFromEnvironment();

    /// <summary>
    /// An empty string still counts as set, so it stops the environment fallback; no Authorization
    /// header is sent then.
    /// </summary>
    internal string? ResolveBearerToken() =>
        BearerToken
        ?? Environment.GetEnvironmentVariable("NEXUS_WIRE_BEARER")
        ?? Environment.GetEnvironmentVariable("NEXUS_WIRE_DEFAULT_BEARER");

    /// <summary>
    /// Order: resolved material, then the option, then NEXUS_TLS_MODE. For the last, only "https"
    /// (any case) gives true; an unset variable means http here.
    /// </summary>
    internal bool ResolveUseHttps(NexusTlsMaterial? tls)
    {
        if (tls is not null)
        {
            return tls.UseHttps;
        }

        if (UseHttps.HasValue)
        {
            return UseHttps.Value;
        }

        return string.Equals(
            Environment.GetEnvironmentVariable("NEXUS_TLS_MODE"),
            "https",
            StringComparison.OrdinalIgnoreCase);
    }
}
