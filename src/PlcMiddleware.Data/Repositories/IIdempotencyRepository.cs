using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Data.Repositories;

/// <summary>
/// Adds only, with no update; entries are removed by DeleteExpiredAsync.
/// </summary>
public interface IIdempotencyRepository
{
    /// <summary>Returns the idempotency entry for the given key, or null if not found.</summary>
    Task<IdempotencyKeyEntity?> GetAsync(string key, CancellationToken ct = default);

    /// <summary>Adds a new idempotency entry.</summary>
    Task AddAsync(IdempotencyKeyEntity entity, CancellationToken ct = default);

    /// <summary>Deletes all expired idempotency entries.</summary>
    Task DeleteExpiredAsync(CancellationToken ct = default);
}
