/*
 * Exposes the PLC write operations to authenticated SignalR clients: one-off write commands with
 * optional confirmation, exclusive control leases over a tag or group key, and lease-guarded
 * setpoint streaming. Each entry point checks the caller's integration-client claims before doing
 * anything else. Write and setpoint paths also pass the governance policy evaluator before
 * reaching the command pipeline. Lease ownership is always checked against the identity returned
 * by GetClientId, so acquiring, renewing, releasing and streaming must come from the same client
 * identity. Most methods turn exceptions into failure DTOs, but ReleaseControl and
 * GetCommandStatus rethrow them.
 */
using PlcMiddleware.Api.Authentication;
using PlcMiddleware.Api.DTOs.Requests;
using PlcMiddleware.Api.DTOs.Responses;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Interfaces.Commands;
using PlcMiddleware.Core.Interfaces.Governance;
using PlcMiddleware.Core.Interfaces.Services;
using PlcMiddleware.Core.Models.Commands;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System.Security.Claims;

namespace PlcMiddleware.Api.Hubs;

/// <summary>
/// Hub SignalR para comandos de escritura con lease management y trazabilidad
/// </summary>
[Authorize]
public class CommandHub : Hub
{
    private readonly ILogger<CommandHub> _logger;
    /// <summary>
    /// Receives discrete writes, confirmations, setpoints and status queries; every call passes the
    /// connection's abort token, so a dropped client cancels pending work.
    /// </summary>
    private readonly ICommandPipeline _commandPipeline;
    /// <summary>
    /// Holds the leases: AcquireControl creates them, and RenewControl, ReleaseControl and
    /// StreamSetpoint check ownership through HasLeaseAsync.
    /// </summary>
    private readonly IOwnershipService _ownershipService;
    /// <summary>
    /// Consulted with IngressMode.SignalR before SubmitCommand and StreamSetpoint reach the
    /// pipeline; ConfirmCommand does not consult it.
    /// </summary>
    private readonly IPolicyEvaluator _policyEvaluator;

    public CommandHub(
        ILogger<CommandHub> logger,
        ICommandPipeline commandPipeline,
        IOwnershipService ownershipService,
        IPolicyEvaluator policyEvaluator)
    {
        _logger = logger;
        _commandPipeline = commandPipeline;
        _ownershipService = ownershipService;
        _policyEvaluator = policyEvaluator;
    }

    /// <summary>
    /// Se conecta cliente al hub
    /// </summary>
    public override async Task OnConnectedAsync()
    {
        // The "Anonymous" fallback only affects this log line.
        var userName = Context.User?.Identity?.Name ?? "Anonymous";
        _logger.LogInformation("Cliente conectado a CommandHub: {ConnectionId}, Usuario: {User}",
            Context.ConnectionId, userName);

        await base.OnConnectedAsync();
    }

