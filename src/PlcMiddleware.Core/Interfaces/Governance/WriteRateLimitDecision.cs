/*
 * Immutable answer to a write rate-limit check, with an optional limit and retry delay.
 */
namespace PlcMiddleware.Core.Interfaces.Governance;

public sealed record WriteRateLimitDecision(
    bool Allowed,
    int? LimitHz = null,
    int? RetryAfterMs = null);
