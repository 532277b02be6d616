/*
 * SignalR hub where authenticated connections subscribe to telemetry groups per PLC or per tag.
 * Each subscribe call first goes through CanReadAsync, which checks the caller's
 * integration-client rights. A refused caller gets an Error message and joins no group. A PLC
 * subscription confirms with Subscribed and then pushes the latest values from the snapshot store,
 * so a new subscriber does not wait for the next update. Unsubscribing runs no check and always
 * sends a confirmation.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using PlcMiddleware.Api.Authentication;
using PlcMiddleware.Api.Telemetry;

namespace PlcMiddleware.Api.Hubs;

/// <summary>
/// Clients join the groups SignalRTelemetryPublisher sends to: "plc:{plcId}" and
/// "plc:{plcId}:tag:{tagName}".
/// </summary>
[Authorize]
public class TelemetryHub : Hub<ITelemetryHubClient>
{
    private readonly ILiveTelemetrySnapshotStore _snapshots;

    public TelemetryHub(ILiveTelemetrySnapshotStore snapshots)
    {
        _snapshots = snapshots;
    }

    public async Task SubscribeToPlc(string plcId)
    {
        if (!await CanReadAsync(plcId))
        {
            return;
        }

        // Joining before reading the snapshot means updates published after this point reach the
        // caller; the snapshot may repeat some of them.
        await Groups.AddToGroupAsync(Context.ConnectionId, $"plc:{plcId}");
        await Clients.Caller.Subscribed(plcId);

        var snapshot = _snapshots.GetValues(plcId);
        // Nothing is sent when the store holds no values for this PLC.
        if (snapshot.Count > 0)
        {
            await Clients.Caller.TagValuesUpdated(plcId, snapshot.Select(v => new TagValueDto
            {
                TagName = v.TagName,
                Value = v.Value,
                Quality = v.Quality.ToString(),
                Timestamp = v.Timestamp
            }).ToList());
        }
    }

    /// <summary>
    /// Leaving a group needs no read right.
    /// </summary>
    public async Task UnsubscribeFromPlc(string plcId)
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, $"plc:{plcId}");
        await Clients.Caller.Unsubscribed(plcId);
    }

    public async Task SubscribeToTag(string plcId, string tagName)
    {
        if (!await CanReadAsync(plcId))
        {
            return;
        }

        // Unlike SubscribeToPlc, this sends no snapshot.
        await Groups.AddToGroupAsync(Context.ConnectionId, $"plc:{plcId}:tag:{tagName}");
        await Clients.Caller.SubscribedToTag(plcId, tagName);
    }

    public async Task UnsubscribeFromTag(string plcId, string tagName)
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, $"plc:{plcId}:tag:{tagName}");
        await Clients.Caller.UnsubscribedFromTag(plcId, tagName);
    }

    private async Task<bool> CanReadAsync(string plcId)
    {
        var user = Context.User;
        // Both the read right and access to this particular PLC are required.
        if (user is not null && user.CanIntegrationClientRead() && user.CanIntegrationClientAccessPlc(plcId))
        {
            return true;
        }

        // The error goes only to the caller, and the connection stays open.
        await Clients.Caller.Error($"Integration client is not allowed to read PLC {plcId}.");
        return false;
    }
}
