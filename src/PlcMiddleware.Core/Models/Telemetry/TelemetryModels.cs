/*
 * Records passed to and from the drivers: tag values with quality and timestamp, read and write
 * requests, read and write results, and per-PLC connection status.
 */
using PlcMiddleware.Core.Enums;

namespace PlcMiddleware.Core.Models.Telemetry;

public sealed record TagValue(
    string TagName,
    object Value,
    Quality Quality,
    DateTime Timestamp);

public sealed record TagReadRequest(
    string TagName,
    string Address,
    DataType DataType);

/// <summary>
/// BacnetPriority is optional and stays null unless the caller passes one.
/// </summary>
public sealed record TagWriteRequest(
    string TagName,
    string Address,
    DataType DataType,
    object Value,
    int? BacnetPriority = null);

public sealed record TagReadResult(
    string PlcId,
    IReadOnlyList<TagValue> Values,
    DateTime ReadTimestamp,
    bool Success,
    string? ErrorMessage = null);

public sealed record DriverWriteResult(
    bool Success,
    string? FailureCode,
    string? FailureReason,
    DateTime WriteTimestamp);

public sealed record ConnectionStatus(
    string PlcId,
    bool IsConnected,
    DateTime LastConnectedUtc,
    DateTime? LastDisconnectedUtc,
    string? LastError);
