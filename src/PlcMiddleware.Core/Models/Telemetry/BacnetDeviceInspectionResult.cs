namespace PlcMiddleware.Core.Models.Telemetry;

/// <summary>
/// ObjectCount includes the device object itself, which ObjectTypes leaves out.
/// </summary>
public sealed record BacnetDeviceInspectionResult(
    string Address,
    uint DeviceInstance,
    DateTime InspectedAtUtc,
    int ObjectCount,
    IReadOnlyList<BacnetObjectTypeSummary> ObjectTypes,
    IReadOnlyList<BacnetObjectDiagnostic> Objects,
    IReadOnlyList<string> Warnings);

public sealed record BacnetObjectTypeSummary(
    string ObjectType,
    int Count);

public sealed record BacnetObjectDiagnostic(
    string ObjectType,
    uint Instance,
    string ObjectIdentifier);
