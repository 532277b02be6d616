/*
 * Declares access to the middleware configuration: the whole config, one PLC by id, or one tag
 * inside a PLC. It also declares reloading from the current source and saving a new config along
 * with the name of whoever saved it.
 */
using PlcMiddleware.Core.Models.Configuration;

namespace PlcMiddleware.Configuration.Services;

public interface IPlcConfigurationManager
{
    Task<MiddlewareConfig> GetConfigurationAsync(CancellationToken ct = default);
    Task<PlcConfiguration?> GetPlcConfigurationAsync(string plcId, CancellationToken ct = default);
    Task<TagConfiguration?> GetTagConfigurationAsync(string plcId, string tagName, CancellationToken ct = default);

    Task ReloadConfigurationAsync(CancellationToken ct = default);
    Task SaveConfigurationAsync(MiddlewareConfig config, string savedBy, CancellationToken ct = default);
}
