namespace PlcMiddleware.Data.Entities;

/// <summary>
/// Keyed by ClientId. Only the hash of the REST credential is stored.
/// </summary>
public class IntegrationClientEntity
{
    public string ClientId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string Json { get; set; } = "{}";
    public DateTime UpdatedAtUtc { get; set; }
    public string? RestCredentialHash { get; set; }
    public DateTime? RestCredentialIssuedAtUtc { get; set; }
    public DateTime? LastSeenAtUtc { get; set; }
}
