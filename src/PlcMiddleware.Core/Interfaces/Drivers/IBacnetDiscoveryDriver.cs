/*
 * Finds BACnet devices and inspects a single device by its address and device instance; both calls
 * take the local port to use and a timeout in milliseconds.
 */
using PlcMiddleware.Core.Models.Telemetry;

namespace PlcMiddleware.Core.Interfaces.Drivers
{
    public interface IBacnetDiscoveryDriver
    {
        Task<BacnetDiscoveryResult> DiscoverDevicesAsync(
            int localPort,
            int timeoutMs,
            CancellationToken ct);

        Task<BacnetDeviceInspectionResult> InspectDeviceAsync(
            string address,
            uint deviceInstance,
            int localPort,
            int timeoutMs,
            CancellationToken ct);
    }
}
