/*
 * Immutable records that carry BACnet diagnostic data: per-property read outcomes and
 * priority-array slots are gathered into a per-tag result, alongside a record for devices found
 * during discovery.
 */
using System;
using System.Collections.Generic;

namespace PlcMiddleware.Core.Models.Telemetry;

/// <summary>
/// Value and Values are both optional, and nothing here ties them or Error to Success.
/// </summary>
public sealed record BacnetPropertyDiagnostic(
    string PropertyName,
    bool Success,
    string? Value = null,
    IReadOnlyList<string>? Values = null,
    string? Error = null);

/// <summary>
/// IsNull is separate from Value.
/// </summary>
public sealed record BacnetPrioritySlotDiagnostic(
    int Priority,
    bool IsNull,
    string? Value);

public sealed record BacnetTagDiagnosticsResult(
    string PlcId,
    string TagName,
    string? Address,
    string? ObjectIdentifier,
    DateTime ReadAtUtc,
    IReadOnlyList<BacnetPropertyDiagnostic> Properties,
    IReadOnlyList<BacnetPrioritySlotDiagnostic> PriorityArray,
    string? ActivePriority,
    string? RelinquishDefault,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Only the first five parameters are required; the descriptive strings default to null.
/// </summary>
public sealed record BacnetDiscoveredDevice(
    uint DeviceInstance,
    string Address,
    ushort VendorId,
    uint MaxApdu,
    string? Segmentation,
    string? ObjectName = null,
    string? VendorName = null,
    string? ModelName = null,
    string? FirmwareRevision = null,
    string? Location = null,
    string? Description = null);
