/*
 * Immutable outcome of a write command, matched to it by correlation id.
 */
namespace PlcMiddleware.Core.Models.Commands;

using PlcMiddleware.Core.Enums;

/// <summary>
/// Completion time, failure code, failure reason and round-trip time are nullable and may be left
/// unset.
/// </summary>
public sealed record WriteResult(
    string CorrelationId,
    CommandStatus Status,
    DateTime CreatedAtUtc,
    DateTime? CompletedAtUtc,
    string? FailureCode,
    string? FailureReason,
    long? RoundTripMs);
