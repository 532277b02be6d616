/*
 * Configuration hub callbacks to clients: reloads, versioned changes, and errors.
 */
namespace PlcMiddleware.Api.Hubs;

public interface IConfigHubClient
{
    Task ConfigurationReloaded(DateTime timestamp);

    Task ConfigurationChanged(string configVersion, string changedBy);

    Task Error(string message);
}
