namespace PlcMiddleware.Core.Models.Policy;

/// <summary>
/// Outcome of the local policy engine. Not the same type as
/// PlcMiddleware.Core.Interfaces.Governance.PolicyDecision, which carries no failure code.
/// </summary>
public sealed record PolicyDecision(
    bool Allowed,
    bool RequiresConfirmation,
    bool RequiresOwnership,
    string? FailureCode,
    string? FailureReason);
