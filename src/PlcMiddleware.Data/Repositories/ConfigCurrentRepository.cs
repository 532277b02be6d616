/*
 * Holds the one current configuration as a single row whose Id is always 1. GetAsync reads it,
 * UpsertAsync creates or overwrites it, and DeleteAsync removes it. Writes are saved at once.
 */
using Microsoft.EntityFrameworkCore;
using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Data.Repositories;

public sealed class ConfigCurrentRepository : IConfigCurrentRepository
{
    private readonly MiddlewareDbContext _context;

    public ConfigCurrentRepository(MiddlewareDbContext context)
    {
        _context = context;
    }

    public async Task<ConfigCurrentEntity?> GetAsync(CancellationToken ct = default)
    {
        return await _context.ConfigCurrent
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == 1, ct);
    }

    public async Task UpsertAsync(ConfigCurrentEntity entity, CancellationToken ct = default)
    {
        // Any Id set by the caller is overwritten, so there is only ever one row.
        entity.Id = 1;
        var existing = await _context.ConfigCurrent.SingleOrDefaultAsync(x => x.Id == 1, ct);
        if (existing == null)
            _context.ConfigCurrent.Add(entity);
        else
        {
            // Only these six fields are copied onto the stored row. Any other field keeps its
            // stored value.
            existing.SchemaVersion = entity.SchemaVersion;
            existing.ConfigVersion = entity.ConfigVersion;
            existing.AppliedAtUtc = entity.AppliedAtUtc;
            existing.AppliedBy = entity.AppliedBy;
            existing.ConfigJson = entity.ConfigJson;
            existing.ChangeDescription = entity.ChangeDescription;
            // Update marks every property as modified, so the saved row gets all of its columns
            // written.
            _context.ConfigCurrent.Update(existing);
        }

        await _context.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(CancellationToken ct = default)
    {
        var existing = await _context.ConfigCurrent.SingleOrDefaultAsync(x => x.Id == 1, ct);
        // Deleting when no row exists does nothing and does not throw.
        if (existing == null)
            return;
        _context.ConfigCurrent.Remove(existing);
        await _context.SaveChangesAsync(ct);
    }
}
