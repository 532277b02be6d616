/*
 * Sends PLC telemetry to SignalR clients without storing it. Tag values go as one list to the PLC
 * group, then as one message per tag to per-tag groups. Connection changes go to the PLC group
 * with an optional error text. Both public methods catch and log any exception. Calls made through
 * the interface land in the explicit implementations, which forward to the public methods.
 */
using Microsoft.AspNetCore.SignalR;
using PlcMiddleware.Api.Hubs;
using PlcMiddleware.Core.Interfaces.Services;
using PlcMiddleware.Core.Models.Telemetry;

namespace PlcMiddleware.Services.Telemetry;

/// <summary>
/// Callers typed as ITelemetryPublisher reach the explicit methods below, which hand over to the
/// group-based methods that callers typed as this class reach.
/// </summary>
public class TelemetryPublisher : ITelemetryPublisher
{
    private readonly ILogger<TelemetryPublisher> _logger;
    private readonly IHubContext<TelemetryHub, ITelemetryHubClient> _hubContext;

    public TelemetryPublisher(
        ILogger<TelemetryPublisher> logger,
        IHubContext<TelemetryHub, ITelemetryHubClient> hubContext)
    {
        _logger = logger;
        _hubContext = hubContext;
    }

    /// <summary>
    /// There is no null or empty check. An empty list sends an empty list to the PLC group and no
    /// per-tag messages. A null list makes Select throw inside the try, so it is only logged.
    /// </summary>
    public async Task PublishTagValuesAsync(string plcId, IReadOnlyList<TagValue> values, CancellationToken ct = default)
    {
        try
        {
            // Publicar a todos los clientes en el grupo del PLC
            var tagValuesDto = values.Select(v => new TagValueDto
            {
                TagName = v.TagName,
                Value = v.Value,
                Quality = v.Quality.ToString(),
                Timestamp = v.Timestamp
            }).ToList();

            // Group names use the form "plc:{plcId}", for example "plc:line1".
            await _hubContext.Clients.Group($"plc:{plcId}").TagValuesUpdated(plcId, tagValuesDto);
            
            // Publicar también a grupos específicos de tags para suscripciones granulares
            foreach (var tag in values)
            {
                // Each tag also goes to its own group, such as "plc:line1:tag:Speed", so clients
                // subscribed to a single tag receive it.
                await _hubContext.Clients.Group($"plc:{plcId}:tag:{tag.TagName}").TagUpdated(
                    plcId,
                    tag.TagName,
                    tag.Value,
                    tag.Quality.ToString(),
                    tag.Timestamp);
            }

            // This trace is reached only if every send above succeeded.
            _logger.LogTrace("Publicados {Count} valores de telemetría para PLC {PlcId}", values.Count, plcId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error publicando telemetría para PLC {PlcId}", plcId);
        }
    }

    public async Task PublishConnectionStatusAsync(string plcId, bool isConnected, string? error = null, CancellationToken ct = default)
    {
        try
        {
            // The error is forwarded as given and may be null, even when the PLC is disconnected.
            await _hubContext.Clients.Group($"plc:{plcId}").PlcConnectionChanged(plcId, isConnected, error);

            _logger.LogInformation(
                "Estado de conexión publicado para PLC {PlcId}: {Status}",
                plcId,
                isConnected ? "Conectado" : "Desconectado");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error publicando estado de conexión para PLC {PlcId}", plcId);
        }
    }

    Task ITelemetryPublisher.PublishTagValuesAsync(string plcId, IReadOnlyList<TagValue> values, CancellationToken ct)
    {
        // Inside the class the explicit member cannot be named directly, so this call resolves to
        // the public overload rather than recursing.
        return PublishTagValuesAsync(plcId, values, ct);
    }

    Task ITelemetryPublisher.PublishConnectionStatusAsync(string plcId, bool isConnected, CancellationToken ct)
    {
        // The interface signature has no error argument, so clients get a null error here.
        // SignalRTelemetryPublisher sends "Disconnected" in the same case.
        return PublishConnectionStatusAsync(plcId, isConnected, null, ct);
    }
}
