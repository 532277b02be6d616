/*
 * Row of idempotency_keys, keyed by the key itself and linking it to a CorrelationId.
 */
namespace PlcMiddleware.Data.Entities;

public class IdempotencyKeyEntity
{
    public string IdempotencyKey { get; set; } = string.Empty;
    public string CorrelationId { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
}
