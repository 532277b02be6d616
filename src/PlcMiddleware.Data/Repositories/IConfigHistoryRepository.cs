/*
 * Appends configuration history entries and reads them back as the latest one, as a list of up to
 * take entries, or by integer id.
 */
using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Data.Repositories;

public interface IConfigHistoryRepository
{
    Task<ConfigHistoryEntity?> GetLatestAsync(CancellationToken ct = default);
    /// <summary>
    /// When the caller omits take, it defaults to 50.
    /// </summary>
    Task<IReadOnlyList<ConfigHistoryEntity>> GetHistoryAsync(int take = 50, CancellationToken ct = default);
    Task<ConfigHistoryEntity?> GetByIdAsync(int id, CancellationToken ct = default);
    Task AddAsync(ConfigHistoryEntity entity, CancellationToken ct = default);
}
