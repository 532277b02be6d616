/*
 * Writes audit entries and reads them back with optional filters, newest first, so callers can
 * page through them. QueryAsync and CountAsync apply the same filter chain, so a count run with
 * the same arguments gives the total behind the paged results. AddAsync saves each entry at once.
 * DeleteOlderThanAsync removes old entries in the database without loading them.
 */
using Microsoft.EntityFrameworkCore;
using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Data.Repositories;

public class AuditLogRepository : IAuditLogRepository
{
    private readonly MiddlewareDbContext _context;

    public AuditLogRepository(MiddlewareDbContext context)
    {
        _context = context;
    }

    public async Task AddAsync(AuditLogEntity entity, CancellationToken ct = default)
    {
        // Each add is saved on its own, so an entry is stored even if the caller never saves the
        // context.
        _context.AuditLog.Add(entity);
        await _context.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<AuditLogEntity>> QueryAsync(
        string? plcId = null,
        string? tagName = null,
        string? issuedBy = null,
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        string? status = null,
        int skip = 0,
        int take = 100,
        CancellationToken ct = default)
    {
        var query = _context.AuditLog.AsQueryable();

        // A null or empty string skips that filter, so calling with no arguments matches every
        // entry.
        if (!string.IsNullOrEmpty(plcId))
            query = query.Where(x => x.PlcId == plcId);

        if (!string.IsNullOrEmpty(tagName))
            query = query.Where(x => x.TagName == tagName);

        if (!string.IsNullOrEmpty(issuedBy))
            query = query.Where(x => x.IssuedBy == issuedBy);

        // Both time bounds are inclusive: an entry stamped exactly at fromUtc or toUtc is
        // returned.
        if (fromUtc.HasValue)
            query = query.Where(x => x.TimestampUtc >= fromUtc.Value);

        if (toUtc.HasValue)
            query = query.Where(x => x.TimestampUtc <= toUtc.Value);

        if (!string.IsNullOrEmpty(status))
            query = query.Where(x => x.Status == status);

        // Paging runs after the newest-first sort. For example, skip 100 and take 100 return the
        // 101st to 200th newest matching entries.
        return await query
            .OrderByDescending(x => x.TimestampUtc)
            .Skip(skip)
            .Take(take)
            .ToListAsync(ct);
    }

    public async Task<long> CountAsync(
        string? plcId = null,
        string? tagName = null,
        string? issuedBy = null,
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        string? status = null,
        CancellationToken ct = default)
    {
        // Keep these filters in step with QueryAsync, or counts and pages will disagree.
        var query = _context.AuditLog.AsQueryable();

        if (!string.IsNullOrEmpty(plcId))
            query = query.Where(x => x.PlcId == plcId);

        if (!string.IsNullOrEmpty(tagName))
            query = query.Where(x => x.TagName == tagName);

        if (!string.IsNullOrEmpty(issuedBy))
            query = query.Where(x => x.IssuedBy == issuedBy);

        if (fromUtc.HasValue)
            query = query.Where(x => x.TimestampUtc >= fromUtc.Value);

        if (toUtc.HasValue)
            query = query.Where(x => x.TimestampUtc <= toUtc.Value);

        if (!string.IsNullOrEmpty(status))
            query = query.Where(x => x.Status == status);

        return await query.CountAsync(ct);
    }

    public async Task DeleteOlderThanAsync(DateTime cutoffUtc, CancellationToken ct = default)
    {
        // ExecuteDeleteAsync runs one set-based delete without calling SaveChanges. Entries
        // stamped exactly at cutoffUtc are kept.
        await _context.AuditLog
            .Where(x => x.TimestampUtc < cutoffUtc)
            .ExecuteDeleteAsync(ct);
    }
}
