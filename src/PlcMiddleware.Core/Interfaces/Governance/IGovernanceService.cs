/*
 * Manages governance data in four groups: per-PLC write policies, reusable policy templates,
 * integration clients and global ownership settings. Policies are keyed by PLC id and listed as
 * summaries, while templates and clients are keyed by their own ids.
 */
using PlcMiddleware.Core.Models.Governance;

namespace PlcMiddleware.Core.Interfaces.Governance;

public interface IGovernanceService
{
    Task<IReadOnlyList<PlcPolicySummaryDto>> ListPlcPoliciesAsync(CancellationToken ct = default);
    Task<PlcPolicyDto> GetPlcPolicyAsync(string plcId, CancellationToken ct = default);
    Task<PlcPolicyDto> UpsertPlcPolicyAsync(PlcPolicyDto policy, CancellationToken ct = default);
    /// <summary>
    /// Publishing records who published the policy and may yield null, so callers must handle a
    /// missing result.
    /// </summary>
    Task<PlcPolicyDto?> PublishPlcPolicyAsync(string plcId, string publishedBy, CancellationToken ct = default);
    Task DeletePlcPolicyAsync(string plcId, CancellationToken ct = default);

    Task<IReadOnlyList<PolicyTemplateDto>> ListTemplatesAsync(CancellationToken ct = default);
    Task<PolicyTemplateDto> UpsertTemplateAsync(PolicyTemplateDto template, CancellationToken ct = default);
    Task DeleteTemplateAsync(string templateId, CancellationToken ct = default);

    Task<IReadOnlyList<IntegrationClientDto>> ListClientsAsync(CancellationToken ct = default);
    Task<IntegrationClientDto> UpsertClientAsync(IntegrationClientDto client, CancellationToken ct = default);
    /// <summary>
    /// Returns a credential DTO for REST access, which is separate from the client record upserted
    /// above.
    /// </summary>
    Task<IntegrationClientCredentialDto> IssueRestCredentialAsync(string clientId, CancellationToken ct = default);
    Task DeleteClientAsync(string clientId, CancellationToken ct = default);

    Task<OwnershipSettingsDto> GetOwnershipSettingsAsync(CancellationToken ct = default);
    Task<OwnershipSettingsDto> SaveOwnershipSettingsAsync(
        OwnershipSettingsDto settings,
        CancellationToken ct = default);
}
