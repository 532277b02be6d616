/*
 * Ownership lease settings; DefaultLeaseMs and RenewalMs are milliseconds.
 */
namespace PlcMiddleware.Core.Models.Governance;

public sealed record OwnershipSettingsDto
{
    public bool Enabled { get; init; }
    public int DefaultLeaseMs { get; init; }
    public int RenewalMs { get; init; }
    public bool RequireOwnershipForWrites { get; init; }
}
