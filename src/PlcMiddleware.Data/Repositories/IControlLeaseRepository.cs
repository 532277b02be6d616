using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Data.Repositories;

/// <summary>
/// Leases are keyed by PLC and control key; GetActiveLeaseAsync returns at most one, so one active
/// lease per pair is expected.
/// </summary>
public interface IControlLeaseRepository
{
    /// <summary>Returns the lease by ID, or null if not found.</summary>
    Task<ControlLeaseEntity?> GetByIdAsync(string leaseId, CancellationToken ct = default);

    /// <summary>Returns the active (non-revoked, non-expired) lease for a PLC tag, or null.</summary>
    Task<ControlLeaseEntity?> GetActiveLeaseAsync(string plcId, string controlKey, CancellationToken ct = default);

    /// <summary>Returns all active leases.</summary>
    Task<IReadOnlyList<ControlLeaseEntity>> GetAllActiveAsync(CancellationToken ct = default);

    /// <summary>Adds a new lease record.</summary>
    Task AddAsync(ControlLeaseEntity entity, CancellationToken ct = default);

    /// <summary>Updates an existing lease record.</summary>
    Task UpdateAsync(ControlLeaseEntity entity, CancellationToken ct = default);

    /// <summary>Marks a lease as revoked.</summary>
    Task RevokeAsync(string leaseId, string revokedBy, CancellationToken ct = default);

    /// <summary>Deletes all expired lease records.</summary>
    Task DeleteExpiredAsync(CancellationToken ct = default);
}
