/*
 * Remembers idempotency keys in a repository for a configurable window, so a repeated command can
 * be matched to the correlation id of the first one. A caller checks a key with CheckAsync and
 * records it with RegisterAsync as two separate calls, and the window starts at registration.
 * Every method catches and logs its own exceptions instead of throwing.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PlcMiddleware.Core.Interfaces.Services;
using PlcMiddleware.Data.Entities;
using PlcMiddleware.Data.Repositories;

namespace PlcMiddleware.Services.Commands;

public class IdempotencyService : IIdempotencyService
{
    private readonly ILogger<IdempotencyService> _logger;
    private readonly IIdempotencyRepository _repository;
    private readonly int _dedupeWindowSeconds;

    public IdempotencyService(
        ILogger<IdempotencyService> logger,
        IIdempotencyRepository repository,
        IConfiguration configuration)
    {
        _logger = logger;
        _repository = repository;
        // Window length in seconds, 30 when the setting is absent.
        _dedupeWindowSeconds = configuration.GetValue(
            "Middleware:CommandPipeline:Idempotency:DedupeWindowSeconds", 30);
    }

    public async Task<(bool found, string? existingCorrelationId)> CheckAsync(
        string idempotencyKey,
        CancellationToken ct)
    {
        try
        {
            var existing = await _repository.GetAsync(idempotencyKey, ct);

            if (existing is null)
            {
                return (false, null);
            }

            // The comparison is strict, so a key still counts as a duplicate at exactly its expiry
            // instant. With the default 30 s window, a key registered at t=0 matches at t=20 and
            // is ignored at t=31.
            if (existing.ExpiresAtUtc < DateTime.UtcNow)
            {
                _logger.LogDebug(
                    "Idempotency key {Key} expiró, permitiendo comando duplicado",
                    idempotencyKey);
                return (false, null);
            }

            _logger.LogInformation(
                "Comando duplicado detectado con key {Key}, correlationId original: {CorrelationId}",
                idempotencyKey, existing.CorrelationId);

            return (true, existing.CorrelationId);
        }
        catch (Exception ex)
        {
            // A lookup error is treated as not found, so the command goes ahead as if it were new.
            _logger.LogError(ex, "Error verificando idempotency key {Key}", idempotencyKey);
            return (false, null);
        }
    }

    public async Task RegisterAsync(
        string idempotencyKey,
        string correlationId,
        CancellationToken ct)
    {
        try
        {
            var entity = new IdempotencyKeyEntity
            {
                IdempotencyKey = idempotencyKey,
                CorrelationId = correlationId,
                CreatedAtUtc = DateTime.UtcNow,
                ExpiresAtUtc = DateTime.UtcNow.AddSeconds(_dedupeWindowSeconds)
            };

            // If the insert throws, the error is only logged, so a later repeat of the same key
            // won't be detected.
            await _repository.AddAsync(entity, ct);

            _logger.LogDebug(
                "Idempotency key {Key} registrada para comando {CorrelationId}, expira en {Seconds}s",
                idempotencyKey, correlationId, _dedupeWindowSeconds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error registrando idempotency key {Key} para {CorrelationId}",
                idempotencyKey, correlationId);
        }
    }

    public async Task CleanExpiredAsync(CancellationToken ct)
    {
        try
        {
            _logger.LogInformation("Limpiando idempotency keys expiradas");
            // The repository decides which rows count as expired; failures are logged and
            // swallowed.
            await _repository.DeleteExpiredAsync(ct);
            _logger.LogInformation("Idempotency keys expiradas eliminadas");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error limpiando idempotency keys expiradas");
        }
    }
}
