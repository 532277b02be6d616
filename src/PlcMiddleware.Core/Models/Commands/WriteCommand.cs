/*
 * Immutable request to write one value to a named tag on a PLC.
 */
namespace PlcMiddleware.Core.Models.Commands;

using PlcMiddleware.Core.Enums;

/// <summary>
/// Value is typed as object, so any boxed value is accepted at construction; ClientId and
/// IdempotencyKey may be null.
/// </summary>
public sealed record WriteCommand(
    string CorrelationId,
    DateTime IssuedAtUtc,
    string PlcId,
    string TagName,
    object Value,
    IngressMode IngressMode,
    string IssuedBy,
    string? ClientId,
    string? IdempotencyKey);
