/*
 * Returns the caller's identity name, whether it holds the Admin role, and every claim as a
 * type/value pair.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace PlcMiddleware.Api.Controllers;

[ApiController]
[Route("api/auth-debug")]
public class AuthDebugController : ControllerBase
{
    /// <summary>
    /// No policy is named, so any authenticated user may call this, and the list called roles holds
    /// all claims, not only role claims.
    /// </summary>
    [Authorize]
    [HttpGet("me")]
    public IActionResult Me()
    {
        var name = User.Identity?.Name ?? "(no name)";
        var isAdmin = User.IsInRole("Admin");
        var roles = User.Claims
            .Select(c => new { c.Type, c.Value })
            .ToList();

        return Ok(new { name, isAdmin, roles });
    }
}
