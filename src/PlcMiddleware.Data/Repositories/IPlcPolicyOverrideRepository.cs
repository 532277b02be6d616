/*
 * Stores policy override entries keyed by PLC id, with a lookup, a full list, an upsert and a
 * delete, each taking that id or entity.
 */
using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Data.Repositories;

/// <summary>CRUD for <c>plc_policy_overrides</c>.</summary>
public interface IPlcPolicyOverrideRepository
{
    /// <summary>
    /// The nullable return lets callers tell a PLC with no override from one that has an override.
    /// </summary>
    Task<PlcPolicyOverrideEntity?> GetAsync(string plcId, CancellationToken ct = default);
    Task<IReadOnlyList<PlcPolicyOverrideEntity>> ListAsync(CancellationToken ct = default);
    Task UpsertAsync(PlcPolicyOverrideEntity entity, CancellationToken ct = default);
    Task DeleteAsync(string plcId, CancellationToken ct = default);
}
