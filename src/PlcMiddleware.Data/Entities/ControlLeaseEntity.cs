namespace PlcMiddleware.Data.Entities;

/// <summary>
/// Keyed by LeaseId. ClientId is the lease owner compared by ownership checks; IssuedBy is the
/// user who acquired it.
/// </summary>
public class ControlLeaseEntity
{
    public string LeaseId { get; set; } = string.Empty;
    public string PlcId { get; set; } = string.Empty;
    public string ControlKey { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string IssuedBy { get; set; } = string.Empty;
    public DateTime AcquiredAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public bool IsRevoked { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public string? RevokedBy { get; set; }
}
