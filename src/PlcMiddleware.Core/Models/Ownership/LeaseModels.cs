/*
 * LeaseResult reports a lease attempt; LeaseInfo describes one lease on a control key.
 */
namespace PlcMiddleware.Core.Models.Ownership;

public sealed record LeaseResult(
    bool Success,
    string? LeaseId,
    DateTime? ExpiresAtUtc,
    string? FailureReason);

public sealed record LeaseInfo(
    string LeaseId,
    string PlcId,
    string ControlKey,
    string ClientId,
    DateTime ExpiresAtUtc);