    /// <summary>
    /// Se desconecta cliente del hub
    /// </summary>
    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        _logger.LogInformation("Cliente desconectado de CommandHub: {ConnectionId}", Context.ConnectionId);
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// Cliente envía comando de escritura
    /// </summary>
    public async Task<WriteCommandResponse> SubmitCommand(WriteCommandRequest request)
    {
        try
        {
            _logger.LogInformation(
                "Comando SignalR recibido de {User}: {PlcId}/{TagName}",
                Context.User?.Identity?.Name, request.PlcId, request.TagName);

            // Permission checks run first, then policy, then the pipeline, so a client without
            // write rights or PLC access never reaches governance or the PLC.
            if (Context.User == null || !Context.User.CanIntegrationClientWrite() || !Context.User.CanIntegrationClientAccessPlc(request.PlcId))
            {
                // The correlation id in a rejection is freshly generated and tied to no command,
                // so GetCommandStatus cannot look it up.
                return Reject("Integration client is not allowed to write this PLC.");
            }

            var policyDecision = await _policyEvaluator.CanWriteAsync(
                request.PlcId,
                request.TagName,
                IngressMode.SignalR,
                Context.ConnectionAborted);

            // A policy denial is reported as Rejected with the evaluator's reason, again under a
            // throwaway correlation id.
            if (!policyDecision.Allowed)
            {
                return new WriteCommandResponse
                {
                    CorrelationId = Guid.NewGuid().ToString("N"),
                    Status = CommandStatus.Rejected.ToString(),
                    Message = policyDecision.Reason ?? "Denied by governance policy",
                    ConfirmationToken = null
                };
            }

            // Crear el comando
            var command = new WriteCommand(
                CorrelationId: Guid.NewGuid().ToString("N"),
                IssuedAtUtc: DateTime.UtcNow,
                PlcId: request.PlcId,
                TagName: request.TagName,
                Value: request.Value,
                IngressMode: IngressMode.SignalR,
                IssuedBy: Context.User?.Identity?.Name ?? "Anonymous",
                ClientId: GetClientId(),
                IdempotencyKey: null
            );

            // Enviar al pipeline
            var result = await _commandPipeline.SubmitDiscreteAsync(
                command,
                Context.User,
                Context.ConnectionAborted);

            // Convertir resultado a response
            var response = new WriteCommandResponse
            {
                CorrelationId = result.CorrelationId,
                Status = result.Status.ToString(),
                Message = GetStatusMessage(result),
                ConfirmationToken = result.Status == CommandStatus.PendingConfirmation
                    ? result.FailureReason
                    : null,
                ErrorCode = result.Status == CommandStatus.Rejected || result.Status == CommandStatus.Failed
                    ? result.FailureCode
                    : null,
                ErrorMessage = result.Status == CommandStatus.Rejected || result.Status == CommandStatus.Failed
                    ? result.FailureReason
                    : null
            };

            // In the response built above, the confirmation token travels in FailureReason when
            // the status is PendingConfirmation, and ErrorCode and ErrorMessage are set only for
            // Rejected or Failed. For example, a PendingConfirmation result carries its token and
            // has no error fields.
            return response;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through ConnectionAborted, ends up here rather
            // than reaching the client as a hub error.
            _logger.LogError(ex, "Error procesando comando SignalR");

            // The correlation id is empty because the failure may happen before a command exists.
            // The status is the literal "Failed", and the exception message is returned to the
            // caller.
            return new WriteCommandResponse
            {
                CorrelationId = "",
                Status = "Failed",
                Message = $"Error: {ex.Message}",
                ConfirmationToken = null
            };
        }
    }

