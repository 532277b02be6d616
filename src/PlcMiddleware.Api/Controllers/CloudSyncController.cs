/*
 * Positional records that only carry data and hold no logic: results of a configuration sync, a
 * publish and a status check, a heartbeat report, and a one-flag publish request. Being records,
 * they compare by value.
 */
namespace PlcMiddleware.Api.Controllers;

public sealed record CloudConfigSyncResponse(
    bool Synced,
    string GatewayId,
    string ConfigVersion,
    int PlcCount,
    int TagCount,
    DateTime SyncedAtUtc);

/// <summary>
/// Same shape as the sync response, differing only in the flag and timestamp names.
/// </summary>
public sealed record CloudConfigPublishResponse(
    bool Published,
    string GatewayId,
    string ConfigVersion,
    int PlcCount,
    int TagCount,
    DateTime PublishedAtUtc);

/// <summary>
/// PortalGeneratedAt is nullable, so a status can be reported without any portal generation time.
/// </summary>
public sealed record CloudConfigStatusResponse(
    bool IsActivated,
    string GatewayId,
    string LocalConfigVersion,
    string PortalConfigVersion,
    int PortalPlcCount,
    int PortalTagCount,
    DateTime? PortalGeneratedAt,
    string Status,
    string Message);

public sealed record CloudConfigPublishRequest(bool Force);

public sealed record CloudGatewayHeartbeatResponse(
    string GatewayId,
    string Status,
    DateTime LastHeartbeatAt,
    string RuntimeVersion,
    string LocalConfigVersion,
    int PlcCount,
    int TagCount);
