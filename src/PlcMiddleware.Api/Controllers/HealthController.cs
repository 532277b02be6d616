/*
 * Serves anonymous health endpoints for probes. "live" answers at once without touching any
 * dependency. "ready" runs three checks in order, database, configuration and PLC connections, and
 * each check catches its own exceptions and records one entry. "info" combines the current
 * configuration with data about the running process. Only a database failure or an error while
 * reading the configuration makes "ready" answer 503; a configuration with no PLCs, or no
 * connected PLCs, shows as an unhealthy entry but still returns 200.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using PlcMiddleware.Api.DTOs.Responses;
using PlcMiddleware.Configuration.Services;
using PlcMiddleware.Core.Interfaces.Drivers;
using PlcMiddleware.Data;
using System.Diagnostics;

namespace PlcMiddleware.Api.Controllers;

/// <summary>
/// Endpoints para health checks y monitoreo del sistema.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[AllowAnonymous] // Health checks no requieren autenticación (kubernetes liveness probes)
public class HealthController : ControllerBase
{
    private readonly ILogger<HealthController> _logger;
    private readonly IPlcConfigurationManager _configManager;
    private readonly IPlcDriverFactory _driverFactory;
    private readonly MiddlewareDbContext _dbContext;

    public HealthController(
        ILogger<HealthController> logger,
        IPlcConfigurationManager configManager,
        IPlcDriverFactory driverFactory,
        MiddlewareDbContext dbContext)
    {
        _logger = logger;
        _configManager = configManager;
        _driverFactory = driverFactory;
        _dbContext = dbContext;
    }

    /// <summary>
    /// Health check rápido (solo verifica que el servicio responde).
    /// </summary>
    [HttpGet("live")]
    [ProducesResponseType(200)]
    public IActionResult GetLiveness()
    {
        return Ok(new { status = "Healthy", timestamp = DateTime.UtcNow });
    }

    /// <summary>
    /// Health check completo (verifica conectividad a BD y PLCs).
    /// </summary>
    [HttpGet("ready")]
    [ProducesResponseType(typeof(HealthCheckResponse), 200)]
    [ProducesResponseType(typeof(HealthCheckResponse), 503)]
    public async Task<ActionResult<HealthCheckResponse>> GetReadiness(CancellationToken ct)
    {
        // Holds one entry per check, keyed "Database", "Configuration" and "PLCs", and is returned
        // in the response.
        var checks = new Dictionary<string, HealthStatus>();
        var overallHealthy = true;
        
        // 1. Database check usando EF Core
        try
        {
            // A false result and an exception lead to the same outcome: the entry is unhealthy and
            // the overall status becomes Degraded.
            var dbHealthy = await _dbContext.Database.CanConnectAsync(ct);
            checks["Database"] = new HealthStatus
            {
                Healthy = dbHealthy,
                Message = dbHealthy ? "Connected" : "Cannot connect",
                ResponseTimeMs = 0
            };
            
            if (!dbHealthy) overallHealthy = false;
        }
        catch (Exception ex)
        {
            checks["Database"] = new HealthStatus
            {
                Healthy = false,
                Message = $"Error: {ex.Message}",
                ResponseTimeMs = 0
            };
            overallHealthy = false;
        }
        
        // 2. Configuration check
        try
        {
            // An empty PLC list makes this entry unhealthy but leaves overallHealthy unchanged, so
            // a configuration with zero PLCs still gets 200.
            var config = await _configManager.GetConfigurationAsync(ct);
            checks["Configuration"] = new HealthStatus
            {
                Healthy = config != null && config.Plcs.Any(),
                Message = config == null ? "No configuration" : $"{config.Plcs.Count} PLCs configured",
                ResponseTimeMs = 0
            };
        }
        catch (Exception ex)
        {
            checks["Configuration"] = new HealthStatus
            {
                Healthy = false,
                Message = $"Error: {ex.Message}",
                ResponseTimeMs = 0
            };
            overallHealthy = false;
        }
        
        // 3. PLCs check
        try
        {
            // The configuration is read a second time. If it were null, reading config.Plcs would
            // throw, and the catch below would turn that into an error entry for PLCs.
            var config = await _configManager.GetConfigurationAsync(ct);
            var connectedPlcs = 0;
            
            foreach (var plc in config.Plcs)
            {
                // The driver is chosen by PLC type and queried by PLC id. An exception from any
                // driver ends the loop, and the whole PLCs entry becomes an error.
                var driver = _driverFactory.GetDriver(plc.Type);
                if (driver.IsConnected(plc.Id))
                    connectedPlcs++;
            }
            
            // With 3 PLCs and 1 connected, the message is "1/3 connected" and the entry is
            // healthy. Only zero connected PLCs marks it unhealthy.
            checks["PLCs"] = new HealthStatus
            {
                Healthy = connectedPlcs > 0,
                Message = $"{connectedPlcs}/{config.Plcs.Count} connected",
                ResponseTimeMs = 0
            };
        }
        catch (Exception ex)
        {
            // This catch does not clear overallHealthy, so PLC errors never cause a 503 on their
            // own.
            checks["PLCs"] = new HealthStatus
            {
                Healthy = false,
                Message = $"Error: {ex.Message}",
                ResponseTimeMs = 0
            };
        }
        
        var response = new HealthCheckResponse
        {
            Status = overallHealthy ? "Healthy" : "Degraded",
            Timestamp = DateTime.UtcNow,
            Checks = checks
        };

        // A Degraded result returns the same body with status 503, so a probe sees every check
        // either way.
        return overallHealthy ? Ok(response) : StatusCode(503, response);
    }

    /// <summary>
    /// Información del sistema y estadísticas.
    /// </summary>
    [HttpGet("info")]
    [ProducesResponseType(typeof(SystemInfoResponse), 200)]
    public async Task<ActionResult<SystemInfoResponse>> GetSystemInfo(CancellationToken ct)
    {
        try
        {
            var config = await _configManager.GetConfigurationAsync(ct);
            // The Process object is disposed at the end of the try block; only its start time is
            // read.
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            var response = new SystemInfoResponse
            {
                Version = GetType().Assembly.GetName().Version?.ToString() ?? "Unknown",
                Environment = config.Middleware.Environment,
                InstanceId = config.Middleware.InstanceId,
                StartTime = process.StartTime.ToUniversalTime(),
                Uptime = DateTime.UtcNow - process.StartTime.ToUniversalTime(),
                PlcCount = config.Plcs.Count,
                TotalTags = config.Plcs.Sum(p => p.Tags.Count)
            };

            return Ok(response);
        }
        catch (Exception ex)
        {
            // Any failure, including a missing configuration section, is logged and returns a bare
            // 500 with no body.
            _logger.LogError(ex, "Error obteniendo información del sistema");
            return StatusCode(500);
        }
    }
}
