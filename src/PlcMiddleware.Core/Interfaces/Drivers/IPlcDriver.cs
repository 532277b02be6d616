/*
 * Abstracts one controller protocol, which the driver reports through PlcType; ConnectAsync takes
 * the full PLC configuration, while reads, writes, disconnects and status checks name the PLC only
 * by its plcId.
 */
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Models.Telemetry;

namespace PlcMiddleware.Core.Interfaces.Drivers
{
    public interface IPlcDriver
    {
        PlcType PlcType { get; }
        Task ConnectAsync(PlcConfiguration plc, CancellationToken ct);
        Task DisconnectAsync(string plcId, CancellationToken ct);
        Task<TagReadResult> ReadAsync(string plcId, IReadOnlyList<TagReadRequest> tags, CancellationToken ct);
        Task<DriverWriteResult> WriteAsync(string plcId, TagWriteRequest request, CancellationToken ct);
        bool IsConnected(string plcId);
        Task<ConnectionStatus> GetConnectionStatusAsync(string plcId, CancellationToken ct);
    }
}
