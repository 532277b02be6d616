/*
 * Decides for each client whether a write fits within its optional rate cap.
 */
namespace PlcMiddleware.Core.Interfaces.Governance;

public interface IIntegrationClientWriteRateLimiter
{
    WriteRateLimitDecision TryConsume(
        string clientId,
        int? maxWriteRateHz,
        DateTime nowUtc);
}
