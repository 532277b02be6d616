/*
 * Contract to queue a PLC's tag values for a remote gateway.
 */
using PlcMiddleware.Core.Models.Telemetry;

namespace PlcMiddleware.Api.Cloud;

public interface IRemoteGatewayTelemetryQueue
{
    void TryQueue(string plcId, IReadOnlyList<TagValue> values);
}
