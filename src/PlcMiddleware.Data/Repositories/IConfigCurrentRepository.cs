/*
 * Reads, upserts or deletes the current configuration record; the methods take no key, so they act
 * on that one record as a whole.
 */
using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Data.Repositories;

public interface IConfigCurrentRepository
{
    Task<ConfigCurrentEntity?> GetAsync(CancellationToken ct = default);
    Task UpsertAsync(ConfigCurrentEntity entity, CancellationToken ct = default);
    Task DeleteAsync(CancellationToken ct = default);
}
