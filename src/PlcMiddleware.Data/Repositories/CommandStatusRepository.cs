/*
 * Stores command status rows keyed by correlation id and looks them up by correlation id or
 * idempotency key. It also lists pending commands and purges old finished ones. The status values
 * "Accepted" and "Executing" count as pending. Both GetPendingAsync and DeleteOlderThanAsync use
 * them, so a command still pending is never purged. Reads are untracked, so to save a change the
 * caller passes the entity back through AddOrUpdateAsync.
 */
using Microsoft.EntityFrameworkCore;
using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Data.Repositories;

public class CommandStatusRepository : ICommandStatusRepository
{
    private const string StatusAccepted = "Accepted";
    private const string StatusExecuting = "Executing";
    private readonly MiddlewareDbContext _context;

    public CommandStatusRepository(MiddlewareDbContext context)
    {
        _context = context;
    }

    public async Task<CommandStatusEntity?> GetByCorrelationIdAsync(string correlationId, CancellationToken ct = default)
    {
        return await _context.CommandStatus
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.CorrelationId == correlationId, ct);
    }

    public async Task<CommandStatusEntity?> GetByIdempotencyKeyAsync(string idempotencyKey, CancellationToken ct = default)
    {
        return await _context.CommandStatus
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.IdempotencyKey == idempotencyKey, ct);
    }

    public async Task AddOrUpdateAsync(CommandStatusEntity entity, CancellationToken ct = default)
    {
        // FindAsync looks up by primary key, checking entities the context already tracks before
        // querying.
        var existing = await _context.CommandStatus.FindAsync(new object[] { entity.CorrelationId }, ct);
        if (existing == null)
        {
            _context.CommandStatus.Add(entity);
        }
        else
        {
            // SetValues copies the incoming scalar values onto the tracked row, so the caller's
            // object itself is never attached.
            _context.Entry(existing).CurrentValues.SetValues(entity);
        }
        await _context.SaveChangesAsync(ct);
    }

    public Task<IReadOnlyList<CommandStatusEntity>> GetPendingAsync(CancellationToken ct = default)
        => GetPendingAsync(null, ct);

    public async Task<IReadOnlyList<CommandStatusEntity>> GetPendingAsync(string? plcId, CancellationToken ct = default)
    {
        var q = _context.CommandStatus.AsNoTracking()
            .Where(x => x.Status == StatusAccepted || x.Status == StatusExecuting);
        // A null or whitespace plcId returns pending commands for every PLC.
        if (!string.IsNullOrWhiteSpace(plcId))
        {
            q = q.Where(x => x.PlcId == plcId);
        }

        // Oldest first, so the command accepted earliest comes first.
        return await q
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync(ct);
    }

    public async Task DeleteOlderThanAsync(DateTime cutoffUtc, CancellationToken ct = default)
    {
        await _context.CommandStatus
            .Where(x => x.CreatedAtUtc < cutoffUtc && x.Status != StatusAccepted && x.Status != StatusExecuting)
            .ExecuteDeleteAsync(ct);
    }
}
