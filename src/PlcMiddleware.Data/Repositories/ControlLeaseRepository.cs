/*
 * Manages control leases per PLC and control key. A lease counts as active when it is not revoked
 * and its expiry is later than the current UTC time. Revoking sets flags on the stored lease
 * rather than deleting it. DeleteExpiredAsync later removes old leases in bulk.
 */
using Microsoft.EntityFrameworkCore;
using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Data.Repositories;

public class ControlLeaseRepository : IControlLeaseRepository
{
    private readonly MiddlewareDbContext _context;

    public ControlLeaseRepository(MiddlewareDbContext context)
    {
        _context = context;
    }

    public async Task<ControlLeaseEntity?> GetByIdAsync(string leaseId, CancellationToken ct = default)
    {
        return await _context.ControlLeases.FindAsync(new object[] { leaseId }, ct);
    }

    public async Task<ControlLeaseEntity?> GetActiveLeaseAsync(string plcId, string controlKey, CancellationToken ct = default)
    {
        // The current time is read once and used inside the query. Leases expiring exactly now
        // count as inactive.
        var now = DateTime.UtcNow;
        // If several leases are active for the same key, the most recently acquired one wins.
        return await _context.ControlLeases
            .Where(x => x.PlcId == plcId && x.ControlKey == controlKey && !x.IsRevoked && x.ExpiresAtUtc > now)
            .OrderByDescending(x => x.AcquiredAtUtc)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<IReadOnlyList<ControlLeaseEntity>> GetAllActiveAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        return await _context.ControlLeases
            .Where(x => !x.IsRevoked && x.ExpiresAtUtc > now)
            .ToListAsync(ct);
    }

    public async Task AddAsync(ControlLeaseEntity entity, CancellationToken ct = default)
    {
        _context.ControlLeases.Add(entity);
        await _context.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(ControlLeaseEntity entity, CancellationToken ct = default)
    {
        _context.ControlLeases.Update(entity);
        await _context.SaveChangesAsync(ct);
    }

    public async Task RevokeAsync(string leaseId, string revokedBy, CancellationToken ct = default)
    {
        // GetByIdAsync returns an entity tracked by this context, so the changes below are saved
        // through UpdateAsync. An unknown leaseId is ignored without an error.
        var lease = await GetByIdAsync(leaseId, ct);
        if (lease != null)
        {
            lease.IsRevoked = true;
            lease.RevokedAtUtc = DateTime.UtcNow;
            lease.RevokedBy = revokedBy;
            await UpdateAsync(lease, ct);
        }
    }

    public async Task DeleteExpiredAsync(CancellationToken ct = default)
    {
        // Removes leases whose expiry is more than seven days past, whether revoked or not.
        // Revoked leases that have not yet expired are kept.
        var cutoff = DateTime.UtcNow.AddDays(-7); // Keep for 7 days for audit
        await _context.ControlLeases
            .Where(x => x.ExpiresAtUtc < cutoff)
            .ExecuteDeleteAsync(ct);
    }
}
