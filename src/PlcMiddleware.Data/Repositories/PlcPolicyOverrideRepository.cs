/*
 * Stores per-PLC policy overrides, one row per PlcId. Reads are untracked. UpsertAsync finds the
 * row by PlcId and either adds the new entity or copies its changeable fields onto the stored row.
 * Every write is saved at once.
 */
using Microsoft.EntityFrameworkCore;
using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Data.Repositories;

public sealed class PlcPolicyOverrideRepository : IPlcPolicyOverrideRepository
{
    private readonly MiddlewareDbContext _context;

    public PlcPolicyOverrideRepository(MiddlewareDbContext context)
    {
        _context = context;
    }

    public async Task<PlcPolicyOverrideEntity?> GetAsync(string plcId, CancellationToken ct = default)
    {
        // SingleOrDefaultAsync returns null when no override exists and throws if more than one
        // row shares the PlcId.
        return await _context.PlcPolicyOverrides
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.PlcId == plcId, ct);
    }

    public async Task<IReadOnlyList<PlcPolicyOverrideEntity>> ListAsync(CancellationToken ct = default)
    {
        // Sorted by PlcId so listings come back in a stable order.
        return await _context.PlcPolicyOverrides
            .AsNoTracking()
            .OrderBy(x => x.PlcId)
            .ToListAsync(ct);
    }

    public async Task UpsertAsync(PlcPolicyOverrideEntity entity, CancellationToken ct = default)
    {
        // This lookup is tracked, unlike GetAsync, so the field copies below are saved.
        var existing = await _context.PlcPolicyOverrides.SingleOrDefaultAsync(x => x.PlcId == entity.PlcId, ct);
        if (existing == null)
            _context.PlcPolicyOverrides.Add(entity);
        else
        {
            // Only Json, Status, UpdatedBy and UpdatedAtUtc are copied onto the stored row. Other
            // fields of the stored row are left as they are.
            existing.Json = entity.Json;
            existing.Status = entity.Status;
            existing.UpdatedBy = entity.UpdatedBy;
            existing.UpdatedAtUtc = entity.UpdatedAtUtc;
            _context.PlcPolicyOverrides.Update(existing);
        }

        await _context.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(string plcId, CancellationToken ct = default)
    {
        var e = await _context.PlcPolicyOverrides.SingleOrDefaultAsync(x => x.PlcId == plcId, ct);
        // A missing PlcId makes the delete a no-op.
        if (e == null)
            return;
        _context.PlcPolicyOverrides.Remove(e);
        await _context.SaveChangesAsync(ct);
    }
}
