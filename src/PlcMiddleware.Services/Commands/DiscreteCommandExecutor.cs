/*
 * Carries one write command through configuration lookup, driver selection, connection, the write
 * itself and an acknowledgement wait, stopping at the first step that fails. Each exit builds a
 * WriteResult with a status and failure code, hands it to the audit service and then returns it.
 * CreateErrorResult and AuditAsync keep those exits uniform. A successful write followed by a
 * successful ACK yields Applied. An ACK failure yields TimedOut, cancellation yields Cancelled,
 * and everything else yields Failed.
 */
using Microsoft.Extensions.Logging;
using PlcMiddleware.Configuration.Services;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Interfaces.Commands;
using PlcMiddleware.Core.Interfaces.Drivers;
using PlcMiddleware.Core.Interfaces.Services;
using PlcMiddleware.Core.Models.Commands;

namespace PlcMiddleware.Services.Commands;

/// <summary>
/// Runs one write command end to end and always returns a WriteResult instead of throwing; every
/// outcome is sent to the audit log.
/// </summary>
public class DiscreteCommandExecutor : IDiscreteCommandExecutor
{
    private readonly ILogger<DiscreteCommandExecutor> _logger;
    private readonly IPlcConfigurationManager _configManager;
    private readonly IPlcDriverFactory _driverFactory;
    private readonly IAckService _ackService;
    private readonly IAuditService _auditService;

    public DiscreteCommandExecutor(
        ILogger<DiscreteCommandExecutor> logger,
        IPlcConfigurationManager configManager,
        IPlcDriverFactory driverFactory,
        IAckService ackService,
        IAuditService auditService)
    {
        _logger = logger;
        _configManager = configManager;
        _driverFactory = driverFactory;
        _ackService = ackService;
        _auditService = auditService;
    }

