/*
 * Defines the entry point for write requests: discrete commands are submitted with the caller's
 * identity and then tracked by correlation id for confirmation, status and cancellation, while
 * setpoint updates go through a separate call that returns no result.
 */
using PlcMiddleware.Core.Models.Commands;
using System.Security.Claims;

namespace PlcMiddleware.Core.Interfaces.Commands
{
    public interface ICommandPipeline
    {
        Task<WriteResult> SubmitDiscreteAsync(WriteCommand cmd, ClaimsPrincipal user, CancellationToken ct);
        Task<WriteResult> ConfirmCommandAsync(string correlationId, string confirmationToken, CancellationToken ct);
        Task<WriteResult> GetStatusAsync(string correlationId, CancellationToken ct);
        Task<bool> CancelCommandAsync(string correlationId, string cancelledBy, CancellationToken ct);
        Task SetSetpointAsync(SetpointUpdate update, ClaimsPrincipal user, CancellationToken ct);
        Task<IReadOnlyList<WriteCommand>> GetQueueAsync(string? plcId = null, CancellationToken ct = default);
    }
}
