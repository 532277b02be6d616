/*
 * Maps idempotency keys to correlation ids: CheckAsync reports any prior mapping, RegisterAsync
 * adds one, and CleanExpiredAsync drops expired entries.
 */
using PlcMiddleware.Core.Models.Commands;

namespace PlcMiddleware.Core.Interfaces.Services
{
    public interface IIdempotencyService
    {
        Task<(bool found, string? existingCorrelationId)> CheckAsync(string idempotencyKey, CancellationToken ct);
        Task RegisterAsync(string idempotencyKey, string correlationId, CancellationToken ct);
        Task CleanExpiredAsync(CancellationToken ct);
    }
}
