/*
 * Callbacks the command hub sends to clients: command completion with optional round-trip time,
 * control acquire and release, and errors.
 */
namespace PlcMiddleware.Api.Hubs;

public interface ICommandHubClient
{
    Task CommandCompleted(string correlationId, string status, long? roundTripMs);

    Task ControlAcquired(string plcId, string controlKey, string acquiredBy);

    Task ControlReleased(string plcId, string controlKey);

    Task Error(string message);
}
