/*
 * Serves the governance console under api/governance: per-PLC policies, policy templates,
 * integration clients with their REST credentials, and ownership settings. Every action passes its
 * input to the one IGovernanceService and wraps what comes back, so the class-level Engineer
 * policy is the only access rule applied here. Saving a PLC policy and publishing it are separate
 * calls, and only publishing records the caller's name. Single-item lookups that the service
 * answers with null become 404, and deletes answer 204 once the service call returns.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PlcMiddleware.Core.Interfaces.Governance;
using PlcMiddleware.Core.Models.Governance;

namespace PlcMiddleware.Api.Controllers;

/// <summary>
/// Endpoints para la consola de Gobernanza del middleware.
/// Permite gestionar Políticas (Drafts/Publish), Plantillas, Acceso REST y Propiedad OPC UA.
/// </summary>
[ApiController]
[Route("api/governance")]
[Authorize(Policy = "Engineer")]
public sealed class GovernanceController : ControllerBase
{
    /// <summary>
    /// The only dependency; all data rules and storage live behind this service.
    /// </summary>
    private readonly IGovernanceService _svc;

    public GovernanceController(IGovernanceService svc)
    {
        _svc = svc;
    }

    #region Policies

    [HttpGet("plc-policies")]
    public async Task<ActionResult<IReadOnlyList<PlcPolicySummaryDto>>> ListPlcPolicies(CancellationToken ct)
        => Ok(await _svc.ListPlcPoliciesAsync(ct));

    [HttpGet("plc-policies/{plcId}")]
    public async Task<ActionResult<PlcPolicyDto>> GetPlcPolicy([FromRoute] string plcId, CancellationToken ct)
    {
        var dto = await _svc.GetPlcPolicyAsync(plcId, ct);
        // A null result means the service has no policy for that plcId, so it is reported as 404
        // rather than an empty body.
        return dto is null ? NotFound() : Ok(dto);
    }

    [HttpPut("plc-policies/{plcId}")]
    public async Task<ActionResult<PlcPolicyDto>> SavePlcPolicyDraft(
        [FromRoute] string plcId,
        [FromBody] PlcPolicyDto policy,
        CancellationToken ct)
    {
        // The comparison ignores case, so route "plc1" with body "PLC1" keeps the body's "PLC1".
        // Route "plc1" with body "plc2" copies the record with PlcId set to "plc1", so the route
        // always decides which PLC is written.
        if (!string.Equals(plcId, policy.PlcId, StringComparison.OrdinalIgnoreCase))
        {
            // Keep PlcId from route for safety
            policy = policy with { PlcId = plcId };
        }

        var dto = await _svc.UpsertPlcPolicyAsync(policy, ct);
        return Ok(dto);
    }

    [HttpPost("plc-policies/{plcId}/publish")]
    public async Task<ActionResult<PlcPolicyDto>> PublishPlcPolicy(
        [FromRoute] string plcId,
        CancellationToken ct)
    {
        // The caller's name is passed as it is and may be null; unlike the other controllers there
        // is no fallback value here.
        var dto = await _svc.PublishPlcPolicyAsync(plcId, User?.Identity?.Name, ct);
        // A null result means there was nothing for that plcId to publish, and it becomes 404.
        return dto is null ? NotFound() : Ok(dto);
    }

    #endregion

    #region Templates

    [HttpGet("templates")]
    public async Task<ActionResult<IReadOnlyList<PolicyTemplateDto>>> ListTemplates(CancellationToken ct)
        => Ok(await _svc.ListTemplatesAsync(ct));

    [HttpPost("templates")]
    public async Task<ActionResult<PolicyTemplateDto>> UpsertTemplate(
        [FromBody] PolicyTemplateDto template,
        CancellationToken ct)
    {
        var dto = await _svc.UpsertTemplateAsync(template, ct);
        return Ok(dto);
    }

    [HttpDelete("templates/{id}")]
    public async Task<IActionResult> DeleteTemplate([FromRoute] string id, CancellationToken ct)
    {
        await _svc.DeleteTemplateAsync(id, ct);
        // The delete returns 204 without checking whether the template existed; only an exception
        // from the service changes the response.
        return NoContent();
    }

    #endregion

    #region Integration Clients (REST Access)

    [HttpGet("clients")]
    public async Task<ActionResult<IReadOnlyList<IntegrationClientDto>>> ListClients(CancellationToken ct)
        => Ok(await _svc.ListClientsAsync(ct));

    [HttpPost("clients")]
    public async Task<ActionResult<IntegrationClientDto>> UpsertClient(
        [FromBody] IntegrationClientDto client,
        CancellationToken ct)
    {
        var dto = await _svc.UpsertClientAsync(client, ct);
        return Ok(dto);
    }

    [HttpPost("clients/{id}/rest-credential")]
    public async Task<ActionResult<IntegrationClientCredentialDto>> IssueRestCredential(
        [FromRoute] string id,
        CancellationToken ct)
    {
        var dto = await _svc.IssueRestCredentialAsync(id, ct);
        // The credential comes back in the response body; a null from the service, meaning no such
        // client, becomes 404.
        return dto is null ? NotFound() : Ok(dto);
    }

    [HttpDelete("clients/{id}")]
    public async Task<IActionResult> DeleteClient([FromRoute] string id, CancellationToken ct)
    {
        await _svc.DeleteClientAsync(id, ct);
        return NoContent();
    }

    #endregion

    #region Ownership

    [HttpGet("ownership")]
    public async Task<ActionResult<OwnershipSettingsDto>> GetOwnership(CancellationToken ct)
        => Ok(await _svc.GetOwnershipSettingsAsync(ct));

    [HttpPut("ownership")]
    public async Task<ActionResult<OwnershipSettingsDto>> SaveOwnership(
        [FromBody] OwnershipSettingsDto settings,
        CancellationToken ct)
    {
        // The response is whatever the service returns after saving, not the request body echoed
        // back.
        var dto = await _svc.SaveOwnershipSettingsAsync(settings, ct);
        return Ok(dto);
    }

    #endregion
}
