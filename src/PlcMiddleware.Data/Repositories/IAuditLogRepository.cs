using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Data.Repositories;

/// <summary>
/// QueryAsync and CountAsync take the same filters, so a page from skip and take can be matched
/// against the total count, e.g. skip 100, take 100 shows 101 to 200.
/// </summary>
public interface IAuditLogRepository
{
    /// <summary>Appends a new audit log entry.</summary>
    Task AddAsync(AuditLogEntity entity, CancellationToken ct = default);

    /// <summary>Queries audit log entries with optional filters.</summary>
    Task<IReadOnlyList<AuditLogEntity>> QueryAsync(
        string? plcId = null,
        string? tagName = null,
        string? issuedBy = null,
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        string? status = null,
        int skip = 0,
        int take = 100,
        CancellationToken ct = default);

    /// <summary>Counts total matching audit log entries.</summary>
    Task<long> CountAsync(
        string? plcId = null,
        string? tagName = null,
        string? issuedBy = null,
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        string? status = null,
        CancellationToken ct = default);

    /// <summary>Deletes audit log entries older than a cutoff date.</summary>
    Task DeleteOlderThanAsync(DateTime cutoffUtc, CancellationToken ct = default);
}
