/*
 * Immutable pairing of a token string with its UTC expiry instant.
 */
namespace PlcMiddleware.Core.Models.Commands;

public sealed record ConfirmationToken(string Token, DateTime ExpiresAtUtc);
