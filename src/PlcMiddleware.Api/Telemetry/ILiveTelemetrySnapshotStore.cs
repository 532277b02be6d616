/*
 * Contract that records tag values per PLC id and returns them by id.
 */
using PlcMiddleware.Core.Models.Telemetry;

namespace PlcMiddleware.Api.Telemetry;

public interface ILiveTelemetrySnapshotStore
{
    void Record(string plcId, IReadOnlyList<TagValue> values);

    IReadOnlyList<TagValue> GetValues(string plcId);
}
