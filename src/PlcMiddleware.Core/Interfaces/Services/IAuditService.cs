/*
 * Records audit entries: each command paired with its result, and each configuration change with
 * who made it.
 */
using PlcMiddleware.Core.Models.Commands;
using PlcMiddleware.Core.Models.Policy;

namespace PlcMiddleware.Core.Interfaces.Services
{
    public interface IAuditService
    {
        Task LogCommandAsync(WriteCommand cmd, WriteResult result, CancellationToken ct);
        Task LogConfigChangeAsync(string changedBy, string description, CancellationToken ct);
    }
}
