/*
 * Reads BACnet diagnostics for a single tag on a given PLC, separately from the regular read path.
 */
using PlcMiddleware.Core.Models.Telemetry;

namespace PlcMiddleware.Core.Interfaces.Drivers
{
    public interface IBacnetDiagnosticsDriver
    {
        Task<BacnetTagDiagnosticsResult> ReadDiagnosticsAsync(
            string plcId,
            TagReadRequest tag,
            CancellationToken ct);
    }
}
