/*
 * Stores idempotency keys that carry an expiry time. Each key is fetched by primary key and added
 * with an immediate save. DeleteExpiredAsync purges expired keys in bulk.
 */
using Microsoft.EntityFrameworkCore;
using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Data.Repositories;

public class IdempotencyRepository : IIdempotencyRepository
{
    private readonly MiddlewareDbContext _context;

    public IdempotencyRepository(MiddlewareDbContext context)
    {
        _context = context;
    }

    public async Task<IdempotencyKeyEntity?> GetAsync(string key, CancellationToken ct = default)
    {
        return await _context.IdempotencyKeys.FindAsync(new object[] { key }, ct);
    }

    public async Task AddAsync(IdempotencyKeyEntity entity, CancellationToken ct = default)
    {
        _context.IdempotencyKeys.Add(entity);
        await _context.SaveChangesAsync(ct);
    }

    public async Task DeleteExpiredAsync(CancellationToken ct = default)
    {
        // Only keys whose expiry is strictly before now are deleted. They are removed by a single
        // database delete, without being loaded.
        var now = DateTime.UtcNow;
        await _context.IdempotencyKeys
            .Where(x => x.ExpiresAtUtc < now)
            .ExecuteDeleteAsync(ct);
    }
}
