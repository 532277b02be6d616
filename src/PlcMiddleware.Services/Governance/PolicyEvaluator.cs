/*
 * Decides whether a write to one tag through a given ingress is allowed. Checks run in a fixed
 * order: first the required arguments, then the tag's base configuration (it must exist, not be
 * ReadOnly, and list the ingress), then the PLC's governance policy. Denials from the base checks
 * report both flags as false. Governance applies only when a policy exists, is Published and holds
 * an entry for the tag. In that case it can only narrow the base result, and it can add the
 * confirmation and ownership requirements.
 */
using PlcMiddleware.Configuration.Services;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Interfaces.Governance;
using PlcMiddleware.Core.Models.Governance;

namespace PlcMiddleware.Services.Governance;

public sealed class PolicyEvaluator : IPolicyEvaluator
{
    private readonly IPlcConfigurationManager _configManager;
    private readonly IGovernanceService _governanceService;

    public PolicyEvaluator(IPlcConfigurationManager configManager, IGovernanceService governanceService)
    {
        _configManager = configManager;
        _governanceService = governanceService;
    }

    public async Task<PolicyDecision> CanWriteAsync(string plcId, string tagName, IngressMode ingress, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(plcId))
        {
            return new PolicyDecision(false, "plcId is required", false, false);
        }

        if (string.IsNullOrWhiteSpace(tagName))
        {
            return new PolicyDecision(false, "tagName is required", false, false);
        }

        var tag = await _configManager.GetTagConfigurationAsync(plcId, tagName, ct);
        if (tag is null)
        {
            return new PolicyDecision(false, $"Unknown tag '{tagName}' for PLC '{plcId}'", false, false);
        }

        if (tag.AccessMode == AccessMode.ReadOnly)
        {
            return new PolicyDecision(false, "Tag is ReadOnly", false, false);
        }

        // A null write policy, a null ingress list or an empty one all deny every ingress here.
        if (tag.WritePolicy?.AllowedIngress is null || !tag.WritePolicy.AllowedIngress.Contains(ingress))
        {
            return new PolicyDecision(false, $"Ingress '{ingress}' is not allowed by base configuration", false, false);
        }

        var policy = await _governanceService.GetPlcPolicyAsync(plcId, ct);
        if (policy is null)
        {
            return new PolicyDecision(true);
        }

        // Any status other than Published is ignored, so the base configuration alone decides.
        if (policy.Status != PolicyStatus.Published)
        {
            return new PolicyDecision(true);
        }

        if (!policy.TagPolicies.TryGetValue(tagName, out var tagOverride) || tagOverride is null)
        {
            return new PolicyDecision(true);
        }

        // The base ReadOnly check already ran, so a ReadWrite override cannot lift it. Any other
        // mode maps to WriteOnly and does not block.
        if (tagOverride.AccessMode.HasValue && MapAccessMode(tagOverride.AccessMode.Value) == AccessMode.ReadOnly)
        {
            return new PolicyDecision(false, "Write denied by governance: tag set to ReadOnly");
        }

        if (tagOverride.WritePolicy is not null)
        {
            var allowedIngress = tagOverride.WritePolicy.AllowedIngress;
            // Unlike the base configuration, an empty override list means no restriction rather
            // than denying everything.
            if (allowedIngress is not null && allowedIngress.Count > 0)
            {
                // Sources are mapped first, so an allowed LocalUi entry permits Rest writes.
                var overrideSet = allowedIngress.Select(MapIngress).ToHashSet();
                if (!overrideSet.Contains(ingress))
                {
                    return new PolicyDecision(false, "Write denied by governance: ingress not allowed");
                }
            }

            // Pins one ingress and is checked after the allowed set, so a write must pass both.
            var selectedIngress = tagOverride.WritePolicy.SelectedIngress;
            if (selectedIngress is not null && MapIngress(selectedIngress.Value) != ingress)
            {
                return new PolicyDecision(false, "Write denied by governance: selected ingress mismatch");
            }
        }

        // Each flag is true only when set explicitly. A null override write policy gives false for
        // both.
        return new PolicyDecision(
            true,
            null,
            tagOverride.WritePolicy?.RequireConfirmation == true,
            tagOverride.WritePolicy?.OwnershipRequired == true);
    }

    /// <summary>
    /// LocalUi has no mode of its own and maps to Rest, the API the local UI calls.
    /// </summary>
    private static IngressMode MapIngress(IngressSource src) =>
        src switch
        {
            IngressSource.SignalR => IngressMode.SignalR,
            IngressSource.RemotePortal => IngressMode.RemotePortal,
            _ => IngressMode.Rest
        };

    /// <summary>
    /// Any governance mode other than ReadOnly or ReadWrite becomes WriteOnly, which never denies a
    /// write.
    /// </summary>
    private static AccessMode MapAccessMode(GovernanceAccessMode mode) =>
        mode switch
        {
            GovernanceAccessMode.ReadOnly => AccessMode.ReadOnly,
            GovernanceAccessMode.ReadWrite => AccessMode.ReadWrite,
            _ => AccessMode.WriteOnly
        };
}