    public async Task<WriteResult> ExecuteAsync(WriteCommand cmd, CancellationToken ct)
    {
        // Captured once and reused as CreatedAtUtc and as the base of RoundTripMs in every result.
        // Reported times therefore include the configuration lookups and any reconnect.
        var startTime = DateTime.UtcNow;

        _logger.LogInformation(
            "Ejecutando comando {CorrelationId}: {PlcId}/{TagName}",
            cmd.CorrelationId, cmd.PlcId, cmd.TagName);

        try
        {
            // 1. Obtener configuración de PLC y tag
            var plc = await _configManager.GetPlcConfigurationAsync(cmd.PlcId, ct);
            if (plc is null)
            {
                // Returning early means no driver is requested when the PLC or tag is not
                // configured.
                return await AuditAsync(cmd, CreateErrorResult(cmd, CommandStatus.Failed, "PLC_NOT_FOUND",
                    "PLC no encontrado", startTime), ct);
            }

            var tag = await _configManager.GetTagConfigurationAsync(cmd.PlcId, cmd.TagName, ct);
            if (tag is null)
            {
                return await AuditAsync(cmd, CreateErrorResult(cmd, CommandStatus.Failed, "TAG_NOT_FOUND",
                    "Tag no encontrado", startTime), ct);
            }

            // 2. Obtener driver del PLC
            var driver = _driverFactory.GetDriver(plc.Type);

            // 3. Verificar si el PLC está conectado
            if (!driver.IsConnected(plc.Id))
            {
                _logger.LogWarning(
                    "PLC {PlcId} no está conectado, intentando conectar...",
                    plc.Id);

                // Any exception from ConnectAsync, including an OperationCanceledException, is
                // caught here and reported as PLC_NOT_CONNECTED rather than Cancelled. The
                // original exception only reaches the log.
                try
                {
                    await driver.ConnectAsync(plc, ct);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "No se pudo conectar al PLC {PlcId}", plc.Id);
                    return await AuditAsync(cmd, CreateErrorResult(cmd, CommandStatus.Failed, "PLC_NOT_CONNECTED",
                        "PLC no está conectado", startTime), ct);
                }
            }

            // 4. Escribir en el PLC
            var writeRequest = new Core.Models.Telemetry.TagWriteRequest(
                TagName: tag.Name,
                Address: tag.Address,
                DataType: tag.DataType,
                Value: cmd.Value,
                BacnetPriority: tag.WritePolicy.BacnetPriority);

            _logger.LogDebug(
                "Escribiendo {TagName} = {Value} en PLC {PlcId}",
                tag.Name, cmd.Value, plc.Id);

            // The write request takes address, data type and BACnet priority from the tag
            // configuration and only the value from the command. The driver reports failure
            // through Success rather than by throwing. Its code and reason are passed on, falling
            // back to WRITE_FAILED and a generic reason when the driver leaves them null.
            var writeResult = await driver.WriteAsync(plc.Id, writeRequest, ct);

            if (!writeResult.Success)
            {
                _logger.LogError(
                    "Error escribiendo tag {TagName} en PLC {PlcId}: {Error}",
                    tag.Name, plc.Id, writeResult.FailureReason);

                var failResult = CreateErrorResult(cmd, CommandStatus.Failed,
                    writeResult.FailureCode ?? "WRITE_FAILED",
                    writeResult.FailureReason ?? "Error desconocido",
                    startTime);

                // Same effect as AuditAsync: the failure is audited first, then the audited result
                // is returned.
                await _auditService.LogCommandAsync(cmd, failResult, ct);
                return failResult;
            }

            _logger.LogInformation(
                "Tag {TagName} escrito exitosamente en PLC {PlcId}",
                tag.Name, plc.Id);

            // 5. Esperar ACK si se requiere
            var ackResult = await _ackService.WaitForAckAsync(plc, tag, cmd, ct);

            // Any ACK failure, whatever its cause, is reported with status TimedOut, with
            // ACK_FAILED as the code when the ACK service gives none.
            if (!ackResult.Success)
            {
                _logger.LogWarning(
                    "No se recibió ACK para comando {CorrelationId}: {Reason}",
                    cmd.CorrelationId, ackResult.FailureReason);

                var failResult = CreateErrorResult(cmd, CommandStatus.TimedOut,
                    ackResult.FailureCode ?? "ACK_FAILED",
                    ackResult.FailureReason ?? "ACK no recibido",
                    startTime);

                await _auditService.LogCommandAsync(cmd, failResult, ct);
                return failResult;
            }

            // 6. Crear resultado exitoso
            var roundTripMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;

            // Status Applied is only reached after both the write and the ACK succeeded.
            var successResult = new WriteResult(
                CorrelationId: cmd.CorrelationId,
                Status: CommandStatus.Applied,
                CreatedAtUtc: startTime,
                CompletedAtUtc: DateTime.UtcNow,
                FailureCode: null,
                FailureReason: null,
                RoundTripMs: roundTripMs);

            _logger.LogInformation(
                "Comando {CorrelationId} ejecutado exitosamente en {RoundTripMs}ms",
                cmd.CorrelationId, roundTripMs);

            await _auditService.LogCommandAsync(cmd, successResult, ct);
            return successResult;
        }
        catch (OperationCanceledException)
        {
            // Reached when cancellation surfaces from the lookups, the write or the ACK wait. A
            // cancellation during reconnect was already turned into PLC_NOT_CONNECTED above.
            _logger.LogWarning("Comando {CorrelationId} cancelado", cmd.CorrelationId);

            var cancelResult = CreateErrorResult(cmd, CommandStatus.Cancelled,
                "OPERATION_CANCELLED", "Operación cancelada", startTime);

            await _auditService.LogCommandAsync(cmd, cancelResult, ct);
            return cancelResult;
        }
        catch (Exception ex)
        {
            // Any other exception lands here, and its message becomes FailureReason under
            // EXECUTION_ERROR.
            _logger.LogError(ex, "Error ejecutando comando {CorrelationId}", cmd.CorrelationId);

            var errorResult = CreateErrorResult(cmd, CommandStatus.Failed,
                "EXECUTION_ERROR", ex.Message, startTime);

            await _auditService.LogCommandAsync(cmd, errorResult, ct);
            return errorResult;
        }
    }

    /// <summary>
    /// Audits the result and returns it unchanged, so each early exit can be a single return
    /// statement.
    /// </summary>
    private async Task<WriteResult> AuditAsync(WriteCommand cmd, WriteResult result, CancellationToken ct)
    {
        await _auditService.LogCommandAsync(cmd, result, ct);
        return result;
    }

    /// <summary>
    /// Builds every non-success result, with CreatedAtUtc set to the command's start and
    /// RoundTripMs set to the elapsed time in whole milliseconds.
    /// </summary>
    private WriteResult CreateErrorResult(
        WriteCommand cmd,
        CommandStatus status,
        string errorCode,
        string errorMessage,
        DateTime startTime)
    {
        // The cast drops the fraction, so 1234.9 ms elapsed is reported as 1234. CompletedAtUtc
        // reads the clock again afterwards, so it can land slightly later than start plus
        // RoundTripMs; the success path does the same.
        var roundTripMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;

        return new WriteResult(
            CorrelationId: cmd.CorrelationId,
            Status: status,
            CreatedAtUtc: startTime,
            CompletedAtUtc: DateTime.UtcNow,
            FailureCode: errorCode,
            FailureReason: errorMessage,
            RoundTripMs: roundTripMs);
    }
}
