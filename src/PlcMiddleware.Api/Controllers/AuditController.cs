/*
 * Serves read-only queries over the command audit log through a repository, behind the Engineer
 * authorization policy. QueryAuditLog returns one filtered page along with a total from a matching
 * count call. GetStatistics aggregates a time window in memory, and GetCommandAuditLog looks up
 * one entry by correlation id. Every endpoint maps stored entries onto the same response fields,
 * logs any exception and answers 500 rather than letting the exception propagate.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PlcMiddleware.Api.DTOs.Responses;
using PlcMiddleware.Data.Repositories;

namespace PlcMiddleware.Api.Controllers;

/// <summary>
/// API de consulta del log de auditoría del command plane.
/// Todas las operaciones requieren rol Engineer o superior.
///
/// Endpoints de lectura del log de auditoría auth-enriquecido.
/// Cada entrada expone identidad autenticada, correlación con caller originador
/// e ingress mode para investigación forense.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize(Policy = "Engineer")]
public class AuditController : ControllerBase
{
    private readonly ILogger<AuditController> _logger;
    private readonly IAuditLogRepository _auditRepository;

    /// <summary>
    /// Both dependencies arrive through constructor injection, and no other state is kept between
    /// requests.
    /// </summary>
    public AuditController(
        ILogger<AuditController> logger,
        IAuditLogRepository auditRepository)
    {
        _logger = logger;
        _auditRepository = auditRepository;
    }

    /// <summary>
    /// Consulta entradas del log de auditoría con paginación y filtros.
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(AuditLogPageResponse), StatusCodes.Status200OK)]
    public async Task<ActionResult<AuditLogPageResponse>> QueryAuditLog(
        [FromQuery] string? plcId = null,
        [FromQuery] string? tagName = null,
        [FromQuery] string? issuedBy = null,
        [FromQuery] DateTime? fromUtc = null,
        [FromQuery] DateTime? toUtc = null,
        [FromQuery] string? status = null,
        [FromQuery] int skip = 0,
        [FromQuery] int take = 100,
        CancellationToken ct = default)
    {
        try
        {
            // Validar límite de página
            take = Math.Clamp(take, 1, 1000); // Máximo 1000 registros por página

            _logger.LogDebug("Consulta de auditoría: plcId={PlcId}, tagName={TagName}, skip={Skip}, take={Take}",
                plcId, tagName, skip, take);

            // The count and the page query use the same six filters, so TotalCount describes the
            // whole filtered set while Items holds at most take of it.
            var totalCount = await _auditRepository.CountAsync(plcId, tagName, issuedBy, fromUtc, toUtc, status, ct);

            var entries = await _auditRepository.QueryAsync(plcId, tagName, issuedBy, fromUtc, toUtc, status, skip, take, ct);

            var response = new AuditLogPageResponse
            {
                TotalCount = totalCount,
                PageSize = take,
                PageNumber = skip / take,
                Items = entries.Select(l => new AuditLogEntryResponse
                {
                    TimestampUtc = l.TimestampUtc,
                    PlcId = l.PlcId,
                    TagName = l.TagName,
                    CorrelationId = l.CorrelationId,
                    
                    // Auth attribution
                    IssuedBy = l.IssuedBy,
                    ClientId = l.ClientId,
                    IngressMode = l.IngressMode,
                    
                    Value = l.ValueText,
                    Status = l.Status,
                    FailureCode = l.FailureCode,
                    FailureReason = l.FailureReason,
                    RoundTripMs = l.RoundTripMs
                }).ToList()
            };

            return Ok(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error consultando log de auditoría");
            return StatusCode(StatusCodes.Status500InternalServerError,
                new ProblemDetails { Title = "Internal Server Error", Detail = "Error consultando log de auditoría" });
        }
    }

    /// <summary>
    /// Obtiene estadísticas de comandos para un período.
    /// </summary>
    [HttpGet("statistics")]
    [ProducesResponseType(typeof(AuditStatisticsResponse), StatusCodes.Status200OK)]
    public async Task<ActionResult<AuditStatisticsResponse>> GetStatistics(
        [FromQuery] DateTime? fromUtc = null,
        [FromQuery] DateTime? toUtc = null,
        CancellationToken ct = default)
    {
        try
        {
            // Each default is taken on its own, so supplying only toUtc still starts the window 24
            // hours before now, not 24 hours before toUtc.
            var from = fromUtc ?? DateTime.UtcNow.AddHours(-24); // Por defecto últimas 24 horas
            var to = toUtc ?? DateTime.UtcNow;

            // All figures below are computed in memory from at most 10000 entries returned for the
            // window; entries beyond that are not counted.
            var entries = await _auditRepository.QueryAsync(
                null, null, null, from, to, null, 0, 10000, ct);

            var response = new AuditStatisticsResponse
            {
                FromUtc = from,
                ToUtc = to,
                TotalCommands = entries.Count,
                SuccessfulCommands = entries.Count(l => l.Status == "Applied"),
                FailedCommands = entries.Count(l => l.Status == "Failed"),
                RejectedCommands = entries.Count(l => l.Status == "Rejected"),
                TimedOutCommands = entries.Count(l => l.Status == "TimedOut"),
                AverageRoundTripMs = entries.Where(l => l.RoundTripMs.HasValue)
                    .Select(l => l.RoundTripMs!.Value)
                    .DefaultIfEmpty(0L)
                    .Average(),
                CommandsByPlc = entries.GroupBy(l => l.PlcId)
                    .ToDictionary(g => g.Key, g => g.Count()),
                CommandsByUser = entries.GroupBy(l => l.IssuedBy)
                    .ToDictionary(g => g.Key, g => g.Count()),
                TopErrors = entries.Where(l => !string.IsNullOrEmpty(l.FailureCode))
                    .GroupBy(l => l.FailureCode!)
                    .OrderByDescending(g => g.Count())
                    .Take(10)
                    .ToDictionary(g => g.Key, g => g.Count())
            };

            return Ok(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error obteniendo estadísticas de auditoría");
            // Unlike QueryAuditLog, this 500 carries no ProblemDetails body.
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>
    /// Obtiene el log de auditoría de un comando específico.
    /// </summary>
    [HttpGet("command/{correlationId}")]
    [ProducesResponseType(typeof(AuditLogEntryResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<AuditLogEntryResponse>> GetCommandAuditLog(
        string correlationId,
        CancellationToken ct)
    {
        try
        {
            // Buscar por CorrelationId en el repositorio
            var entry = (await _auditRepository.QueryAsync(null, null, null, null, null, null, 0, int.MaxValue, ct)).FirstOrDefault(l => l.CorrelationId == correlationId);
            
            if (entry == null)
            {
                return NotFound(new ProblemDetails {
                    Title = "Audit Log Not Found",
                    Detail = $"No se encontró log de auditoría para comando {correlationId}"
                });
            }

            var response = new AuditLogEntryResponse
            {
                TimestampUtc = entry.TimestampUtc,
                PlcId = entry.PlcId,
                TagName = entry.TagName,
                CorrelationId = entry.CorrelationId,
                IssuedBy = entry.IssuedBy,
                ClientId = entry.ClientId,
                IngressMode = entry.IngressMode,
                Value = entry.ValueText,
                Status = entry.Status,
                FailureCode = entry.FailureCode,
                FailureReason = entry.FailureReason,
                RoundTripMs = entry.RoundTripMs
            };

            return Ok(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error obteniendo log de comando {CorrelationId}", correlationId);
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
    }
}
