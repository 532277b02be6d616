/*
 * Declares immutable record shapes for gateway PLC configuration: a published payload that nests
 * PLCs and their tags, and a generated runtime snapshot tied to a gateway, company and tenant.
 */
namespace PlcMiddleware.Api.Controllers;

/// <summary>
/// Holds both the new ConfigVersion and an ExpectedConfigVersion, plus a Force flag.
/// </summary>
public sealed record PublishedGatewayConfig(
    string ConfigVersion,
    string ExpectedConfigVersion,
    bool Force,
    List<PublishedPlcConfig> Plcs);

/// <summary>
/// SettingsJson keeps extra settings as one raw JSON string instead of typed fields.
/// </summary>
public sealed record PublishedPlcConfig(
    string Name,
    string PlcBrand,
    string Protocol,
    string IpAddress,
    int Port,
    int PollingMs,
    string SettingsJson,
    List<PublishedTagConfig> Tags
);

/// <summary>
/// Unit, Scale and Offset are nullable, so a tag may leave them unset.
/// </summary>
public sealed record PublishedTagConfig(
    string Name,
    string Address,
    string DataType,
    string? Unit,
    double? Scale,
    double? Offset,
    bool IsWritable,
    int SortOrder
);

public sealed record CloudRuntimeConfig(
    string GatewayId,
    int CompanyId,
    string TenantSlug,
    string ConfigVersion,
    DateTime GeneratedAt,
    List<CloudRuntimePlc> Plcs);
