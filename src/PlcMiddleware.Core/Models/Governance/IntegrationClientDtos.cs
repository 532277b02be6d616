namespace PlcMiddleware.Core.Models.Governance;

/// <summary>
/// HasRestCredential, RestCredentialIssuedAtUtc and LastSeenAtUtc are overwritten from the stored
/// row whenever the service returns a client, whatever the caller sent.
/// </summary>
public sealed record IntegrationClientDto
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public ClientType Type { get; init; }
    public bool Enabled { get; init; }
    public bool CanRead { get; init; }
    public bool CanWrite { get; init; }
    /// <summary>Empty means every PLC (IntegrationClientPrincipalExtensions.CanIntegrationClientAccessPlc).</summary>
    public List<string> AllowedPlcIds { get; init; } = new();
    public int? MaxWriteRateHz { get; init; }
    public bool HasRestCredential { get; init; }
    public DateTime? RestCredentialIssuedAtUtc { get; init; }
    public DateTime? LastSeenAtUtc { get; init; }
    public DateTime UpdatedAtUtc { get; init; }
}

/// <summary>RestCredential is the plain value, returned only once when issued.</summary>
public sealed record IntegrationClientCredentialDto
{
    public string ClientId { get; init; } = string.Empty;
    public string RestCredential { get; init; } = string.Empty;
}