    /// <summary>
    /// Confirma un comando que requiere confirmación
    /// </summary>
    public async Task<WriteCommandResponse> ConfirmCommand(string correlationId, string? confirmationToken)
    {
        try
        {
            // This checks only the general write permission, because the call carries a
            // correlation id and no PLC id.
            if (Context.User == null || !Context.User.CanIntegrationClientWrite())
            {
                return new WriteCommandResponse
                {
                    CorrelationId = correlationId,
                    Status = CommandStatus.Rejected.ToString(),
                    Message = "Integration client is not allowed to write.",
                    ConfirmationToken = null
                };
            }

            // The token is passed to the pipeline exactly as received, including null.
            var result = await _commandPipeline.ConfirmCommandAsync(
                correlationId,
                confirmationToken,
                Context.ConnectionAborted);
            // No confirmation token is returned here; error fields follow the same
            // Rejected-or-Failed rule as SubmitCommand.
            return new WriteCommandResponse
            {
                CorrelationId = result.CorrelationId,
                Status = result.Status.ToString(),
                Message = GetStatusMessage(result),
                ConfirmationToken = null,
                ErrorCode = result.Status == CommandStatus.Rejected || result.Status == CommandStatus.Failed
                    ? result.FailureCode
                    : null,
                ErrorMessage = result.Status == CommandStatus.Rejected || result.Status == CommandStatus.Failed
                    ? result.FailureReason
                    : null
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error confirmando comando {CorrelationId}", correlationId);

            // Unlike SubmitCommand's catch, this one echoes the caller's correlation id.
            return new WriteCommandResponse
            {
                CorrelationId = correlationId,
                Status = "Failed",
                Message = $"Error: {ex.Message}",
                ConfirmationToken = null
            };
        }
    }

    /// <summary>
    /// Adquiere control exclusivo de un tag
    /// </summary>
    public async Task<LeaseResponse> AcquireControl(string plcId, string controlKey)
    {
        try
        {
            // Taking control requires the same write and PLC-access claims as writing to that PLC.
            if (Context.User == null || !Context.User.CanIntegrationClientWrite() || !Context.User.CanIntegrationClientAccessPlc(plcId))
            {
                return new LeaseResponse
                {
                    Success = false,
                    ErrorMessage = "Integration client is not allowed to control this PLC."
                };
            }

            _logger.LogInformation("Cliente {ConnectionId} solicita control de {PlcId}/{ControlKey}",
                Context.ConnectionId, plcId, controlKey);

            // The lease is recorded under GetClientId, so later Renew, Release and StreamSetpoint
            // calls must resolve to the same id to prove ownership.
            var result = await _ownershipService.AcquireAsync(
                plcId: plcId,
                tagOrGroupKey: controlKey,
                clientId: GetClientId(),
                issuedBy: Context.User?.Identity?.Name ?? "Anonymous",
                ct: Context.ConnectionAborted);

            // Agregar cliente a grupo correspondiente
            if (result.Success)
            {
                // After a successful acquire, the connection joins the group
                // "control:{plcId}:{controlKey}". OthersInGroup then notifies the other members of
                // "plc:{plcId}" and excludes the caller. This hub never adds connections to the
                // plc group, so only connections placed there elsewhere receive ControlAcquired.
                await Groups.AddToGroupAsync(Context.ConnectionId, $"control:{plcId}:{controlKey}");

                // Notificar a otros clientes del PLC
                await Clients.OthersInGroup($"plc:{plcId}")
                    .SendAsync("ControlAcquired", plcId, controlKey, Context.User?.Identity?.Name);
            }

            // On failure the service's FailureReason becomes ErrorMessage, and LeaseId and
            // ExpiresAtUtc are passed through as returned.
            return new LeaseResponse
            {
                Success = result.Success,
                LeaseId = result.LeaseId,
                ExpiresAtUtc = result.ExpiresAtUtc,
                ErrorMessage = result.FailureReason
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adquiriendo control");

            return new LeaseResponse
            {
                Success = false,
                LeaseId = null,
                ExpiresAtUtc = null,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Renueva el lease de control
    /// </summary>
    public async Task<LeaseResponse> RenewControl(string leaseId)
    {
        try
        {
            // Renewal checks only lease ownership, not the claim-based write or PLC checks, so a
            // lease can be renewed after the client loses those claims.
            if (!await _ownershipService.HasLeaseAsync(leaseId, GetClientId(), Context.ConnectionAborted))
            {
                return new LeaseResponse
                {
                    Success = false,
                    ErrorMessage = "This client does not own the lease."
                };
            }

            var result = await _ownershipService.RenewAsync(leaseId, Context.ConnectionAborted);

            return new LeaseResponse
            {
                Success = result.Success,
                LeaseId = result.LeaseId,
                ExpiresAtUtc = result.ExpiresAtUtc,
                ErrorMessage = result.FailureReason
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error renovando control");

            return new LeaseResponse
            {
                Success = false,
                LeaseId = null,
                ExpiresAtUtc = null,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Libera el lease de control
    /// </summary>
    public async Task ReleaseControl(string leaseId)
    {
        try
        {
            if (!await _ownershipService.HasLeaseAsync(leaseId, GetClientId(), Context.ConnectionAborted))
            {
                // This method has no return value, so an ownership failure is pushed to the caller
                // as an "Error" event.
                await Clients.Caller.SendAsync("Error", "This client does not own the lease.");
                return;
            }

            await _ownershipService.ReleaseAsync(leaseId, Context.ConnectionAborted);

            _logger.LogInformation("Cliente {ConnectionId} liberó control {LeaseId}", Context.ConnectionId, leaseId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error liberando control");
            // Rethrowing makes SignalR fail the invocation on the client, unlike the DTO-returning
            // methods.
            throw;
        }
    }

    /// <summary>
    /// Envía setpoint (alta frecuencia, sin respuesta completa)
    /// </summary>
    public async Task StreamSetpoint(SetpointRequest request)
    {
        try
        {
            // This path is built for high-frequency use and returns nothing. Every rejection,
            // whether from permissions, policy or lease ownership, becomes an "Error" event to the
            // caller only.
            if (Context.User == null || !Context.User.CanIntegrationClientWrite() || !Context.User.CanIntegrationClientAccessPlc(request.PlcId))
            {
                await Clients.Caller.SendAsync("Error", "Integration client is not allowed to write this PLC.");
                return;
            }

            var policyDecision = await _policyEvaluator.CanWriteAsync(
                request.PlcId,
                request.TagName,
                IngressMode.SignalR,
                Context.ConnectionAborted);

            if (!policyDecision.Allowed)
            {
                await Clients.Caller.SendAsync("Error", policyDecision.Reason ?? "Denied by governance policy");
                return;
            }

            // Verificar posesión del lease
            if (!await _ownershipService.HasLeaseAsync(request.LeaseId, GetClientId(), Context.ConnectionAborted))
            {
                // The lease is checked for ownership by this client only; the request's PlcId and
                // TagName are not compared with the lease's key here.
                await Clients.Caller.SendAsync("Error", "No tienes control activo de este tag");
                return;
            }

            // The timestamp is taken at the hub, after all checks, not when the client sent the
            // value.
            var setpoint = new SetpointUpdate(
                request.PlcId,
                request.TagName,
                request.Value,
                request.LeaseId,
                DateTime.UtcNow
            );

            await _commandPipeline.SetSetpointAsync(
                setpoint,
                Context.User,
                Context.ConnectionAborted);

            // Logged at trace level, and only after the pipeline call returned without throwing.
            _logger.LogTrace("Setpoint recibido: {PlcId}/{TagName} = {Value}",
                request.PlcId, request.TagName, request.Value);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error procesando setpoint");
            // Errors are reported through the same "Error" event as the validation failures, with
            // the raw exception message.
            await Clients.Caller.SendAsync("Error", ex.Message);
        }
    }

    /// <summary>
    /// Obtiene estado de un comando
    /// </summary>
    public async Task<CommandStatusResponse> GetCommandStatus(string correlationId)
    {
        try
        {
            // Any authenticated caller can query any correlation id; unlike the write responses,
            // the error fields are copied whatever the status.
            var result = await _commandPipeline.GetStatusAsync(correlationId, Context.ConnectionAborted);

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
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error obteniendo estado de comando");
            throw;
        }
    }

    /// <summary>
    /// Obtiene el ID de cliente
    /// </summary>
    private string? GetClientId()
    {
        // Prefers the integration client id from the claims and falls back to the connection id.
        // With the fallback, a lease is tied to one connection, and a reconnecting client gets a
        // new ConnectionId and can no longer prove ownership.
        return Context.User?.GetIntegrationClientId() ?? Context.ConnectionId;
    }

    private static WriteCommandResponse Reject(string message)
    {
        return new WriteCommandResponse
        {
            CorrelationId = Guid.NewGuid().ToString("N"),
            Status = CommandStatus.Rejected.ToString(),
            Message = message,
            ConfirmationToken = null
        };
    }

    /// <summary>
    /// Obtiene mensaje descriptivo del estado
    /// </summary>
    private string GetStatusMessage(WriteResult result)
    {
        // Failed and Rejected prefer the pipeline's reason; for example, a Failed result with a
        // null reason yields "Falló". Status values not listed map to "Desconocido".
        return result.Status switch
        {
            CommandStatus.Accepted => "Comando aceptado",
            CommandStatus.PendingConfirmation => "Requiere confirmación",
            CommandStatus.Executing => "Ejecutando",
            CommandStatus.Applied => "Aplicado exitosamente",
            CommandStatus.Failed => result.FailureReason ?? "Falló",
            CommandStatus.Rejected => result.FailureReason ?? "Rechazado",
            CommandStatus.TimedOut => "Timeout",
            CommandStatus.Cancelled => "Cancelado",
            _ => "Desconocido"
        };
    }
}
