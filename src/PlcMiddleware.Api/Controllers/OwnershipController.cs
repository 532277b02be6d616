/*
 * Handles write-ownership leases on tags for Operator callers: acquire, renew and release. Acquire
 * first checks two permissions from the caller's claims, then asks IOwnershipService for a lease
 * tagged with the caller's client identity. Renew and release only go ahead if the service
 * confirms that the lease belongs to that same identity. The identity is the integration-client
 * claim, then the remote IP, then "Unknown". Failed acquire and renew results become 409 with the
 * same LeaseResponse shape as success.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PlcMiddleware.Api.Authentication;
using PlcMiddleware.Api.DTOs.Responses;
using PlcMiddleware.Core.Interfaces.Services;

namespace PlcMiddleware.Api.Controllers;

/// <summary>
/// Controller for managing write ownership on OPC UA tags
/// </summary>
[ApiController]
[Route("api/ownership")]
[Authorize(Policy = "Operator")]
public sealed class OwnershipController : ControllerBase
{
    private readonly IOwnershipService _ownershipService;

    public OwnershipController(IOwnershipService ownershipService)
    {
        _ownershipService = ownershipService;
    }

    /// <summary>
    /// Acquire lease on a OPC UA tag
    /// </summary>
    /// <param name="plcId">PLC identifier (qualified name when applicable)</param>
    /// <param name="tagName">Tag name (fully qualified NodeId when applicable)</param>
    [HttpPost("{plcId}/{tagName}/acquire")]
    public async Task<ActionResult<LeaseResponse>> Acquire(
        [FromRoute] string plcId,
        [FromRoute] string tagName,
        CancellationToken ct)
    {
        // The general write permission is checked before per-PLC access. Failing either returns
        // 403 before the service is called.
        if (!User.CanIntegrationClientWrite())
        {
            return Forbid();
        }

        if (!User.CanIntegrationClientAccessPlc(plcId))
        {
            return Forbid();
        }

        // The client id stored with the lease is what renew and release later compare against, so
        // a caller must resolve to the same id on later requests.
        var result = await _ownershipService.AcquireAsync(
            plcId,
            tagName,
            GetRestClientId(),
            User.Identity?.Name ?? "Unknown",
            ct);
        
        if (!result.Success)
        {
            // A 409 still carries the service's failure reason in ErrorMessage.
            return Conflict(ToLeaseResponse(result));
        }
        
        return Ok(ToLeaseResponse(result));
    }

    /// <summary>
    /// Renew an existing lease
    /// </summary>
    [HttpPost("{leaseId}/renew")]
    public async Task<ActionResult<LeaseResponse>> Renew(
        [FromRoute] string leaseId,
        CancellationToken ct)
    {
        // Any lease for which HasLeaseAsync returns false for this caller gets 403 and is not
        // renewed.
        if (!await LeaseBelongsToRestClientAsync(leaseId, ct))
        {
            return Forbid();
        }

        var result = await _ownershipService.RenewAsync(leaseId, ct);
        
        if (!result.Success)
        {
            return Conflict(ToLeaseResponse(result));
        }
        
        return Ok(ToLeaseResponse(result));
    }

    /// <summary>
    /// Release a lease
    /// </summary>
    [HttpDelete("{leaseId}")]
    public async Task<IActionResult> Release(
        [FromRoute] string leaseId,
        CancellationToken ct)
    {
        if (!await LeaseBelongsToRestClientAsync(leaseId, ct))
        {
            return Forbid();
        }

        // The release result is not examined; 204 follows whenever the call returns.
        await _ownershipService.ReleaseAsync(leaseId, ct);
        return NoContent();
    }

    private async Task<bool> LeaseBelongsToRestClientAsync(string leaseId, CancellationToken ct)
    {
        return await _ownershipService.HasLeaseAsync(leaseId, GetRestClientId(), ct);
    }

    private string GetRestClientId()
    {
        return User.GetIntegrationClientId()
               ?? HttpContext.Connection.RemoteIpAddress?.ToString()
               ?? "Unknown";
    }

    /// <summary>
    /// Maps the service's result one field at a time; FailureReason is exposed as ErrorMessage.
    /// </summary>
    private static LeaseResponse ToLeaseResponse(Core.Models.Ownership.LeaseResult result)
    {
        return new LeaseResponse
        {
            Success = result.Success,
            LeaseId = result.LeaseId,
            ExpiresAtUtc = result.ExpiresAtUtc,
            ErrorMessage = result.FailureReason
        };
    }
}
