/*
 * Immutable records describing a BACnet discovery run, with its timing, local port, timeout and
 * found devices, and a per-object snapshot of properties plus optional tag and access fields.
 */
namespace PlcMiddleware.Core.Models.Telemetry;

public sealed record BacnetDiscoveryResult(
    DateTime StartedAtUtc,
    DateTime CompletedAtUtc,
    int LocalPort,
    int TimeoutMs,
    IReadOnlyList<BacnetDiscoveredDevice> Devices);

/// <summary>
/// The last seven parameters, from Supported through ControlProfile, default to false or null, so a
/// positional construction can stop after PropertyList.
/// </summary>
public sealed record BacnetDiscoveredObject(
    string ObjectIdentifier,
    string ObjectType,
    uint ObjectInstance,
    string? ObjectName,
    string? Description,
    string? PresentValue,
    string? Units,
    string? MinPresentValue,
    string? MaxPresentValue,
    bool Commandable,
    bool HasPriorityArray,
    bool HasRelinquishDefault,
    IReadOnlyList<string> PropertyList,
    bool Supported = false,
    bool Writable = false,
    string? TagName = null,
    string? Address = null,
    string? DataType = null,
    string? AccessMode = null,
    string? ControlProfile = null);
