namespace PlcMiddleware.Core.Interfaces.Governance;

/// <summary>
/// Represents the decision made by the policy evaluator.
/// </summary>
public record PolicyDecision(
    bool Allowed,
    string? Reason = null,
    bool RequiresConfirmation = false,
    bool RequiresOwnership = false);
