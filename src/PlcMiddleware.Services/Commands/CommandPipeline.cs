/*
 * Takes each discrete write command through a fixed series of checks: idempotency lookup, PLC and
 * tag lookup, control profile, two policy evaluations, ownership lease and per-client write rate.
 * Each command ends as rejected, pending confirmation, or accepted and added to a per-PLC
 * in-memory queue, which GetQueue hands to whatever drains it. Submit outcomes are written through
 * SaveCommandStatus, and submit rejections are also audited. Pending commands wait in a static map
 * until ConfirmCommandAsync queues them or CancelCommandAsync drops them. Continuous setpoints
 * skip the queue: SetSetpointAsync replaces one database row per PLC and tag, and
 * ContinuousSetpointWriter picks those rows up.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PlcMiddleware.Configuration.Services;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Interfaces.Commands;
using PlcMiddleware.Core.Interfaces.Governance;
using PlcMiddleware.Core.Interfaces.Services;
using PlcMiddleware.Core.Models.Commands;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Security;
using PlcMiddleware.Data;
using PlcMiddleware.Data.Entities;
using PlcMiddleware.Data.Repositories;

namespace PlcMiddleware.Services.Commands;

/// <summary>
/// Validates, gates and queues discrete write commands. Queues and pending confirmations are held
/// in memory, shared by every instance, so both are lost on restart while persisted statuses remain.
/// </summary>
public class CommandPipeline : ICommandPipeline
{
    private readonly ILogger<CommandPipeline> _logger;
    private readonly IPlcConfigurationManager _configManager;
    private readonly IPolicyEngine _policyEngine;
    private readonly IPolicyEvaluator _governancePolicyEvaluator;
    private readonly IIntegrationClientWriteRateLimiter _integrationClientWriteRateLimiter;
    private readonly IIdempotencyService _idempotencyService;
    private readonly IDiscreteCommandExecutor _commandExecutor;
    private readonly IOwnershipService _ownershipService;
    private readonly ICommandStatusRepository _statusRepository;
    private readonly IAuditService _auditService;
    private readonly MiddlewareDbContext _db;
    /// <summary>
    /// Keyed by PLC id with the default ordinal string comparison, so ids that differ only in case
    /// get separate queues. Because it is static, every CommandPipeline instance, however it is
    /// scoped, adds to and hands out the same queues.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BlockingCollection<WriteCommand>> _commandQueues = new();
    /// <summary>
    /// Keyed by correlation id. An entry lasts from a submit that needs confirmation until it is
    /// confirmed or cancelled, or until a confirm call finds it expired. Nothing else in this class
    /// removes expired entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConfirmationToken> _pendingConfirmations = new();

    public CommandPipeline(
        ILogger<CommandPipeline> logger,
        IPlcConfigurationManager configManager,
        IPolicyEngine policyEngine,
        IPolicyEvaluator governancePolicyEvaluator,
        IIntegrationClientWriteRateLimiter integrationClientWriteRateLimiter,
        IIdempotencyService idempotencyService,
        IDiscreteCommandExecutor commandExecutor,
        IOwnershipService ownershipService,
        ICommandStatusRepository statusRepository,
        IAuditService auditService,
        MiddlewareDbContext db)
    {
        _logger = logger;
        _configManager = configManager;
        _policyEngine = policyEngine;
        _governancePolicyEvaluator = governancePolicyEvaluator;
        _integrationClientWriteRateLimiter = integrationClientWriteRateLimiter;
        _idempotencyService = idempotencyService;
        _commandExecutor = commandExecutor;
        _ownershipService = ownershipService;
        _statusRepository = statusRepository;
        _auditService = auditService;
        _db = db;
    }

    /// <summary>
    /// Each step either returns early or falls through to the next, so the order decides which
    /// failure a caller sees. A missing tag is reported before a policy denial, and a policy denial
    /// before an ownership or rate failure. Any exception from a step becomes a Failed result with
    /// code PIPELINE_ERROR and the exception message.
    /// </summary>
    public async Task<WriteResult> SubmitDiscreteAsync(
        WriteCommand cmd,
        ClaimsPrincipal user,
        CancellationToken ct)
    {
        _logger.LogInformation("Comando discreto recibido: {CorrelationId} para {PlcId}/{TagName}",
            cmd.CorrelationId, cmd.PlcId, cmd.TagName);

        try
        {
            // 1. Verificar idempotencia
            if (!string.IsNullOrEmpty(cmd.IdempotencyKey))
            {
                // A key seen before returns the stored status of the first command and does not
                // process this one. A duplicate reported without a correlation id falls through
                // and is processed as new.
                var (isDuplicate, existingCorrelationId) = await _idempotencyService.CheckAsync(cmd.IdempotencyKey, ct);
                if (isDuplicate && existingCorrelationId != null)
                {
                    _logger.LogInformation("Comando duplicado detectado: {IdempotencyKey}", cmd.IdempotencyKey);
                    // Retornar estado del comando original
                    return await GetStatusAsync(existingCorrelationId, ct);
                }
            }

            // 2. Obtener configuración
            var plc = await _configManager.GetPlcConfigurationAsync(cmd.PlcId, ct);
            if (plc == null)
            {
                return await RejectCommandAsync(cmd, "PLC_NOT_FOUND", $"PLC {cmd.PlcId} no encontrado", ct);
            }

            var tag = await _configManager.GetTagConfigurationAsync(cmd.PlcId, cmd.TagName, ct);
            if (tag == null)
            {
                return await RejectCommandAsync(cmd, "TAG_NOT_FOUND", $"Tag {cmd.TagName} no encontrado", ct);
            }

            // Only DiscreteCommand tags go through this path. ContinuousSetpoint tags are written
            // through SetSetpointAsync.
            if (tag.ControlProfile != ControlProfile.DiscreteCommand)
            {
                return await RejectCommandAsync(cmd, "INVALID_CONTROL_PROFILE",
                    $"Tag {cmd.TagName} no está configurado como DiscreteCommand", ct);
            }

            // 3. Evaluar políticas
            var policyDecision = _policyEngine.Evaluate(cmd, plc, tag, user);
            // A denial is expected to carry both FailureCode and FailureReason, which are passed
            // on without a null check.
            if (!policyDecision.Allowed)
            {
                return await RejectCommandAsync(cmd, policyDecision.FailureCode!, policyDecision.FailureReason!, ct);
            }

            var govDecision = await _governancePolicyEvaluator.CanWriteAsync(cmd.PlcId, cmd.TagName, cmd.IngressMode, ct);
            if (!govDecision.Allowed)
            {
                // The governance evaluator may deny without a reason, so a fixed text fills that
                // gap.
                return await RejectCommandAsync(cmd, "GOVERNANCE_DENIED", govDecision.Reason ?? "Denied by published governance policy", ct);
            }

            // Either evaluator can demand confirmation or ownership, and neither can waive what
            // the other demands.
            var requiresConfirmation = policyDecision.RequiresConfirmation || govDecision.RequiresConfirmation;
            var requiresOwnership = policyDecision.RequiresOwnership || govDecision.RequiresOwnership;

            WriteResult? ownershipError = null;
            // Ownership is checked here even when confirmation is needed. It is checked again at
            // confirmation time, because the lease can change while the command waits.
            if (requiresOwnership)
            {
                ownershipError = await EnsureOwnershipAsync(cmd, ct);
                if (ownershipError != null)
                {
                    await SaveCommandStatus(cmd, ownershipError, ct);
                    await _auditService.LogCommandAsync(cmd, ownershipError, ct);
                    return ownershipError;
                }
            }

            // This runs after the ownership check, so a command rejected for ownership never
            // reaches the rate limiter. A command that will wait for confirmation has already
            // passed through it here.
            var rateLimitError = EnforceIntegrationClientWriteRate(cmd, user);
            if (rateLimitError != null)
            {
                await SaveCommandStatus(cmd, rateLimitError, ct);
                await _auditService.LogCommandAsync(cmd, rateLimitError, ct);
                return rateLimitError;
            }

            // 4. Registrar idempotencia
            if (!string.IsNullOrEmpty(cmd.IdempotencyKey))
            {
                // The key is registered only after every check passes, so a rejected command
                // leaves its key free for a retry. A failure after this point leaves the key
                // pointing at this correlation id.
                await _idempotencyService.RegisterAsync(cmd.IdempotencyKey, cmd.CorrelationId, ct);
            }

            // 5. Si requiere confirmación, crear token y retornar pending
            if (requiresConfirmation)
            {
                var confirmationToken = CreateConfirmationToken(cmd, requiresOwnership);
                // If this correlation id is already pending, TryAdd leaves the earlier token in
                // place.
                _pendingConfirmations.TryAdd(cmd.CorrelationId, confirmationToken);

                // The token is returned only as the FailureReason of the pending result; the status
                // store keeps the result without it, so a status query does not hand it out.
                var pendingResult = CreatePendingConfirmationResult(cmd, confirmationToken.Token);
                await SaveCommandStatus(cmd, pendingResult with { FailureReason = null }, ct);

                _logger.LogInformation("Comando {CorrelationId} esperando confirmación", cmd.CorrelationId);
                return pendingResult;
            }

            // 6. Comando listo para ejecutar - encolar
            var acceptedResult = CreateAcceptedResult(cmd);
            // The status is saved before the command is queued, so an Accepted record exists by
            // the time a consumer can take the command off the queue.
            await SaveCommandStatus(cmd, acceptedResult, ct);

            EnqueueCommand(cmd.PlcId, cmd);

            _logger.LogInformation("Comando {CorrelationId} aceptado y encolado", cmd.CorrelationId);

            return acceptedResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error procesando comando {CorrelationId}", cmd.CorrelationId);

            // CompletedAtUtc is set and RoundTripMs is 0, which marks the command as finished
            // without anything having been sent by this method.
            var errorResult = CreateErrorResult(cmd, CommandStatus.Failed, "PIPELINE_ERROR", ex.Message);
            await SaveCommandStatus(cmd, errorResult, ct);
            await _auditService.LogCommandAsync(cmd, errorResult, ct);

            return errorResult;
        }
    }

    /// <summary>
    /// Checks run in a fixed order: unknown correlation id, then wrong token, then expiry. A wrong
    /// token for an expired command therefore reports INVALID_CONFIRMATION_TOKEN and leaves the
    /// entry in place. None of these early rejections is saved or audited.
    /// </summary>
    public async Task<WriteResult> ConfirmCommandAsync(
        string correlationId,
        string confirmationToken,
        CancellationToken ct)
    {
        _logger.LogInformation("Confirmando comando {CorrelationId}", correlationId);

        if (!_pendingConfirmations.TryGetValue(correlationId, out var token))
        {
            return new WriteResult(
                correlationId,
                CommandStatus.Rejected,
                DateTime.UtcNow,
                DateTime.UtcNow,
                "CONFIRMATION_NOT_FOUND",
                "No se encontró comando pendiente de confirmación",
                0);
        }

        // This is a plain string comparison. A mismatch keeps the entry, so the correct token can
        // still be given.
        if (token.Token != confirmationToken)
        {
            return new WriteResult(
                correlationId,
                CommandStatus.Rejected,
                DateTime.UtcNow,
                DateTime.UtcNow,
                "INVALID_CONFIRMATION_TOKEN",
                "Token de confirmación inválido",
                0);
        }

        // The comparison is strictly earlier than now, so a token is still valid at its exact
        // expiry instant. An expired entry is removed, and a later confirm then reports
        // CONFIRMATION_NOT_FOUND.
        if (token.ExpiresAtUtc < DateTime.UtcNow)
        {
            _pendingConfirmations.TryRemove(correlationId, out _);
            return new WriteResult(
                correlationId,
                CommandStatus.Rejected,
                DateTime.UtcNow,
                DateTime.UtcNow,
                "CONFIRMATION_EXPIRED",
                "Token de confirmación expirado",
                0);
        }

        var cmd = token.OriginalCommand;

        // Removed before the ownership check; only the call that removes it goes on, so two
        // confirmations of the same command cannot both queue it.
        if (!_pendingConfirmations.TryRemove(correlationId, out _))
        {
            // Reached when a concurrent confirm or cancel removed the entry after the lookup
            // above.
            return CreateErrorResult(cmd, CommandStatus.Rejected, "CONFIRMATION_NOT_FOUND",
                "No se encontró comando pendiente de confirmación");
        }

        // This uses the ownership requirement captured at submit time, not a fresh policy
        // evaluation.
        if (token.RequiresOwnership)
        {
            var ownershipError = await EnsureOwnershipAsync(cmd, ct);
            if (ownershipError != null)
            {
                // Unlike in submit, this rejection is neither saved nor audited; as with a wrong
                // token, the pending entry is put back, so the confirmation can be retried or the
                // command cancelled.
                _pendingConfirmations.TryAdd(correlationId, token);
                return ownershipError;
            }
        }

        // Here the command is queued before its Accepted status is saved, the reverse of the order
        // used in submit.
        EnqueueCommand(cmd.PlcId, cmd);
        var acceptedResult = CreateAcceptedResult(cmd);
        await SaveCommandStatus(cmd, acceptedResult, ct);

        _logger.LogInformation("Comando {CorrelationId} confirmado y encolado", correlationId);

        return acceptedResult;
    }

    /// <summary>
    /// Rebuilds a WriteResult from the stored row. A missing row gives Rejected with NOT_FOUND and
    /// no completion time, and that result is not persisted.
    /// </summary>
    public async Task<WriteResult> GetStatusAsync(string correlationId, CancellationToken ct)
    {
        var statusEntity = await _statusRepository.GetByCorrelationIdAsync(correlationId, ct);

        if (statusEntity == null)
        {
            return new WriteResult(
                correlationId,
                CommandStatus.Rejected,
                DateTime.UtcNow,
                null,
                "NOT_FOUND",
                "Comando no encontrado",
                null);
        }

        // CreateCommandStatusEntity stores the status by enum name, and Enum.Parse turns it back.
        // A stored string that is not a member name makes this call throw.
        return new WriteResult(
            statusEntity.CorrelationId,
            Enum.Parse<CommandStatus>(statusEntity.Status),
            statusEntity.CreatedAtUtc,
            statusEntity.CompletedAtUtc,
            statusEntity.FailureCode,
            statusEntity.FailureReason,
            statusEntity.RoundTripMs);
    }

    /// <summary>
    /// Keeps only the latest value per PLC and tag; ContinuousSetpointWriter sends it to the PLC
    /// until it expires after the tag's TtlMs.
    /// </summary>
    public async Task SetSetpointAsync(
        SetpointUpdate update,
        ClaimsPrincipal user,
        CancellationToken ct)
    {
        // A missing tag gives null, which is not equal to ContinuousSetpoint, so unknown tags also
        // throw.
        var tag = await _configManager.GetTagConfigurationAsync(update.PlcId, update.TagName, ct);
        if (tag?.ControlProfile != ControlProfile.ContinuousSetpoint)
        {
            throw new InvalidOperationException($"Tag {update.TagName} no está configurado como ContinuousSetpoint");
        }

        // ExecuteDeleteAsync runs immediately against the database, apart from the later
        // SaveChangesAsync, and clears any earlier row for this PLC and tag.
        await _db.SetpointBuffer.Where(s => s.PlcId == update.PlcId && s.TagName == update.TagName).ExecuteDeleteAsync(ct);
        // Expiry is UpdatedAtUtc plus TtlMs: a row updated at T with TtlMs 2000 expires at T+2 s.
        // A null TtlMs counts as 0, so the row expires at its own update time, and the writer,
        // which needs ExpiresAtUtc later than now, skips it unless that time lies ahead.
        _db.SetpointBuffer.Add(new SetpointBufferEntity
        {
            PlcId = update.PlcId,
            TagName = update.TagName,
            ValueJson = System.Text.Json.JsonSerializer.Serialize(update.Value),
            LeaseId = update.LeaseId,
            UpdatedAtUtc = update.UpdatedAtUtc,
            ExpiresAtUtc = update.UpdatedAtUtc.AddMilliseconds(tag.WritePolicy.TtlMs.GetValueOrDefault())
        });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Only commands still waiting for confirmation can be cancelled. A queued or unknown command
    /// returns false, and nothing is saved or audited.
    /// </summary>
    public async Task<bool> CancelCommandAsync(string correlationId, string cancelledBy, CancellationToken ct)
    {
        _logger.LogInformation("Cancelando comando {CorrelationId} por {User}", correlationId, cancelledBy);

        if (_pendingConfirmations.TryRemove(correlationId, out var token))
        {
            var cancelledResult = new WriteResult(
                correlationId,
                CommandStatus.Cancelled,
                DateTime.UtcNow,
                DateTime.UtcNow,
                "USER_CANCELLED",
                $"Cancelado por {cancelledBy}",
                0);

            // The original command is taken from the removed token, so the status row and audit
            // entry keep its PLC, tag and value.
            await SaveCommandStatus(token.OriginalCommand, cancelledResult, ct);
            await _auditService.LogCommandAsync(token.OriginalCommand, cancelledResult, ct);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Obtiene la cola de comandos para un PLC.
    /// </summary>
    public BlockingCollection<WriteCommand> GetQueue(string plcId)
    {
        // Uses the same GetOrAdd as EnqueueCommand, so a consumer that asks before any command
        // arrives still gets the queue that later commands are added to.
        return _commandQueues.GetOrAdd(plcId, _ => new BlockingCollection<WriteCommand>());
    }

    private void EnqueueCommand(string plcId, WriteCommand command)
    {
        var queue = _commandQueues.GetOrAdd(plcId, _ => new BlockingCollection<WriteCommand>());
        // A BlockingCollection built with the default constructor is unbounded, so Add never waits
        // for space. It throws once CompleteAdding has been called on this queue.
        queue.Add(command);
    }

    private ConfirmationToken CreateConfirmationToken(WriteCommand cmd, bool requiresOwnership)
    {
        // The token is a new GUID written as 32 hex digits without hyphens, and it expires five
        // minutes after creation. The full command and its ownership requirement travel with it to
        // ConfirmCommandAsync.
        return new ConfirmationToken(
            cmd.CorrelationId,
            Guid.NewGuid().ToString("N"),
            DateTime.UtcNow.AddMinutes(5), // 5 minutos para confirmar
            cmd,
            requiresOwnership);
    }

    private WriteResult CreatePendingConfirmationResult(WriteCommand cmd, string token)
    {
        // The token is carried in the FailureReason slot, while failure code, completion time and
        // round trip stay null.
        return new WriteResult(
            cmd.CorrelationId,
            CommandStatus.PendingConfirmation,
            DateTime.UtcNow,
            null,
            null,
            token,
            null);
    }

    private WriteResult CreateAcceptedResult(WriteCommand cmd)
    {
        return new WriteResult(
            cmd.CorrelationId,
            CommandStatus.Accepted,
            DateTime.UtcNow,
            null,
            null,
            null,
            null);
    }

    private WriteResult CreateErrorResult(WriteCommand cmd, CommandStatus status, string errorCode, string errorMessage)
    {
        // Both timestamps come from separate DateTime.UtcNow reads, and RoundTripMs is 0.
        return new WriteResult(
            cmd.CorrelationId,
            status,
            DateTime.UtcNow,
            DateTime.UtcNow,
            errorCode,
            errorMessage,
            0);
    }

    private async Task<WriteResult?> EnsureOwnershipAsync(WriteCommand cmd, CancellationToken ct)
    {
        // A null return lets the command proceed. Otherwise the result names which ownership rule
        // failed.
        var currentLease = await _ownershipService.GetCurrentAsync(cmd.PlcId, cmd.TagName, ct);
        if (currentLease == null)
        {
            return CreateErrorResult(
                cmd,
                CommandStatus.Rejected,
                "OWNERSHIP_REQUIRED",
                $"An active ownership lease is required for {cmd.PlcId}/{cmd.TagName}");
        }

        // The ordinal comparison is case-sensitive, so client ids must match exactly. Two null ids
        // count as equal.
        if (!string.Equals(currentLease.ClientId, cmd.ClientId, StringComparison.Ordinal))
        {
            return CreateErrorResult(
                cmd,
                CommandStatus.Rejected,
                "OWNERSHIP_HELD_BY_OTHER_CLIENT",
                $"Ownership for {cmd.PlcId}/{cmd.TagName} is held by another client");
        }

        return null;
    }

    private WriteResult? EnforceIntegrationClientWriteRate(WriteCommand cmd, ClaimsPrincipal user)
    {
        // A principal without a client id claim is not rate limited here.
        var clientId = user.FindFirst(IntegrationClientClaimTypes.ClientId)?.Value;
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return null;
        }

        // A missing or non-integer MaxWriteRateHz claim passes null, leaving the limit to the
        // limiter. A claim of "10" parses as 10 whatever the current culture is.
        var maxWriteRateHz = int.TryParse(
            user.FindFirst(IntegrationClientClaimTypes.MaxWriteRateHz)?.Value,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsedRate)
            ? parsedRate
            : (int?)null;

        // The rejection text repeats the limit and retry delay that the limiter reports.
        var result = _integrationClientWriteRateLimiter.TryConsume(clientId, maxWriteRateHz, DateTime.UtcNow);
        if (result.Allowed)
        {
            return null;
        }

        return CreateErrorResult(
            cmd,
            CommandStatus.Rejected,
            "INTEGRATION_CLIENT_WRITE_RATE_LIMIT",
            $"Integration client write rate limit of {result.LimitHz} Hz exceeded. Retry after {result.RetryAfterMs} ms.");
    }

    private async Task<WriteResult> RejectCommandAsync(
        WriteCommand cmd,
        string errorCode,
        string errorMessage,
        CancellationToken ct)
    {
        // Shared by the lookup and policy rejections in submit: the status is saved first, then
        // the command is audited, then the result is returned.
        var result = CreateErrorResult(cmd, CommandStatus.Rejected, errorCode, errorMessage);
        await SaveCommandStatus(cmd, result, ct);
        await _auditService.LogCommandAsync(cmd, result, ct);
        return result;
    }

    private async Task SaveCommandStatus(WriteCommand cmd, WriteResult result, CancellationToken ct)
    {
        var statusEntity = CreateCommandStatusEntity(cmd, result);
        await _statusRepository.AddOrUpdateAsync(statusEntity, ct);
    }

    private CommandStatusEntity CreateCommandStatusEntity(WriteCommand cmd, WriteResult result)
    {
        // Status and IngressMode are stored by enum name, which GetStatusAsync parses back. The
        // command value is serialized to JSON with the default serializer options.
        return new CommandStatusEntity
        {
            CorrelationId = cmd.CorrelationId,
            PlcId = cmd.PlcId,
            TagName = cmd.TagName,
            IssuedAtUtc = cmd.IssuedAtUtc,
            IssuedBy = cmd.IssuedBy,
            ClientId = cmd.ClientId,
            IngressMode = cmd.IngressMode.ToString(),
            IdempotencyKey = cmd.IdempotencyKey,
            Status = result.Status.ToString(),
            CreatedAtUtc = result.CreatedAtUtc,
            CompletedAtUtc = result.CompletedAtUtc,
            FailureCode = result.FailureCode,
            FailureReason = result.FailureReason,
            RoundTripMs = result.RoundTripMs,
            ValueJson = System.Text.Json.JsonSerializer.Serialize(cmd.Value)
        };
    }

    /// <summary>
    /// Devuelve una lista vacía de comandos encolados.
    /// </summary>
    public async Task<IReadOnlyList<WriteCommand>> GetQueueAsync(string? plcId = null, CancellationToken ct = default)
    {
        await Task.CompletedTask;
        return new List<WriteCommand>();
    }
}
