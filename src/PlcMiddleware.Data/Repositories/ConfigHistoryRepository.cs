/*
 * Keeps a log of applied configurations, ordered by AppliedAtUtc. New entries are appended with
 * AddAsync and saved at once. Entries can be read as the latest one, as a newest-first list, or by
 * id. Results come back tracked by the context.
 */
using Microsoft.EntityFrameworkCore;
using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Data.Repositories;

public class ConfigHistoryRepository : IConfigHistoryRepository
{
    private readonly MiddlewareDbContext _context;

    public ConfigHistoryRepository(MiddlewareDbContext context)
    {
        _context = context;
    }

    public async Task<ConfigHistoryEntity?> GetLatestAsync(CancellationToken ct = default)
    {
        return await _context.ConfigHistory
            .OrderByDescending(x => x.AppliedAtUtc)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<IReadOnlyList<ConfigHistoryEntity>> GetHistoryAsync(int take = 50, CancellationToken ct = default)
    {
        // Returns at most `take` entries (50 by default), newest first.
        return await _context.ConfigHistory
            .OrderByDescending(x => x.AppliedAtUtc)
            .Take(take)
            .ToListAsync(ct);
    }

    public async Task<ConfigHistoryEntity?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        // Returns null when no entry has this id.
        return await _context.ConfigHistory.FindAsync(new object[] { id }, ct);
    }

    public async Task AddAsync(ConfigHistoryEntity entity, CancellationToken ct = default)
    {
        _context.ConfigHistory.Add(entity);
        await _context.SaveChangesAsync(ct);
    }
}
