
/*
 * Records that describe a governance policy template: the template carries its identity, scope and
 * update time, and nests a tag-policy override made of nullable write-policy and permission parts.
 * Their members can all be set only in an object initializer.
 */
namespace PlcMiddleware.Core.Models.Governance;

/// <summary>DTO for governance module policy templates.</summary>
public sealed record PolicyTemplateDto
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    /// <summary>
    /// Scope takes the value "TagPolicy" whenever an initializer leaves it unset.
    /// </summary>
    public string Scope { get; init; } = "TagPolicy";
    public string? RiskClass { get; init; }
    /// <summary>
    /// TagPolicy defaults to a new empty override instead of null.
    /// </summary>
    public TagPolicyOverrideDto TagPolicy { get; init; } = new();
    /// <summary>
    /// Each new instance gets the current UTC time unless an initializer supplies one.
    /// </summary>
    public DateTime UpdatedAtUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>Overrides for TagPolicy.</summary>
public sealed record TagPolicyOverrideDto
{
    public GovernanceAccessMode? AccessMode { get; init; }
    public WritePolicyOverrideDto? WritePolicy { get; init; }
    public TagPermissionsOverrideDto? Permissions { get; init; }
    public string? Note { get; init; }
}

/// <summary>Overrides for WritePolicy.</summary>
public sealed record WritePolicyOverrideDto
{
    public List<IngressSource>? AllowedIngress { get; init; }
    public IngressSource? SelectedIngress { get; init; }
    public bool? RequireConfirmation { get; init; }
    public bool? OwnershipRequired { get; init; }
    public int? MaxUpdateRateHz { get; init; }
    public int? TtlMs { get; init; }
}

/// <summary>Overrides for TagPermissions.</summary>
public sealed record TagPermissionsOverrideDto
{
    public List<string>? AllowedRoles { get; init; }
}
