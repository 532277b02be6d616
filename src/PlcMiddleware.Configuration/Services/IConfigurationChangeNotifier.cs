/*
 * Declares a contract for signalling configuration changes and awaiting the next signal.
 */
using Microsoft.Extensions.Logging;

namespace PlcMiddleware.Configuration.Services;

public interface IConfigurationChangeNotifier
{
    Task NotifyChangedAsync(CancellationToken ct = default);
    Task WaitForChangeAsync(CancellationToken ct = default);
}
