/*
 * Policy records for one PLC: the full form with its dictionary of per-tag overrides, and a
 * summary that carries counts only.
 */
namespace PlcMiddleware.Core.Models.Governance;

public sealed record PlcPolicyDto
{
    public string PlcId { get; init; } = string.Empty;
    public PolicyStatus Status { get; init; }
    public Dictionary<string, TagPolicyOverrideDto> TagPolicies { get; init; } = new();
    public DateTime UpdatedAtUtc { get; init; }
    public string? UpdatedBy { get; init; }
}

/// <summary>
/// Carries TagPoliciesCount and OverridesCount in place of the TagPolicies dictionary.
/// </summary>
public sealed record PlcPolicySummaryDto
{
    public string PlcId { get; init; } = string.Empty;
    public PolicyStatus Status { get; init; }
    public int TagPoliciesCount { get; init; }
    public int OverridesCount { get; init; }
    public DateTime UpdatedAtUtc { get; init; }
    public string? UpdatedBy { get; init; }
}
