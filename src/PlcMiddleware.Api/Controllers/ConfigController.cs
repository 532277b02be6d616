using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using PlcMiddleware.Api.Hubs;
using PlcMiddleware.Configuration.Services;
using PlcMiddleware.Core.Interfaces.Configuration;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Data.Repositories;
using System.Text.Json;

namespace PlcMiddleware.Api.Controllers;

/// <summary>
/// Controlador para gestionar la configuración del middleware.
/// </summary>
[ApiController]
[Route("api/config")]
[Authorize]
public sealed class ConfigController : ControllerBase
{
    /// <summary>
    /// Controller-level [Authorize] means every action needs an authenticated user; the Admin and
    /// Engineer policies on single actions add to that requirement.
    /// </summary>
    private readonly IPlcConfigurationManager _configManager;
    private readonly IConfigHistoryRepository _historyRepo;
    private readonly IConfigurationValidator _validator;
    private readonly IHubContext<ConfigHub, IConfigHubClient> _configHub;

    public ConfigController(
        IPlcConfigurationManager configManager,
        IConfigHistoryRepository historyRepo,
        IConfigurationValidator validator,
        IHubContext<ConfigHub, IConfigHubClient> configHub)
    {
        _configManager = configManager;
        _historyRepo = historyRepo;
        _validator = validator;
        _configHub = configHub;
    }

    /// <summary>
    /// Obtiene la configuración actual del middleware.
    /// </summary>
    [HttpGet("current")]
    public async Task<ActionResult<MiddlewareConfig>> GetCurrent(CancellationToken ct)
    {
        var config = await _configManager.GetConfigurationAsync(ct);
        return Ok(config);
    }

    /// <summary>
    /// Aplica una nueva configuración (requiere rol Admin).
    /// </summary>
    [HttpPut("current")]
    [Authorize(Policy = "Admin")]
    public async Task<IActionResult> ApplyCurrent(
        [FromBody] MiddlewareConfig config,
        CancellationToken ct)
    {
        // Debug: Ver qué llegó
        var debugJson = System.Text.Json.JsonSerializer.Serialize(config, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
        });
        Console.WriteLine($"📥 Configuración recibida:");
        Console.WriteLine(debugJson);
        Console.WriteLine($"📊 PLCs count: {config.Plcs?.Count ?? 0}");

        // Falls back to the "sub" claim when no name claim is mapped, and to "unknown" so the save
        // always gets a non-null user to record.
        var username = User.Identity?.Name ?? User.Claims.FirstOrDefault(c => c.Type == "sub")?.Value ?? "unknown";
        
        try
        {
            await _configManager.SaveConfigurationAsync(config, username, ct);
            await _configHub.Clients.All.ConfigurationChanged(config.ConfigVersion, username);
            return Ok(new { success = true });
        }
        catch (ArgumentException ex)
        {
            // The validator refused the configuration; its errors are in the message.
            return BadRequest(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Error: {ex.Message}");
            var innerEx = ex.InnerException;
            var innerMessages = new List<string>();
            // Walks the whole InnerException chain, because the outer message from the save often
            // hides the real cause.
            while (innerEx != null)
            {
                innerMessages.Add(innerEx.Message);
                innerEx = innerEx.InnerException;
            }
            Console.WriteLine($"❌ Inner Exceptions: {string.Join(" | ", innerMessages)}");
            Console.WriteLine($"❌ StackTrace: {ex.StackTrace}");
            // Any other failure from the save becomes a 500 with a generic message; the details
            // stay in the console output above.
            return StatusCode(500, new { message = "Error al guardar la configuración" });
        }
    }

    /// <summary>
    /// Valida una configuración (requiere rol Engineer).
    /// </summary>
    [HttpPost("validate")]
    [Authorize(Policy = "Engineer")]
    public ActionResult<ConfigValidationResponse> Validate(
        [FromBody] MiddlewareConfig config)
    {
        // Only runs the validator and reports the result; nothing is saved or applied here.
        var (isValid, errors) = _validator.Validate(config);
        return Ok(new ConfigValidationResponse
        {
            IsValid = isValid,
            Errors = errors
        });
    }

    /// <summary>
    /// Obtiene el historial de cambios de configuración (requiere rol Engineer).
    /// </summary>
    [HttpGet("history")]
    [Authorize(Policy = "Engineer")]
    public async Task<IActionResult> GetHistory(
        [FromQuery] int take = 50,
        CancellationToken ct = default)
    {
        // take goes to the repository unchecked, so zero, negative or very large values get
        // whatever the repository does with them.
        var history = await _historyRepo.GetHistoryAsync(take, ct);
        return Ok(history);
    }
}

/// <summary>
/// Respuesta de validación de configuración.
/// </summary>
public sealed class ConfigValidationResponse
{
    public bool IsValid { get; set; }
    public required List<string> Errors { get; set; }
}
