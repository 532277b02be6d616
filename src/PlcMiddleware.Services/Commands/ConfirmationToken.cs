/*
 * Holds a token and its UTC expiry alongside the write command it refers to.
 */
using System;
using PlcMiddleware.Core.Models.Commands;

namespace PlcMiddleware.Services.Commands;

/// <summary>
/// Record equality compares all five fields member by member.
/// </summary>
internal sealed record ConfirmationToken(
    string CorrelationId,
    string Token,
    DateTime ExpiresAtUtc,
    WriteCommand OriginalCommand,
    bool RequiresOwnership);
