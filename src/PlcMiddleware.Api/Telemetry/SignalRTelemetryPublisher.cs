/*
 * Pushes PLC telemetry to SignalR clients. Each batch of tag values is first recorded in the live
 * snapshot store and offered to the remote gateway queue. The batch is then sent as one list to
 * the PLC's group, and once per tag to per-tag groups. Connection changes go only to the PLC
 * group. Exceptions from publishing are caught and logged rather than passed to the caller.
 */
using Microsoft.AspNetCore.SignalR;
using PlcMiddleware.Api.Cloud;
using PlcMiddleware.Api.Hubs;
using PlcMiddleware.Core.Interfaces.Services;
using PlcMiddleware.Core.Models.Telemetry;

namespace PlcMiddleware.Api.Telemetry;

public sealed class SignalRTelemetryPublisher : ITelemetryPublisher
{
    private readonly IHubContext<TelemetryHub, ITelemetryHubClient> _hub;
    private readonly ILiveTelemetrySnapshotStore _snapshots;
    private readonly IRemoteGatewayTelemetryQueue _remoteTelemetry;
    private readonly ILogger<SignalRTelemetryPublisher> _logger;

    public SignalRTelemetryPublisher(
        IHubContext<TelemetryHub, ITelemetryHubClient> hub,
        ILiveTelemetrySnapshotStore snapshots,
        IRemoteGatewayTelemetryQueue remoteTelemetry,
        ILogger<SignalRTelemetryPublisher> logger)
    {
        _hub = hub;
        _snapshots = snapshots;
        _remoteTelemetry = remoteTelemetry;
        _logger = logger;
    }

    public async Task PublishTagValuesAsync(string plcId, IReadOnlyList<TagValue> values, CancellationToken ct)
    {
        // A cancelled, null or empty batch returns before anything is recorded, so the snapshot
        // stays as it was.
        if (ct.IsCancellationRequested || values is null || values.Count == 0)
        {
            return;
        }

        try
        {
            // Recording comes before any send, so the snapshot and the queue keep the batch even
            // if a later send fails.
            _snapshots.Record(plcId, values);
            _remoteTelemetry.TryQueue(plcId, values);

            var dto = values.Select(v => new TagValueDto
            {
                TagName = v.TagName,
                Value = v.Value,
                Quality = v.Quality.ToString(),
                Timestamp = v.Timestamp
            }).ToList();

            // The group name is "plc:" plus the id, for example "plc:line1" for PLC "line1".
            await _hub.Clients.Group($"plc:{plcId}").TagValuesUpdated(plcId, dto);

            foreach (var tag in values)
            {
                // Cancellation is checked between per-tag sends. Sends already made stand, and the
                // remaining tags are skipped without an exception.
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                // Per-tag group names extend the PLC group, for example "plc:line1:tag:Speed".
                await _hub.Clients.Group($"plc:{plcId}:tag:{tag.TagName}").TagUpdated(
                    plcId,
                    tag.TagName,
                    tag.Value,
                    tag.Quality.ToString(),
                    tag.Timestamp);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Telemetry publish failed for PLC {PlcId}", plcId);
            try
            {
                // The failure is also reported to the PLC group. The empty catch below swallows
                // any failure of this send, so the method still completes.
                await _hub.Clients.Group($"plc:{plcId}").Error($"Telemetry publish failed for PLC {plcId}: {ex.Message}");
            }
            catch
            {
            }
        }
    }

    public async Task PublishConnectionStatusAsync(string plcId, bool isConnected, CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // Clients get "Disconnected" as the error text when the PLC is down, and null when it
            // is connected.
            await _hub.Clients.Group($"plc:{plcId}").PlcConnectionChanged(plcId, isConnected, isConnected ? null : "Disconnected");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Connection status publish failed for PLC {PlcId}", plcId);
        }
    }
}
