/*
 * Exposes REST endpoints to submit, confirm, query and cancel PLC write commands, handing each one
 * to the command pipeline once the caller is authorized. Submit checks the caller's write right,
 * then access to the target PLC, then the governance policy for REST ingress. Only after all three
 * does it build a domain WriteCommand with a fresh 32-hex-digit correlation id. Confirm and cancel
 * repeat the first two checks through CanWriteCommandAsync, which reads the stored status to find
 * the command's PLC. Pipeline results become HTTP codes and a shared response shape whose message
 * comes from GetStatusMessage.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PlcMiddleware.Api.Authentication;
using PlcMiddleware.Api.DTOs.Requests;
using PlcMiddleware.Api.DTOs.Responses;
using PlcMiddleware.Core.Interfaces.Commands;
using PlcMiddleware.Core.Interfaces.Governance;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Models.Commands;
using PlcMiddleware.Data.Repositories;

namespace PlcMiddleware.Api.Controllers;

/// <summary>
/// Controller para gestión de comandos de lectura/escritura
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class CommandsController : ControllerBase
{
    private readonly ILogger<CommandsController> _logger;
    private readonly ICommandPipeline _commandPipeline;
    private readonly IPolicyEvaluator _policyEvaluator;
    /// <summary>
    /// Used only by CanWriteCommandAsync to find which PLC an already submitted command targets;
    /// status queries go through the pipeline instead.
    /// </summary>
    private readonly ICommandStatusRepository _statusRepository;

    public CommandsController(
        ILogger<CommandsController> logger,
        ICommandPipeline commandPipeline,
        IPolicyEvaluator policyEvaluator,
        ICommandStatusRepository statusRepository)
    {
        _logger = logger;
        _commandPipeline = commandPipeline;
        _policyEvaluator = policyEvaluator;
        _statusRepository = statusRepository;
    }

    /// <summary>
    /// Envía un comando de escritura a un PLC
    /// </summary>
    /// <param name="request">Datos del comando</param>
    /// <param name="ct">Token de cancelación</param>
    /// <returns>Resultado del envío del comando</returns>
    [HttpPost]
    [ProducesResponseType(typeof(WriteCommandResponse), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 400)]
    [ProducesResponseType(typeof(ProblemDetails), 401)]
    [ProducesResponseType(typeof(ProblemDetails), 403)]
    public async Task<ActionResult<WriteCommandResponse>> SubmitCommand(
        [FromBody] WriteCommandRequest request,
        CancellationToken ct)
    {
        // Logged before any check, so denied and failing attempts also leave a trace; the user
        // name may be null here.
        _logger.LogInformation(
            "Comando recibido: {PlcId}/{TagName} por usuario {User}", 
            request.PlcId, request.TagName, User.Identity?.Name);

        try
        {
            // The cheap claim checks run before the governance call, so a client without the write
            // right never reaches the policy evaluator.
            if (!User.CanIntegrationClientWrite())
            {
                // Forbid() hands the refusal to the authentication scheme and adds no body
                // explaining which check failed.
                return Forbid();
            }

            if (!User.CanIntegrationClientAccessPlc(request.PlcId))
            {
                return Forbid();
            }

            // The policy is asked about REST ingress, the same mode later stamped on the command,
            // so governance and the pipeline see the same ingress.
            var policyDecision = await _policyEvaluator.CanWriteAsync(
                request.PlcId,
                request.TagName,
                IngressMode.Rest,
                ct);

            if (!policyDecision.Allowed)
            {
                // An explicit 403 with a body is returned instead of Forbid() so the caller learns
                // the governance reason; a null reason falls back to the fixed sentence.
                return StatusCode(StatusCodes.Status403Forbidden, new ProblemDetails
                {
                    Title = "Command Denied By Governance",
                    Detail = policyDecision.Reason ?? "The published governance policy denied this write.",
                    Status = StatusCodes.Status403Forbidden
                });
            }

            // Crear DTO de dominio
            var command = new WriteCommand(
                CorrelationId: Guid.NewGuid().ToString("N"),
                IssuedAtUtc: DateTime.UtcNow,
                PlcId: request.PlcId,
                TagName: request.TagName,
                Value: request.Value,
                IngressMode: IngressMode.Rest,
                IssuedBy: User.Identity?.Name ?? "Anonymous",
                ClientId: User.GetIntegrationClientId() ?? HttpContext.Connection.RemoteIpAddress?.ToString() ?? "Unknown",
                IdempotencyKey: request.IdempotencyKey);

            // Enviar comando
            var result = await _commandPipeline.SubmitDiscreteAsync(command, User, ct);

            // Mapear respuesta
            var response = new WriteCommandResponse
            {
                CorrelationId = result.CorrelationId,
                Status = result.Status.ToString(),
                Message = GetStatusMessage(result),
                ConfirmationToken = result.Status == CommandStatus.PendingConfirmation
                    ? result.FailureReason
                    : null,
                SubmittedAtUtc = result.CreatedAtUtc
            };

            // Only Rejected and Failed become 400. Accepted, PendingConfirmation, TimedOut and any
            // other status fall through to the 200 response built above. The 400 body carries the
            // correlation id and failure code as extensions so the client can still track the
            // command.
            if (result.Status == CommandStatus.Rejected || result.Status == CommandStatus.Failed)
            {
                return BadRequest(new ProblemDetails
                {
                    Title = "Command Rejected",
                    Detail = result.FailureReason,
                    Status = StatusCodes.Status400BadRequest,
                    Extensions = { ["correlationId"] = result.CorrelationId, ["errorCode"] = result.FailureCode }
                });
            }

            // When the pipeline answers PendingConfirmation, the response's ConfirmationToken is
            // filled from result.FailureReason. The client must send that value back to the
            // confirm endpoint. For every other status the token is null.
            return Ok(response);
        }
        catch (Exception ex)
        {
            // Any exception after the initial log line ends here and is answered with a generic
            // 500 that carries none of the exception's detail.
            _logger.LogError(ex, "Error proccessing command");
            return StatusCode(500, new ProblemDetails
            {
                Title = "Internal Server Error",
                Detail = "Error proccessing command",
                Status = 500
            });
        }
    }

    /// <summary>
    /// Confirma un comando pendiente de confirmación
    /// </summary>
    [HttpPost("{correlationId}/confirm")]
    [ProducesResponseType(typeof(CommandStatusResponse), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 400)]
    [ProducesResponseType(typeof(ProblemDetails), 404)]
    public async Task<ActionResult<CommandStatusResponse>> ConfirmCommand(
        string correlationId,
        [FromBody] ConfirmCommandRequest request,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Confirmando comando {CorrelationId} por usuario {User}", 
            correlationId, User.Identity?.Name);

        try
        {
            // The same write-right and PLC-access checks as submit are repeated, but the
            // governance policy is not evaluated again before confirming.
            if (!await CanWriteCommandAsync(correlationId, ct))
            {
                return Forbid();
            }

            // The token from the body is passed through unchanged; whether it matches is decided
            // by the pipeline, which reports a mismatch in the result.
            var result = await _commandPipeline.ConfirmCommandAsync(
                correlationId, request.ConfirmationToken, ct);

            // Only Rejected maps to 400 here. A confirmation whose result is Failed or TimedOut is
            // returned as 200, with that status and the error fields in the body.
            if (result.Status == CommandStatus.Rejected)
            {
                return BadRequest(new ProblemDetails
                {
                    Title = "Confirmation Failed",
                    Detail = result.FailureReason,
                    Status = StatusCodes.Status400BadRequest,
                    Extensions = { ["correlationId"] = correlationId, ["errorCode"] = result.FailureCode }
                });
            }

            return Ok(MapToStatusResponse(result));
        }
        catch (Exception ex)
        {
            // Unlike submit, this 500 body sets no Status field.
            _logger.LogError(ex, "Error confirmando comando {CorrelationId}", correlationId);
            return StatusCode(500, new ProblemDetails
            {
                Title = "Internal Server Error",
                Detail = "Error confirmando el comando"
            });
        }
    }

    /// <summary>
    /// Obtiene el estado de un comando
    /// </summary>
    [HttpGet("{correlationId}")]
    [ProducesResponseType(typeof(CommandStatusResponse), 200)]
    [ProducesResponseType(typeof(ProblemDetails), 404)]
    public async Task<ActionResult<CommandStatusResponse>> GetCommandStatus(
        string correlationId,
        CancellationToken ct)
    {
        try
        {
            // The pipeline reports a missing command as a result rather than null, so absence is
            // recognised by status and code below.
            var result = await _commandPipeline.GetStatusAsync(correlationId, ct);

            // Both conditions are needed: a Rejected command that exists has another failure code
            // and is returned as 200 with its details.
            if (result.Status == CommandStatus.Rejected && result.FailureCode == "NOT_FOUND")
            {
                return NotFound(new ProblemDetails
                {
                    Title = "Command Not Found",
                    Detail = $"No se encontró comando con ID {correlationId}",
                    Status = StatusCodes.Status404NotFound
                });
            }

            return Ok(MapToStatusResponse(result));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error obteniendo estado de comando {CorrelationId}", correlationId);
            // Returns a bare 500 with no ProblemDetails body.
            return StatusCode(500);
        }
    }

    /// <summary>
    /// Cancela un comando pendiente
    /// </summary>
    [HttpDelete("{correlationId}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(typeof(ProblemDetails), 404)]
    public async Task<IActionResult> CancelCommand(
        string correlationId,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Cancelando comando {CorrelationId} por usuario {User}", 
            correlationId, User.Identity?.Name);

        try
        {
            if (!await CanWriteCommandAsync(correlationId, ct))
            {
                return Forbid();
            }

            // The canceller is recorded by user name, or "Anonymous" when the identity has none.
            var cancelled = await _commandPipeline.CancelCommandAsync(
                correlationId, User.Identity?.Name ?? "Anonymous", ct);

            // A false result covers every case in which the pipeline declined to cancel, and all
            // of them are reported as 404.
            if (!cancelled)
            {
                return NotFound(new ProblemDetails
                {
                    Title = "Command Not Found",
                    Detail = "Comando no encontrado o ya ejecutado",
                    Status = StatusCodes.Status404NotFound
                });
            }

            return NoContent();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cancelando comando {CorrelationId}", correlationId);
            return StatusCode(500);
        }
    }

    // Métodos auxiliares

    /// <summary>
    /// The checks submit makes, for a command already submitted: write right, then access to the
    /// command's PLC, taken from its stored status. An unknown command gets no PLC, which a client
    /// limited to some PLCs may not touch.
    /// </summary>
    private async Task<bool> CanWriteCommandAsync(string correlationId, CancellationToken ct)
    {
        // The write right is checked before the repository lookup, so a client without it causes
        // no database read.
        if (!User.CanIntegrationClientWrite())
        {
            return false;
        }

        // A null status means no stored command matches the id.
        var status = await _statusRepository.GetByCorrelationIdAsync(correlationId, ct);
        // The PLC id falls back to an empty string when the command is unknown.
        return User.CanIntegrationClientAccessPlc(status?.PlcId ?? string.Empty);
    }

    private string GetStatusMessage(WriteResult result)
    {
        // The Failed and Rejected messages embed the failure reason. For example, Failed with
        // reason "timeout" gives "Comando falló: timeout", and a null reason leaves only the
        // prefix. Statuses not listed fall to "Estado desconocido".
        return result.Status switch
        {
            CommandStatus.Accepted => "Comando aceptado y encolado para ejecución",
            CommandStatus.PendingConfirmation => "Comando requiere confirmación del usuario",
            CommandStatus.Executing => "Comando en proceso de ejecución",
            CommandStatus.Applied => "Comando ejecutado exitosamente",
            CommandStatus.Failed => $"Comando falló: {result.FailureReason}",
            CommandStatus.Rejected => $"Comando rechazado: {result.FailureReason}",
            CommandStatus.TimedOut => "Timeout esperando ACK del PLC",
            CommandStatus.Cancelled => "Comando cancelado",
            _ => "Estado desconocido"
        };
    }

    /// <summary>
    /// Shared by the confirm and status endpoints. It copies FailureCode and FailureReason into
    /// ErrorCode and ErrorMessage whatever the status, so a pending command's token also appears as
    /// its ErrorMessage.
    /// </summary>
    private CommandStatusResponse MapToStatusResponse(WriteResult result)
    {
        return new CommandStatusResponse
        {
            CorrelationId = result.CorrelationId,
            Status = result.Status.ToString(),
            Message = GetStatusMessage(result),
            CreatedAtUtc = result.CreatedAtUtc,
            CompletedAtUtc = result.CompletedAtUtc,
            RoundTripMs = result.RoundTripMs,
            ErrorCode = result.FailureCode,
            ErrorMessage = result.FailureReason
        };
    }
}
