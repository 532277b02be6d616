/*
 * Pushes telemetry out per PLC, both as batches of tag values and as changes in connection state.
 */
using PlcMiddleware.Core.Models.Telemetry;

namespace PlcMiddleware.Core.Interfaces.Services
{
    public interface ITelemetryPublisher
    {
        Task PublishTagValuesAsync(string plcId, IReadOnlyList<TagValue> values, CancellationToken ct);
        Task PublishConnectionStatusAsync(string plcId, bool isConnected, CancellationToken ct);
    }
}
