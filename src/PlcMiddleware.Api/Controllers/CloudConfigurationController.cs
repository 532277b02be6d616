/*
 * Immutable records describing a PLC's connection, polling interval and settings text, with the
 * tags it carries.
 */
namespace PlcMiddleware.Api.Controllers;

public sealed record CloudRuntimePlc(
    int Id,
    string Name,
    string PlcBrand,
    string Protocol,
    string IpAddress,
    int Port,
    int PollingMs,
    string SettingsJson,
    List<CloudRuntimeTag> Tags);

/// <summary>
/// Unit, Scale and Offset are nullable, so a tag may omit them.
/// </summary>
public sealed record CloudRuntimeTag(
    int Id,
    string Name,
    string Address,
    string DataType,
    string? Unit,
    double? Scale,
    double? Offset,
    bool IsWritable);
