/*
 * Immutable record of a value set on a PLC tag under a lease id.
 */
namespace PlcMiddleware.Core.Models.Commands;

public sealed record SetpointUpdate(
    string PlcId,
    string TagName,
    object Value,
    string LeaseId,
    DateTime UpdatedAtUtc);
