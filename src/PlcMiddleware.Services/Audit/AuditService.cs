/*
 * Turns a finished write command and its result into an audit record and stores it through the
 * audit log repository, and writes configuration changes to the logger. LogCommandAsync flattens
 * the command and result into one entity. Enums are stored by name, and the value is rendered as
 * text by FormatAuditValue. Both public methods catch and log every exception, so a caller never
 * sees an audit failure.
 */
using Microsoft.Extensions.Logging;
using PlcMiddleware.Core.Interfaces.Services;
using PlcMiddleware.Core.Models.Commands;
using PlcMiddleware.Data.Entities;
using PlcMiddleware.Data.Repositories;
using System.Text.Json;

namespace PlcMiddleware.Services.Audit;

public sealed class AuditService : IAuditService
{
    private readonly ILogger<AuditService> _logger;
    private readonly IAuditLogRepository _auditRepository;
    private readonly IConfigHistoryRepository _configRepository;

    public AuditService(
        ILogger<AuditService> logger,
        IAuditLogRepository auditRepository,
        IConfigHistoryRepository configRepository)
    {
        _logger = logger;
        _auditRepository = auditRepository;
        _configRepository = configRepository;
    }

    public async Task LogCommandAsync(
        WriteCommand cmd,
        WriteResult result,
        CancellationToken ct)
    {
        try
        {
            // TimestampUtc is the moment of auditing, not the command's start; the command's own
            // timing is carried in RoundTripMs.
            var auditEntity = new AuditLogEntity
            {
                TimestampUtc = DateTime.UtcNow,
                PlcId = cmd.PlcId,
                TagName = cmd.TagName,
                CorrelationId = cmd.CorrelationId,
                IssuedBy = cmd.IssuedBy,
                ClientId = cmd.ClientId,
                IngressMode = cmd.IngressMode.ToString(),
                ValueText = FormatAuditValue(cmd.Value),
                Status = result.Status.ToString(),
                FailureCode = result.FailureCode,
                FailureReason = result.FailureReason,
                RoundTripMs = result.RoundTripMs
            };

            await _auditRepository.AddAsync(auditEntity, ct);

            _logger.LogDebug("Comando {CorrelationId} auditado: {Status}",
                cmd.CorrelationId, result.Status);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error auditando comando {CorrelationId}", cmd.CorrelationId);
            // No lanzar excepción para no afectar el flujo principal
        }
    }

    /// <summary>
    /// Renders a command value as plain text for the audit row. A null value and a JSON null both
    /// give "null", so the two can't be told apart later. JSON numbers keep their raw text, so 1.50
    /// stays "1.50", and objects and arrays are stored as raw JSON.
    /// </summary>
    private static string FormatAuditValue(object? value)
    {
        if (value is null) return "null";

        if (value is JsonElement je)
        {
            return je.ValueKind switch
            {
                JsonValueKind.String => je.GetString() ?? string.Empty,
                JsonValueKind.Number => je.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => "null",
                _ => je.GetRawText()
            };
        }

        // Strings are returned as they are, without the surrounding quotes that JsonSerializer
        // would add.
        if (value is string s)
        {
            return s;
        }

        try
        {
            // Other values go through JSON, so an int 5 gives 5 and a bool gives true; if
            // serialization throws, ToString is the fallback.
            return JsonSerializer.Serialize(value);
        }
        catch
        {
            return value.ToString() ?? string.Empty;
        }
    }

    public async Task LogConfigChangeAsync(
        string changedBy,
        string description,
        CancellationToken ct)
    {
        try
        {
            // The change is only written to the logger; nothing else is awaited here.
            _logger.LogInformation(
                "Cambio de configuración por {User}: {Description}",
                changedBy, description);

            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error auditando cambio de configuración");
        }
    }
}
