/*
 * Callbacks the telemetry hub sends to clients: batched or single tag values, PLC connection
 * state, errors, info, and confirmations of PLC or tag subscriptions.
 */
namespace PlcMiddleware.Api.Hubs;

public interface ITelemetryHubClient
{
    Task TagValuesUpdated(string plcId, List<TagValueDto> values);

    Task PlcConnectionChanged(string plcId, bool isConnected, string? error);

    Task TagUpdated(string plcId, string tagName, object? value, string quality, DateTime timestamp);

    Task Error(string message);

    Task Info(string message);

    Task Subscribed(string plcId);

    Task Unsubscribed(string plcId);

    Task SubscribedToTag(string plcId, string tagName);

    Task UnsubscribedFromTag(string plcId, string tagName);

    /// <summary>
    /// An untyped send that takes a method name and a cancellation token.
    /// </summary>
    Task SendAsync(string method, string plcId, object values, CancellationToken ct);
}
