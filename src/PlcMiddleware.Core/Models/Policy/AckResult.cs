/*
 * Success flag with an optional failure code and reason, both null by default.
 */
namespace PlcMiddleware.Core.Models.Policy;

public sealed record AckResult(
    bool Success,
    string? FailureCode = null,
    string? FailureReason = null);
