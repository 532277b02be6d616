using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Data.Repositories;

/// <summary>
/// Each command status can be found by correlation ID or by idempotency key, so both lookups must
/// resolve to the same record.
/// </summary>
public interface ICommandStatusRepository
{
    /// <summary>Returns the command status by correlation ID, or null if not found.</summary>
    Task<CommandStatusEntity?> GetByCorrelationIdAsync(string correlationId, CancellationToken ct = default);

    /// <summary>Returns the command status by idempotency key, or null if not found.</summary>
    Task<CommandStatusEntity?> GetByIdempotencyKeyAsync(string idempotencyKey, CancellationToken ct = default);

    /// <summary>Adds or updates a command status record.</summary>
    Task AddOrUpdateAsync(CommandStatusEntity entity, CancellationToken ct = default);

    /// <summary>Returns all pending (Accepted or Executing) command statuses across all PLCs.</summary>
    Task<IReadOnlyList<CommandStatusEntity>> GetPendingAsync(CancellationToken ct = default);

    /// <summary>Returns non-terminal command statuses scoped to a specific PLC.</summary>
    Task<IReadOnlyList<CommandStatusEntity>> GetPendingAsync(string plcId, CancellationToken ct = default);

    /// <summary>Deletes command status records older than a cutoff date.</summary>
    Task DeleteOlderThanAsync(DateTime cutoffUtc, CancellationToken ct = default);
}
