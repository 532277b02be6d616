/*
 * Manages control leases that give one client at a time control of a PLC tag or group, storing
 * them through the lease repository. Acquire looks up the active lease for the PLC and key. If the
 * same client holds it, the lease is renewed; if another client holds it, the request is refused
 * with a message naming the holder; if there is none, a new lease is stored. Renewal and the lease
 * check use a private lookup that treats a lease as active only while it is not revoked and not
 * yet expired. Every new expiry is the current time plus the configured default lease length.
 */
using Microsoft.Extensions.Options;
using PlcMiddleware.Core.Interfaces.Services;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Models.Ownership;
using PlcMiddleware.Data.Entities;
using PlcMiddleware.Data.Repositories;

namespace PlcMiddleware.Services.Ownership;

/// <summary>
/// One active lease per PLC and tag or group key; the holder acquiring again renews its lease.
/// </summary>
public sealed class OwnershipService : IOwnershipService
{
    private readonly IControlLeaseRepository _leases;
    private readonly IOptionsMonitor<MiddlewareConfig> _config;

    public OwnershipService(IControlLeaseRepository leases, IOptionsMonitor<MiddlewareConfig> config)
    {
        _leases = leases;
        _config = config;
    }

    /// <summary>
    /// The value is read on each call through IOptionsMonitor, so a changed DefaultLeaseMs applies
    /// to the next acquire or renewal; with 30000, a lease acquired or renewed now expires 30 s
    /// later.
    /// </summary>
    private DateTime NextExpiry => DateTime.UtcNow.AddMilliseconds(_config.CurrentValue.SignalR.ControlOwnership.DefaultLeaseMs);

    public async Task<LeaseResult> AcquireAsync(string plcId, string tagOrGroupKey, string clientId, string issuedBy, CancellationToken ct)
    {
        var active = await _leases.GetActiveLeaseAsync(plcId, tagOrGroupKey, ct);
        if (active is not null)
        {
            // Renewal goes by lease id through GetActiveAsync, so if that lookup finds the lease
            // lapsed, the caller gets a failed result instead of a new lease.
            return active.ClientId == clientId
                ? await RenewAsync(active.LeaseId, ct)
                : new LeaseResult(false, null, null, $"Control de {plcId}/{tagOrGroupKey} en manos de {active.ClientId}");
        }

        // The id is a GUID in N format: 32 hex digits without hyphens.
        var lease = new ControlLeaseEntity
        {
            LeaseId = Guid.NewGuid().ToString("N"),
            PlcId = plcId,
            ControlKey = tagOrGroupKey,
            ClientId = clientId,
            IssuedBy = issuedBy,
            AcquiredAtUtc = DateTime.UtcNow,
            ExpiresAtUtc = NextExpiry
        };
        await _leases.AddAsync(lease, ct);
        return new LeaseResult(true, lease.LeaseId, lease.ExpiresAtUtc, null);
    }

    public async Task<LeaseResult> RenewAsync(string leaseId, CancellationToken ct)
    {
        var lease = await GetActiveAsync(leaseId, ct);
        if (lease is null)
        {
            return new LeaseResult(false, leaseId, null, $"Lease {leaseId} no activo");
        }

        lease.ExpiresAtUtc = NextExpiry;
        await _leases.UpdateAsync(lease, ct);
        return new LeaseResult(true, lease.LeaseId, lease.ExpiresAtUtc, null);
    }

    public async Task ReleaseAsync(string leaseId, CancellationToken ct)
    {
        // The lease is looked up by id without the active check, so a revoked or expired lease is
        // still passed to RevokeAsync. The revocation is recorded under the holder's own ClientId,
        // and an unknown id does nothing.
        var lease = await _leases.GetByIdAsync(leaseId, ct);
        if (lease is not null)
        {
            await _leases.RevokeAsync(leaseId, lease.ClientId, ct);
        }
    }

    public async Task<LeaseInfo?> GetCurrentAsync(string plcId, string tagOrGroupKey, CancellationToken ct)
    {
        var lease = await _leases.GetActiveLeaseAsync(plcId, tagOrGroupKey, ct);
        return lease is null ? null : new LeaseInfo(lease.LeaseId, lease.PlcId, lease.ControlKey, lease.ClientId, lease.ExpiresAtUtc);
    }

    public Task RevokeAsync(string leaseId, string revokedBy, CancellationToken ct) =>
        _leases.RevokeAsync(leaseId, revokedBy, ct);

    public async Task<bool> HasLeaseAsync(string leaseId, string clientId, CancellationToken ct) =>
        (await GetActiveAsync(leaseId, ct))?.ClientId == clientId;

    private async Task<ControlLeaseEntity?> GetActiveAsync(string leaseId, CancellationToken ct)
    {
        var lease = await _leases.GetByIdAsync(leaseId, ct);
        // Expiry is strict: a lease whose ExpiresAtUtc equals the current time already counts as
        // inactive.
        return lease is { IsRevoked: false } && lease.ExpiresAtUtc > DateTime.UtcNow ? lease : null;
    }
}
